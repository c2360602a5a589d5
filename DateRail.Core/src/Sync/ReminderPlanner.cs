using System.Globalization;
using DateRail.Core.Model;
using DateRail.Core.Recurrence;

namespace DateRail.Core.Sync;

/// <summary>One reminder of one occurrence; Key is the same for the same event, occurrence and minutes.</summary>
public sealed record ReminderInfo(string Key, DateTime When, string Title, string Text);

public static class ReminderPlanner
{
    static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Reminders of occurrences not started more than a minute ago (so one at the start is still raised) that are due by now + window (also those just due),
    /// sorted by When; hidden and declined events left out. Times are display wall-clock.</summary>
    public static List<ReminderInfo> Upcoming(IEnumerable<CalEvent> events, Func<CalEvent, bool> isShown,
        Func<CalEvent, string?> myStatus, DateTime now, TimeSpan window, int max)
    {
        var shown = events.Where(isShown).ToList();
        var lead = TimeSpan.FromMinutes(shown.SelectMany(e => e.Reminders).DefaultIfEmpty(0).Max());
        return Expander.Expand(shown, now, now + window + lead)
            .Where(o => o.Start > now.AddMinutes(-1) && myStatus(o.Event) != "declined")
            .SelectMany(o => o.Event.Reminders.Distinct().Select(m => new ReminderInfo(
                $"{o.Event.Id}|{o.Start.Ticks}|{m}", o.Start.AddMinutes(-m), o.Event.Title, Text(o, now))))
            .Where(r => r.When <= now + window)
            .OrderBy(r => r.When).Take(max).ToList();
    }

    /// <summary>"Heute um 14:00 Uhr · Ort", "Morgen, ganztägig", "Freitag, 3. Juli um 9:30 Uhr".</summary>
    static string Text(Occurrence o, DateTime now)
    {
        var day = (o.Start.Date - now.Date).Days switch { 0 => "Heute", 1 => "Morgen", _ => o.Start.ToString("dddd, d. MMMM", De) };
        var text = o.AllDay ? day + ", ganzt\u00E4gig" : $"{day} um {o.Start.ToString("H:mm", De)} Uhr";
        return o.Event.Location.Length > 0 ? text + " \u00B7 " + o.Event.Location : text;
    }
}
