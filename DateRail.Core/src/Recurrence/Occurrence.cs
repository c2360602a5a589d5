using DateRail.Core.Model;

namespace DateRail.Core.Recurrence;

/// <summary>One shown instance of an event. Start and End are display wall-clock times;
/// all-day: midnight of the first day and of the exclusive end.</summary>
public sealed class Occurrence
{
    /// <summary>What it shows: the series' master for a generated instance, else the stored event (or override).</summary>
    public CalEvent Event { get; init; } = null!;
    /// <summary>The master when part of a series.</summary>
    public CalEvent? Series { get; init; }
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public bool AllDay { get; init; }
    /// <summary>The instance's original start in the OriginalStart/Exdates form; "" outside a series.</summary>
    internal string Key { get; init; } = "";

    public DateOnly FirstDay => DateOnly.FromDateTime(Start);
    /// <summary>Inclusive; an end at exactly midnight belongs to the day before.</summary>
    public DateOnly LastDay => End > Start ? DateOnly.FromDateTime(End.AddTicks(-1)) : FirstDay;
    public bool SpansDays => LastDay > FirstDay;
    public bool IsPartOfSeries => Series != null;
}
