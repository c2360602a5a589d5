using DateRail.Core.Model;

namespace DateRail.Core.Sync;

// SKELETON: signatures only, filled in by issue 3.
public sealed record ReminderInfo(string Key, DateTime When, string Title, string Text);

public static class ReminderPlanner
{
    public static List<ReminderInfo> Upcoming(IEnumerable<CalEvent> events, Func<CalEvent, bool> isShown,
        Func<CalEvent, string?> myStatus, DateTime now, TimeSpan window, int max) => throw new NotImplementedException();
}
