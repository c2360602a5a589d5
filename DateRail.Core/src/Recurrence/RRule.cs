using System.Globalization;

namespace DateRail.Core.Recurrence;

public enum Freq { Daily, Weekly, Monthly, Yearly }

/// <summary>A BYDAY entry: Ordinal 0 = every such weekday, 1..5 = the nth, -1 = the last.</summary>
public readonly record struct WeekdayNum(int Ordinal, DayOfWeek Day);

public enum EditScope { This, Following, All }

/// <summary>An RFC 5545 RRULE. ToString gives the canonical text: its parts always in one order.</summary>
public sealed class RRule
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The order matches the Freq enum, so an index casts straight to Freq.
    /// </summary>
    static readonly string[] Freqs = ["DAILY", "WEEKLY", "MONTHLY", "YEARLY"];
    /// <summary>
    /// The order matches DayOfWeek (Sunday = 0), so an index casts straight to DayOfWeek.
    /// </summary>
    static readonly string[] Days = ["SU", "MO", "TU", "WE", "TH", "FR", "SA"];

    public Freq Freq { get; set; }
    public int Interval { get; set; } = 1;
    public List<WeekdayNum> ByDay { get; set; } = new();
    /// <summary>Days of the month; negative count from the end (-1 = last day).</summary>
    public List<int> ByMonthDay { get; set; } = new();
    public List<int> ByMonth { get; set; } = new();
    public int? Count { get; set; }
    /// <summary>UNTIL of an all-day series, inclusive.</summary>
    public DateOnly? UntilDate { get; set; }
    /// <summary>UNTIL of a timed series, inclusive, in UTC.</summary>
    public DateTime? UntilUtc { get; set; }
    public DayOfWeek WeekStart { get; set; } = DayOfWeek.Monday;
    public bool HasEnd => Count != null || UntilDate != null || UntilUtc != null;

    /// <summary>Reads RRULE text with or without "RRULE:"; false for empty text, no or an unknown FREQ, or bad values.</summary>
    public static bool TryParse(string? text, out RRule rule)
    {
        rule = new RRule();
        var body = (text ?? "").Trim();
        if (body.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase)) body = body[6..];
        var hasFreq = false;
        try
        {
            // The text is upper-cased, so keys and values match case-insensitively. Unknown keys
            // are ignored.
            foreach (var part in body.ToUpperInvariant().Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // A part without "=" gives the key "" and matches no case.
                var eq = part.IndexOf('=');
                var value = part[(eq + 1)..].Trim();
                switch (part[..Math.Max(eq, 0)].Trim())
                {
                    case "FREQ":
                        var f = Array.IndexOf(Freqs, value);
                        // An unknown FREQ fails the whole rule.
                        if (f < 0) return false;
                        rule.Freq = (Freq)f;
                        hasFreq = true;
                        break;
                    // An INTERVAL below 1 becomes 1.
                    case "INTERVAL": rule.Interval = Math.Max(1, int.Parse(value, Inv)); break;
                    case "BYDAY":
                        // "-1SU" gives (-1, Sunday) and "MO" gives (0, Monday). An entry shorter
                        // than two characters throws ArgumentOutOfRangeException, which is caught
                        // below as a failure.
                        rule.ByDay = value.Split(',').Select(d => new WeekdayNum(d.Length > 2 ? int.Parse(d[..^2], Inv) : 0, Day(d[^2..]))).ToList();
                        break;
                    case "BYMONTHDAY": rule.ByMonthDay = Ints(value); break;
                    case "BYMONTH": rule.ByMonth = Ints(value); break;
                    case "COUNT": rule.Count = int.Parse(value, Inv); break;
                    case "UNTIL":
                        // Eight characters mean an all-day UNTIL; anything else must be a
                        // date-time.
                        if (value.Length == 8) rule.UntilDate = DateOnly.ParseExact(value, "yyyyMMdd", Inv);
                        // A floating UNTIL is read as display (local) time.
                        else rule.UntilUtc = DateTime.ParseExact(value.TrimEnd('Z'), "yyyyMMdd'T'HHmmss", Inv,
                            (value.EndsWith('Z') ? DateTimeStyles.AssumeUniversal : DateTimeStyles.AssumeLocal) | DateTimeStyles.AdjustToUniversal);
                        break;
                    case "WKST": rule.WeekStart = Day(value); break;
                }
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException) { return false; }
        // On false, rule may already hold some values that were read.
        return hasFreq;
    }

    static List<int> Ints(string value) => value.Split(',').Select(v => int.Parse(v, Inv)).ToList();

    static DayOfWeek Day(string code)
    {
        var i = Array.IndexOf(Days, code);
        return i >= 0 ? (DayOfWeek)i : throw new FormatException(code);
    }

    public override string ToString()
    {
        // Default values (INTERVAL=1, WKST=MO) are left out, so "FREQ=WEEKLY;INTERVAL=1" comes
        // back as "FREQ=WEEKLY".
        var parts = new List<string> { "FREQ=" + Freqs[(int)Freq] };
        if (Interval != 1) parts.Add("INTERVAL=" + Interval.ToString(Inv));
        if (ByDay.Count > 0) parts.Add("BYDAY=" + string.Join(",", ByDay.Select(d => (d.Ordinal != 0 ? d.Ordinal.ToString(Inv) : "") + Days[(int)d.Day])));
        if (ByMonthDay.Count > 0) parts.Add("BYMONTHDAY=" + string.Join(",", ByMonthDay.Select(d => d.ToString(Inv))));
        if (ByMonth.Count > 0) parts.Add("BYMONTH=" + string.Join(",", ByMonth.Select(m => m.ToString(Inv))));
        if (Count is { } c) parts.Add("COUNT=" + c.ToString(Inv));
        // If both are set, UntilDate wins.
        if (UntilDate is { } d) parts.Add("UNTIL=" + d.ToString("yyyyMMdd", Inv));
        else if (UntilUtc is { } u) parts.Add("UNTIL=" + u.ToString("yyyyMMdd'T'HHmmss'Z'", Inv));
        if (WeekStart != DayOfWeek.Monday) parts.Add("WKST=" + Days[(int)WeekStart]);
        return string.Join(";", parts);
    }
}
