using System.Globalization;

namespace DateRail.Core.Time;

/// <summary>Time zones: the one times are shown in, and conversions between wall clock and instant.</summary>
public static class Tz
{
    /// <summary>IANA id of this machine's zone (Windows ids are mapped).</summary>
    public static string LocalId
    {
        get
        {
            var local = TimeZoneInfo.Local;
            if (local.HasIanaId) return local.Id;
            return TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out var iana) ? iana : "UTC";
        }
    }

    /// <summary>The zone times are shown in.</summary>
    public static TimeZoneInfo Display => TimeZoneInfo.Local;

    /// <summary>The zone of an IANA (or Windows) id; unknown or empty → <see cref="Display"/>.</summary>
    public static TimeZoneInfo Find(string? id)
    {
        if (string.IsNullOrEmpty(id)) return Display;
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch { return Display; }
    }

    public static string FormatDate(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The one text form of a timed instance (OriginalStart, Exdates): UTC, "yyyy-MM-ddTHH:mm:ssZ".
    /// All-day instances use <see cref="FormatDate"/>.</summary>
    public static string FormatInstant(DateTimeOffset instant)
        => instant.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static DateOnly ParseDate(string s) => DateOnly.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Wall-clock time in <see cref="Display"/>.</summary>
    public static DateTime ToDisplay(DateTimeOffset instant) => TimeZoneInfo.ConvertTime(instant, Display).DateTime;

    /// <summary>The instant a wall-clock time in <paramref name="zone"/> stands for; a time skipped by a
    /// DST change moves on by the gap.</summary>
    public static DateTimeOffset ToInstant(DateTime wallClock, TimeZoneInfo zone)
    {
        var wall = DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified);
        if (zone.IsInvalidTime(wall)) wall = wall.AddHours(1);
        return new DateTimeOffset(wall, zone.GetUtcOffset(wall));
    }
}
