using DateRail.Core.Model;

namespace DateRail.Core.Recurrence;

/// <summary>What an edit of a recurring series saves and deletes (CalendarStore.Apply).</summary>
public sealed class SeriesChange
{
    public List<CalEvent> Save { get; set; } = new();
    public List<string> Delete { get; set; } = new();
}
