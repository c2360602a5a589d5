using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DateRail.Core.Model;
using DateRail.Core.Time;

namespace DateRail.Core.Ics;

/// <summary>Reads and writes iCalendar (RFC 5545) text.</summary>
public static class Ical
{
    /// <summary>
    /// Name and parameter keys are upper-cased; Value is the raw text after the first unquoted
    /// colon, still escaped.
    /// </summary>
    sealed record Prop(string Name, Dictionary<string, string> Params, string Value);

    /// <summary>A DATE (Day set) or DATE-TIME value; Zone is the IANA id of its TZID, null without one.</summary>
    readonly record struct Stamp(DateOnly? Day, DateTimeOffset Instant, string? Zone);

    /// <summary>
    /// Only VEVENTs are read; properties of other components, such as VTIMEZONE, are ignored. A
    /// VEVENT with no END before the text ends is dropped.
    /// </summary>
    public static List<CalEvent> Parse(string icsText, string calendarId)
    {
        var list = new List<CalEvent>();
        List<Prop>? ev = null;
        int nested = 0; // components inside the VEVENT (VALARM) are skipped
        // Line breaks are normalized before unfolding, because a fold written as "\r\n " would
        // otherwise not match "\n ". Unfolding removes the break and the one space or tab after
        // it.
        var lines = icsText.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n ", "").Replace("\n\t", "").Split('\n');
        foreach (var line in lines)
        {
            // Lines with no unquoted colon, blank lines among them, are skipped.
            if (ReadProp(line) is not { } p) continue;
            if (ev == null) { if (p.Name == "BEGIN" && p.Value.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase)) ev = new(); }
            else if (p.Name == "BEGIN") nested++;
            else if (p.Name == "END" && nested > 0) nested--;
            else if (p.Name == "END") { if (Build(ev, calendarId) is { } e) list.Add(e); ev = null; }
            else if (nested == 0) ev.Add(p);
        }
        return list;
    }

    /// <summary>
    /// Returns null, so the event is dropped, when DTSTART is missing or unreadable.
    /// </summary>
    static CalEvent? Build(List<Prop> props, string calendarId)
    {
        Prop? Get(string name) => props.FirstOrDefault(p => p.Name == name);
        if (Get("DTSTART") is not { } dtStart || ReadStamp(dtStart) is not { } start) return null;
        // Without a UID, the id is derived from the DTSTART text and summary, so importing the
        // same text again gives the same id.
        string uid = Get("UID")?.Value.Trim() ?? StableId(dtStart.Value + "|" + Get("SUMMARY")?.Value);
        var e = new CalEvent
        {
            Id = uid, CalendarId = calendarId, AllDay = start.Day != null,
            Title = Unescape(Get("SUMMARY")?.Value), Location = Unescape(Get("LOCATION")?.Value),
            Description = Unescape(Get("DESCRIPTION")?.Value), Rrule = Get("RRULE")?.Value.Trim() ?? "",
            Timezone = start.Zone ?? Tz.LocalId,
            Exdates = props.Where(p => p.Name == "EXDATE")
                .SelectMany(p => p.Value.Split(',').Select(v => ReadStamp(p with { Value = v })))
                .OfType<Stamp>().Select(Format).ToList(),
        };
        // An override shares its series' UID. It gets its own id from the UID and original start
        // so that it does not replace the series.
        if (Get("RECURRENCE-ID") is { } rid && ReadStamp(rid) is { } original)
        {
            e.RecurringEventId = uid;
            e.OriginalStart = Format(original);
            e.Id = StableId(uid + "|" + e.OriginalStart);
        }
        var end = Get("DTEND") is { } dtEnd ? ReadStamp(dtEnd) : null;
        var duration = Get("DURATION") is { } d ? ReadDuration(d.Value) : null;
        if (start.Day is { } day)
        {
            // The end is exclusive, and an all-day event always spans at least one day. PT1H gives
            // the next day, and so does a missing end, because the check below raises a zero span
            // to one day.
            var last = end?.Day ?? day.AddDays((int)Math.Ceiling((duration ?? TimeSpan.Zero).TotalDays));
            e.StartDate = Tz.FormatDate(day);
            e.EndDate = Tz.FormatDate(last > day ? last : day.AddDays(1));
        }
        else
        {
            e.Start = start.Instant;
            // A timed event with neither DTEND nor DURATION ends at its start.
            e.End = end?.Instant ?? start.Instant + (duration ?? TimeSpan.Zero);
        }
        return e;
    }

    /// <summary>NAME;PARAM=x;PARAM="y:z":value; colons and semicolons inside quotes belong to the parameter.</summary>
    static Prop? ReadProp(string line)
    {
        var parts = new List<string>();
        bool quoted = false;
        for (int i = 0, from = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Quotes only toggle state; they are kept in the part, and parameter values lose them
            // below.
            if (c == '"') quoted = !quoted;
            else if (!quoted && c is ';' or ':')
            {
                parts.Add(line[from..i]);
                from = i + 1;
                // A semicolon only ends a part; the first unquoted colon ends the name and
                // parameters.
                if (c != ':') continue;
                var ps = new Dictionary<string, string>();
                // Parameters without "=" are dropped; for a repeated name, the last one wins.
                foreach (var kv in parts.Skip(1).Select(p => p.Split('=', 2)).Where(kv => kv.Length == 2))
                    ps[kv[0].Trim().ToUpperInvariant()] = kv[1].Trim('"');
                return new Prop(parts[0].Trim().ToUpperInvariant(), ps, line[from..]);
            }
        }
        return null;
    }

    static Stamp? ReadStamp(Prop p)
    {
        var v = p.Value.Trim();
        var inv = CultureInfo.InvariantCulture;
        // Eight characters count as a DATE even without VALUE=DATE. Its Instant is midnight in the
        // display zone.
        if (v.Length == 8 || string.Equals(p.Params.GetValueOrDefault("VALUE"), "DATE", StringComparison.OrdinalIgnoreCase))
            return DateOnly.TryParseExact(v, "yyyyMMdd", inv, DateTimeStyles.None, out var d)
                ? new Stamp(d, Tz.ToInstant(d.ToDateTime(TimeOnly.MinValue), Tz.Display), null) : null;
        if (!DateTime.TryParseExact(v.TrimEnd('Z', 'z'), "yyyyMMdd'T'HHmmss", inv, DateTimeStyles.None, out var t)) return null;
        // A UTC value carries no zone.
        if (v.EndsWith('Z') || v.EndsWith('z')) return new Stamp(null, new DateTimeOffset(t, TimeSpan.Zero), null);
        var tzid = p.Params.GetValueOrDefault("TZID");
        var zone = Tz.Find(tzid); // floating times are local
        // Zone is set only when a TZID was given, even though a floating time is also converted
        // through the local zone.
        return new Stamp(null, Tz.ToInstant(t, zone), tzid == null ? null : IanaId(zone));
    }

    /// <summary>
    /// A Windows id is turned into its IANA id; without one, the local id is used.
    /// </summary>
    static string IanaId(TimeZoneInfo zone)
        => zone.HasIanaId ? zone.Id : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : Tz.LocalId;

    /// <summary>The one text form shared with the expander: a date for all-day, a UTC instant for timed.</summary>
    static string Format(Stamp s) => s.Day is { } d ? Tz.FormatDate(d) : Tz.FormatInstant(s.Instant);

    static TimeSpan? ReadDuration(string v)
    {
        // Only positive durations are read; "-P1D" gives null. "P1W2DT3H" gives 9 days and 3
        // hours.
        var m = Regex.Match(v.Trim(), @"^\+?P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$");
        int N(int g) => m.Groups[g].Success ? int.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture) : 0;
        return m.Success ? new TimeSpan(N(1) * 7 + N(2), N(3), N(4), N(5)) : null;
    }

    static string Unescape(string? v)
    {
        var sb = new StringBuilder();
        // Null gives "". "\n" and "\N" become a newline, and any other escaped character stands
        // for itself ("\," gives ","). A trailing lone backslash is kept.
        for (int i = 0; i < (v?.Length ?? 0); i++)
        {
            char c = v![i];
            if (c == '\\' && i + 1 < v.Length) { c = v[++i]; if (c is 'n' or 'N') c = '\n'; }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Backslashes are doubled first so that the backslashes added after are not doubled again.
    /// Line breaks are normalized before they become "\n".
    /// </summary>
    static string Escape(string v) => v.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
        .Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\\n");

    public static string Write(string calendarName, IEnumerable<CalEvent> events)
    {
        var sb = new StringBuilder();
        void Add(string line)
        {
            // Folded at 75 octets without splitting a UTF-8 sequence; a continuation's space counts.
            for (int i = 0, n = 0; i < line.Length; i++)
            {
                // A surrogate pair is measured and written as one unit (4 octets), so a fold never
                // falls between its halves.
                int len = char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? 2 : 1;
                int bytes = Encoding.UTF8.GetByteCount(line.AsSpan(i, len));
                if (n + bytes > 75) { sb.Append("\r\n "); n = 1; }
                sb.Append(line, i, len);
                n += bytes;
                i += len - 1;
            }
            sb.Append("\r\n");
        }
        // "yyyy-MM-dd" → "yyyyMMdd", "yyyy-MM-ddTHH:mm:ssZ" → "yyyyMMddTHHmmssZ"
        static string Ics(string s) => s.Replace("-", "").Replace(":", "");
        // A 10-character "yyyy-MM-dd" text marks a date. The EXDATE list takes its type from the
        // first entry.
        static string Value(string s) => s.Length == 10 ? ";VALUE=DATE:" : ":";
        // Timed starts and ends keep their zone, so a series keeps its wall-clock time where it is read.
        static string Zoned(DateTimeOffset i, string zone) => zone.Length == 0 ? ":" + Ics(Tz.FormatInstant(i))
            : ";TZID=" + zone + ":" + TimeZoneInfo.ConvertTime(i, Tz.Find(zone)).ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);

        Add("BEGIN:VCALENDAR");
        Add("VERSION:2.0");
        Add("PRODID:-//DateRail//DateRail//DE");
        Add("X-WR-CALNAME:" + Escape(calendarName));
        // All events share one DTSTAMP.
        string stamp = Ics(Tz.FormatInstant(DateTimeOffset.UtcNow));
        foreach (var e in events)
        {
            Add("BEGIN:VEVENT");
            // An override is written under its series' UID and told apart by RECURRENCE-ID, as
            // Parse expects.
            Add("UID:" + (e.IsException ? e.RecurringEventId : e.Id));
            Add("DTSTAMP:" + stamp);
            if (e.AllDay)
            {
                Add("DTSTART;VALUE=DATE:" + Ics(Tz.FormatDate(e.StartDate())));
                Add("DTEND;VALUE=DATE:" + Ics(Tz.FormatDate(e.EndDateExclusive())));
            }
            else
            {
                Add("DTSTART" + Zoned(e.Start, e.Timezone));
                Add("DTEND" + Zoned(e.End, e.Timezone));
            }
            Add("SUMMARY:" + Escape(e.Title));
            if (e.Location.Length > 0) Add("LOCATION:" + Escape(e.Location));
            if (e.Description.Length > 0) Add("DESCRIPTION:" + Escape(e.Description));
            // The rule is written as stored, without escaping.
            if (e.Rrule.Length > 0) Add("RRULE:" + e.Rrule);
            if (e.Exdates.Count > 0) Add("EXDATE" + Value(e.Exdates[0]) + string.Join(",", e.Exdates.Select(Ics)));
            if (e.IsException) Add("RECURRENCE-ID" + Value(e.OriginalStart) + Ics(e.OriginalStart));
            Add("END:VEVENT");
        }
        Add("END:VCALENDAR");
        return sb.ToString();
    }

    /// <summary>A GUID text from the first 16 bytes of the seed's SHA-256: the same seed, the same id.</summary>
    public static string StableId(string seed)
        => new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(seed)).AsSpan(0, 16)).ToString();
}
