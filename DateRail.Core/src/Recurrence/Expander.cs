using DateRail.Core.Model;
using DateRail.Core.Time;

namespace DateRail.Core.Recurrence;

/// <summary>Turns stored events and series into the occurrences of a time range.</summary>
public static class Expander
{
    /// <summary>Occurrences overlapping [from, to) in display wall-clock time, sorted by start.</summary>
    public static List<Occurrence> Expand(IEnumerable<CalEvent> events, DateTime from, DateTime to)
    {
        var live = events.Where(e => !e.Deleted).ToList();
        var masters = new Dictionary<string, (CalEvent Event, RRule Rule)>();
        foreach (var e in live)
            if (!e.IsException && RRule.TryParse(e.Rrule, out var r)) masters.TryAdd(e.Id, (e, r));
        var list = new List<Occurrence>();
        var last = DateOnly.FromDateTime(to).AddDays(2); // any zone's wall clock is within a day of the display's
        foreach (var e in live)
        {
            if (masters.TryGetValue(e.RecurringEventId, out var s))
            {
                if (!s.Event.Exdates.Contains(e.OriginalStart)) list.Add(Make(e, s.Event, e.OriginalStart));
            }
            else if (masters.TryGetValue(e.Id, out s) && s.Event == e)
            {
                var overridden = live.Where(o => o.RecurringEventId == e.Id).Select(o => o.OriginalStart).ToHashSet();
                var start = EventTime.StartDate(e);
                foreach (var (key, day, at) in Instances(e, s.Rule))
                {
                    if (day > last) break;
                    if (!e.Exdates.Contains(key) && !overridden.Contains(key))
                        list.Add(Make(e, e, key, day.DayNumber - start.DayNumber, at - e.Start));
                }
            }
            else list.Add(Make(e, null, ""));
        }
        return list.Where(o => o.Start < to && (o.End > from || o.Start >= from)).OrderBy(o => o.Start).ToList();
    }

    static Occurrence Make(CalEvent e, CalEvent? series, string key, int days = 0, TimeSpan shift = default) => e.AllDay
        ? new() { Event = e, Series = series, Key = key, AllDay = true,
                  Start = EventTime.StartDate(e).AddDays(days).ToDateTime(TimeOnly.MinValue),
                  End = EventTime.EndDateExclusive(e).AddDays(days).ToDateTime(TimeOnly.MinValue) }
        : new() { Event = e, Series = series, Key = key, Start = Tz.ToDisplay(e.Start + shift), End = Tz.ToDisplay(e.End + shift) };

    /// <summary>A series' instances in order, COUNT and UNTIL applied: the key (OriginalStart form), the day
    /// in the event's zone and, when timed, the instant. Timed instances keep their wall-clock time in that zone.</summary>
    internal static IEnumerable<(string Key, DateOnly Day, DateTimeOffset At)> Instances(CalEvent m, RRule r)
    {
        var zone = Tz.Find(m.Timezone);
        var wall = m.AllDay ? default : TimeZoneInfo.ConvertTime(m.Start, zone).DateTime;
        var start = m.AllDay ? EventTime.StartDate(m) : DateOnly.FromDateTime(wall);
        var n = 0;
        foreach (var day in Days(r, start))
        {
            var at = m.AllDay ? default : Tz.ToInstant(day.ToDateTime(TimeOnly.FromDateTime(wall)), zone);
            if (n++ >= r.Count || day > r.UntilDate
                || r.UntilUtc is { } u && (m.AllDay ? day > DateOnly.FromDateTime(u) : at.UtcDateTime > u)) yield break;
            yield return (m.AllDay ? Tz.FormatDate(day) : Tz.FormatInstant(at), day, at);
        }
    }

    /// <summary>The rule's days from the series' first day on, period by period (every INTERVAL-th).</summary>
    static IEnumerable<DateOnly> Days(RRule r, DateOnly start)
    {
        var week = start.AddDays(-(((int)start.DayOfWeek - (int)r.WeekStart + 7) % 7));
        var month = new DateOnly(start.Year, start.Month, 1);
        for (var i = 0; ; i += r.Interval)
        {
            var (first, end) = r.Freq switch
            {
                Freq.Daily => (start.AddDays(i), start.AddDays(i + 1)),
                Freq.Weekly => (week.AddDays(7 * i), week.AddDays(7 * i + 7)),
                Freq.Monthly => (month.AddMonths(i), month.AddMonths(i + 1)),
                _ => (new DateOnly(start.Year + i, 1, 1), new DateOnly(start.Year + i + 1, 1, 1)),
            };
            if (first.Year > start.Year + 500) yield break; // a rule that never matches (30 February)
            for (var d = first; d < end; d = d.AddDays(1))
                if (d >= start && Matches(r, d, start)) yield return d;
        }
    }

    static bool Matches(RRule r, DateOnly d, DateOnly start)
    {
        var len = DateTime.DaysInMonth(d.Year, d.Month);
        if (r.ByMonth.Count > 0 ? !r.ByMonth.Contains(d.Month) : r.Freq == Freq.Yearly && d.Month != start.Month) return false;
        if (r.ByMonthDay.Count > 0 && !r.ByMonthDay.Any(x => x == d.Day || len + x + 1 == d.Day)) return false;
        // An ordinal counts within the month (-1 = the last such weekday); daily and weekly rules ignore it.
        if (r.ByDay.Count > 0)
            return r.ByDay.Any(b => b.Day == d.DayOfWeek && (b.Ordinal == 0 || r.Freq < Freq.Monthly
                || b.Ordinal == (b.Ordinal > 0 ? (d.Day + 6) / 7 : -((len - d.Day) / 7 + 1))));
        return r.ByMonthDay.Count > 0 || r.Freq switch
        {
            Freq.Weekly => d.DayOfWeek == start.DayOfWeek,
            Freq.Daily => true,
            _ => d.Day == start.Day,
        };
    }
}
