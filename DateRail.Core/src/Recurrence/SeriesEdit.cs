using System.Globalization;
using DateRail.Core.Model;
using DateRail.Core.Time;

namespace DateRail.Core.Recurrence;

/// <summary>Edits and deletes of one occurrence of a series, for this one, the following or all.</summary>
public static class SeriesEdit
{
    public static SeriesChange ApplyEdit(Occurrence occ, CalEvent edited, EditScope scope, IReadOnlyCollection<CalEvent> all)
    {
        var change = new SeriesChange();
        if (occ.Series is not { } master)
        {
            change.Save.Add(edited);
            return change;
        }
        var own = occ.Event.IsException ? occ.Event : null;
        var overrides = all.Where(e => e.RecurringEventId == master.Id && !e.Deleted).ToList();
        if (scope == EditScope.This)
        {
            var o = edited.Clone();
            o.Id = own?.Id ?? CalEvent.NewId();
            o.Version = own?.Version ?? 0;
            o.RecurringEventId = master.Id;
            o.OriginalStart = occ.Key;
            o.Rrule = "";
            o.Exdates = [];
            change.Save.Add(o);
            return change;
        }
        // Wall-clock distance the edit moved the occurrence.
        var shift = Tz.ToDisplay(edited.StartInstant()) - occ.Start;
        if (scope == EditScope.Following && Split(master, occ.Key) is { } split)
        {
            // Overrides and exceptions from here on go with the new series while it keeps rule and times.
            var carry = edited.Rrule == master.Rrule && edited.AllDay == master.AllDay && shift == TimeSpan.Zero;
            var next = edited.Clone();
            next.Id = CalEvent.NewId();
            next.Version = 0;
            next.RecurringEventId = next.OriginalStart = "";
            next.Exdates = carry ? master.Exdates.Where(x => !Before(x, occ.Key)).ToList() : [];
            if (edited.Rrule == master.Rrule && RRule.TryParse(next.Rrule, out var r) && r.Count is { } c)
            {
                r.Count = Math.Max(1, c - split.Before);
                next.Rrule = r.ToString();
            }
            change.Save.Add(split.Ended);
            change.Save.Add(next);
            foreach (var o in overrides.Where(o => !Before(o.OriginalStart, occ.Key)))
            {
                if (!carry || o.Id == own?.Id) { change.Delete.Add(o.Id); continue; }
                var moved = o.Clone();
                moved.RecurringEventId = next.Id;
                change.Save.Add(moved);
            }
            return change;
        }
        // All (and Following from the first instance): the master moves as far as the occurrence did.
        var m = edited.Clone();
        (m.Id, m.Version, m.CreatedBy, m.CreatedAt) = (master.Id, master.Version, master.CreatedBy, master.CreatedAt);
        m.RecurringEventId = m.OriginalStart = "";
        var start = Tz.ToDisplay(master.StartInstant()) + shift;
        if (m.AllDay)
        {
            var first = DateOnly.FromDateTime(start);
            m.SetAllDay(first, first.AddDays(EventTime.EndDateExclusive(edited).DayNumber - EventTime.StartDate(edited).DayNumber - 1));
        }
        else m.SetTimed(start, start + (edited.End - edited.Start));
        m.Exdates = master.Exdates.Select(x => Shift(x, shift, m.AllDay)).ToList();
        change.Save.Add(m);
        foreach (var o in overrides)
        {
            if (edited.Rrule != master.Rrule || o.Id == own?.Id) { change.Delete.Add(o.Id); continue; }
            var key = Shift(o.OriginalStart, shift, m.AllDay);
            if (key == o.OriginalStart) continue;
            var moved = o.Clone();
            moved.OriginalStart = key;
            change.Save.Add(moved);
        }
        return change;
    }

    public static SeriesChange ApplyDelete(Occurrence occ, EditScope scope, IReadOnlyCollection<CalEvent> all)
    {
        var change = new SeriesChange();
        var split = occ.Series is { } master && scope != EditScope.All ? Split(master, occ.Key) : null;
        if (occ.Series == null || scope == EditScope.All || scope == EditScope.Following && split == null)
        {
            // CalendarStore drops a deleted master's overrides.
            change.Delete.Add((occ.Series ?? occ.Event).Id);
            return change;
        }
        if (scope == EditScope.This)
        {
            var m = occ.Series.Clone();
            if (!m.Exdates.Contains(occ.Key)) m.Exdates.Add(occ.Key);
            change.Save.Add(m);
            if (occ.Event.IsException) change.Delete.Add(occ.Event.Id);
            return change;
        }
        change.Save.Add(split!.Value.Ended);
        change.Delete.AddRange(all.Where(e => e.RecurringEventId == occ.Series.Id && !Before(e.OriginalStart, occ.Key)).Select(e => e.Id));
        return change;
    }

    /// <summary>The master ended just before the instance <paramref name="key"/> and how many instances
    /// it keeps; null when that is its first instance.</summary>
    static (CalEvent Ended, int Before)? Split(CalEvent master, string key)
    {
        if (!RRule.TryParse(master.Rrule, out var r)) return null;
        var before = Expander.Instances(master, r).TakeWhile(i => Before(i.Key, key)).Count();
        if (before == 0) return null;
        r.Count = null;
        if (master.AllDay) (r.UntilDate, r.UntilUtc) = (Tz.ParseDate(key).AddDays(-1), null);
        else (r.UntilDate, r.UntilUtc) = (null, Instant(key).UtcDateTime.AddSeconds(-1));
        var m = master.Clone();
        m.Rrule = r.ToString();
        m.Exdates = m.Exdates.Where(x => Before(x, key)).ToList();
        return (m, before);
    }

    // Keys of one series share one form, so their text order is their time order.
    static bool Before(string key, string other) => string.CompareOrdinal(key, other) < 0;

    static DateTimeOffset Instant(string key) => DateTimeOffset.Parse(key, CultureInfo.InvariantCulture);

    /// <summary>A key moved by a wall-clock distance, in the form for all-day or timed.</summary>
    static string Shift(string key, TimeSpan shift, bool allDay)
    {
        var wall = (key.Length == 10 ? Tz.ParseDate(key).ToDateTime(TimeOnly.MinValue) : Tz.ToDisplay(Instant(key))) + shift;
        return allDay ? Tz.FormatDate(DateOnly.FromDateTime(wall)) : Tz.FormatInstant(Tz.ToInstant(wall, Tz.Display));
    }
}
