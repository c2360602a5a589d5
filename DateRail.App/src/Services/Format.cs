/*
 * Produces German display text for dates, times, reminder offsets, recurrence rules, colors, and
 * access and reply codes, always formatting with the fixed de-DE culture. Recurrence parses an
 * RRULE string and assembles a frequency phrase, a day phrase and an end phrase, using Ordinal,
 * WeekdayLong, MonthName and Join for the pieces. The class holds no state beyond the culture and
 * the color list.
 */
using System.Globalization;
using Avalonia.Media;
using DateRail.Core.Recurrence;

namespace DateRail.App.Services;

/// <summary>Kleine, oft gebrauchte Formatierungsroutinen für deutsche Termin-Texte.</summary>
public static class Format
{
    /// <summary>
    /// Fixing the culture keeps day and month names German whatever the system culture is.
    /// </summary>
    public static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Each entry pairs a #rrggbb code with a German name. The seven-character form is what
    /// ParseColor accepts.
    /// </summary>
    public static readonly (string Hex, string Name)[] Colors =
    {
        ("#4f8cff", "Blau"), ("#00b8d9", "Türkis"), ("#22c55e", "Grün"), ("#84cc16", "Limette"),
        ("#eab308", "Gelb"), ("#f97316", "Orange"), ("#ef4444", "Rot"), ("#ec4899", "Pink"),
        ("#a855f7", "Lila"), ("#6366f1", "Indigo"), ("#8b5e3c", "Braun"), ("#64748b", "Grau"),
    };

    public static string Time(DateTime d) => d.ToString("HH:mm", De);
    public static string DayShort(DateTime d) => d.ToString("ddd, d. MMM", De);
    public static string DayLong(DateTime d) => d.ToString("dddd, d. MMMM yyyy", De);
    public static string MonthYear(DateTime d) => d.ToString("MMMM yyyy", De);
    /// <summary>
    /// The name array is indexed by DayOfWeek, where Sunday is 0, and the trailing period of the
    /// abbreviation is trimmed.
    /// </summary>
    public static string WeekdayShort(DayOfWeek d) => De.DateTimeFormat.AbbreviatedDayNames[(int)d].TrimEnd('.');
    public static string WeekdayLong(DayOfWeek d) => De.DateTimeFormat.DayNames[(int)d];
    /// <summary>
    /// m is a month number from 1 to 12.
    /// </summary>
    public static string MonthName(int m) => De.DateTimeFormat.MonthNames[m - 1];

    public static int IsoWeek(DateTime d) => ISOWeek.GetWeekOfYear(d);

    public static DateTime StartOfWeek(DateTime d, DayOfWeek first)
    {
        // For example, a Wednesday with Monday first gives (3 - 1 + 7) % 7 = 2, so the result is
        // two days back. A Sunday gives 6.
        int diff = ((int)d.DayOfWeek - (int)first + 7) % 7;
        return d.Date.AddDays(-diff);
    }

    public static string When(Occurrence o)
    {
        if (o.AllDay)
        {
            // An all-day End is exclusive, so the day before it is the last day. Start on the 3rd
            // with End on the 5th shows a range ending on the 4th. End on the 4th shows one long
            // date.
            var last = o.End.AddDays(-1);
            return last.Date > o.Start.Date ? $"{DayShort(o.Start)} – {DayShort(last)} · ganztägig" : $"{DayLong(o.Start)} · ganztägig";
        }
        // A timed event on a single day puts the times on a second line. Otherwise both ends show
        // their own date and time.
        return o.End.Date == o.Start.Date
            ? $"{DayLong(o.Start)}\n{Time(o.Start)} – {Time(o.End)} Uhr"
            : $"{DayShort(o.Start)}, {Time(o.Start)} – {DayShort(o.End)}, {Time(o.End)} Uhr";
    }

    /// <summary>
    /// Units are tried from largest to smallest, so 10080 gives "1 Woche vorher", 2880 gives "2
    /// Tage vorher" and 90 gives "90 Minuten vorher".
    /// </summary>
    public static string Minutes(int m)
    {
        if (m == 0) return "zum Beginn";
        if (m % 10080 == 0) return m / 10080 == 1 ? "1 Woche vorher" : $"{m / 10080} Wochen vorher";
        if (m % 1440 == 0) return m / 1440 == 1 ? "1 Tag vorher" : $"{m / 1440} Tage vorher";
        if (m % 60 == 0) return m / 60 == 1 ? "1 Stunde vorher" : $"{m / 60} Stunden vorher";
        return $"{m} Minuten vorher";
    }

    /// <summary>
    /// -1 means the last occurrence. Unlisted values are written as the number followed by a
    /// period.
    /// </summary>
    static string Ordinal(int n) => n switch { 1 => "ersten", 2 => "zweiten", 3 => "dritten", 4 => "vierten", 5 => "fünften", -1 => "letzten", _ => n + "." };

    /// <summary>RRULE in deutschen Klartext übersetzen („Jeden Werktag …“).</summary>
    public static string Recurrence(string rrule, DateTime start)
    {
        // A rule that does not parse yields an empty string.
        if (!RRule.TryParse(rrule, out var r)) return "";
        string freq = r.Freq switch
        {
            Freq.Daily => r.Interval == 1 ? "Täglich" : $"Alle {r.Interval} Tage",
            Freq.Weekly => r.Interval == 1 ? "Wöchentlich" : $"Alle {r.Interval} Wochen",
            Freq.Monthly => r.Interval == 1 ? "Monatlich" : $"Alle {r.Interval} Monate",
            _ => r.Interval == 1 ? "Jährlich" : $"Alle {r.Interval} Jahre",
        };
        string text = freq;
        // A daily rule with exactly five BYDAY entries, none of them on a weekend, is rewritten as
        // every working day.
        if (r.Freq == Freq.Daily && r.ByDay.Count == 5 && r.ByDay.All(b => b.Day is not (DayOfWeek.Saturday or DayOfWeek.Sunday))) text = "Jeden Werktag (Mo–Fr)";
        else if (r.Freq == Freq.Weekly)
        {
            // Without BYDAY the start date's weekday is used. Days are sorted Monday first,
            // because (d + 6) % 7 maps Monday to 0 and Sunday to 6.
            var days = r.ByDay.Count > 0 ? r.ByDay.Select(b => b.Day).ToList() : new List<DayOfWeek> { start.DayOfWeek };
            // The working-day wording needs an interval of 1. A two-week rule on Monday to Friday
            // lists the five days instead.
            text = days.Count == 5 && !days.Contains(DayOfWeek.Saturday) && !days.Contains(DayOfWeek.Sunday) && r.Interval == 1
                ? "Jeden Werktag (Mo–Fr)"
                : text + " am " + Join(days.OrderBy(d => ((int)d + 6) % 7).Select(WeekdayLong).ToList());
        }
        else if (r.Freq == Freq.Monthly)
        {
            // A single BYDAY entry with an ordinal, such as 2 on Tuesday, gives "am zweiten
            // Dienstag". Otherwise month days are listed, with -1 as the last day, or the start's
            // day of month is used.
            if (r.ByDay.Count == 1 && r.ByDay[0].Ordinal != 0) text += $" am {Ordinal(r.ByDay[0].Ordinal)} {WeekdayLong(r.ByDay[0].Day)}";
            else if (r.ByMonthDay.Count > 0) text += " am " + string.Join(", ", r.ByMonthDay.Select(d => d == -1 ? "letzten Tag" : d + "."));
            else text += $" am {start.Day}.";
        }
        else if (r.Freq == Freq.Yearly)
        {
            if (r.ByDay.Count == 1 && r.ByDay[0].Ordinal != 0 && r.ByMonth.Count == 1)
                text += $" am {Ordinal(r.ByDay[0].Ordinal)} {WeekdayLong(r.ByDay[0].Day)} im {MonthName(r.ByMonth[0])}";
            else text += " am " + start.ToString("d. MMMM", De);
        }
        // COUNT takes precedence over UNTIL. A date-only UNTIL is printed as it is, while a UTC
        // UNTIL is first converted to local time.
        if (r.Count is { } c) text += c == 1 ? ", einmal" : $", {c} Mal";
        else if (r.UntilDate is { } u) text += $", bis {u.ToString("d. MMM yyyy", De)}";
        else if (r.UntilUtc is { } un) text += $", bis {un.ToLocalTime().ToString("d. MMM yyyy", De)}";
        return text;
    }

    /// <summary>
    /// For example, three names give "Montag, Mittwoch und Freitag", one name gives itself and an
    /// empty list gives "".
    /// </summary>
    static string Join(List<string> parts) => parts.Count > 1 ? string.Join(", ", parts.Take(parts.Count - 1)) + " und " + parts[^1] : string.Join("", parts);

    public static Color ParseColor(string hex, string fallback = "#4f8cff")
    {
        // Only seven-character strings are parsed. Any other length, or a parse failure, yields
        // the fallback color.
        try { return Color.Parse(hex.Length == 7 ? hex : fallback); }
        catch { return Color.Parse(fallback); }
    }

    /// <summary>
    /// An unknown access code is returned unchanged.
    /// </summary>
    public static string AccessText(string access) => access switch
    {
        "owner" => "Eigentümer", "write" => "Darf bearbeiten", "read" => "Nur ansehen",
        "busy" => "Nur frei/belegt", "attendee" => "Eingeladen", _ => access,
    };

    /// <summary>
    /// Any status other than the three listed reads as no answer.
    /// </summary>
    public static string StatusText(string status) => status switch
    {
        "accepted" => "Zugesagt", "declined" => "Abgesagt", "tentative" => "Vielleicht", _ => "Keine Antwort",
    };
}
