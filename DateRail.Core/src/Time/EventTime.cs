using DateRail.Core.Model;

namespace DateRail.Core.Time;

/// <summary>Reads and writes the start and end of an event, all-day or timed.</summary>
public static class EventTime
{
    public static DateOnly StartDate(this CalEvent e)
        => e.AllDay ? Tz.ParseDate(e.StartDate) : DateOnly.FromDateTime(Tz.ToDisplay(e.Start));

    public static DateOnly EndDateExclusive(this CalEvent e)
    {
        if (e.AllDay) return e.EndDate.Length > 0 ? Tz.ParseDate(e.EndDate) : StartDate(e).AddDays(1);
        // A timed end at exactly midnight belongs to the day before.
        return DateOnly.FromDateTime(Tz.ToDisplay(e.End).AddTicks(-1)).AddDays(1);
    }

    public static DateTimeOffset StartInstant(this CalEvent e)
        => e.AllDay ? Tz.ToInstant(StartDate(e).ToDateTime(TimeOnly.MinValue), Tz.Display) : e.Start;

    public static DateTimeOffset EndInstant(this CalEvent e)
        => e.AllDay ? Tz.ToInstant(EndDateExclusive(e).ToDateTime(TimeOnly.MinValue), Tz.Display) : e.End;

    public static void SetAllDay(this CalEvent e, DateOnly first, DateOnly lastInclusive)
    {
        e.AllDay = true;
        e.StartDate = Tz.FormatDate(first);
        e.EndDate = Tz.FormatDate(lastInclusive.AddDays(1));
    }

    /// <summary>Display wall-clock times in; null keeps the event's zone or else the local one.</summary>
    public static void SetTimed(this CalEvent e, DateTime start, DateTime end, string? timezone = null)
    {
        e.AllDay = false;
        e.Timezone = timezone is { Length: > 0 } ? timezone : e.Timezone.Length > 0 ? e.Timezone : Tz.LocalId;
        e.Start = Tz.ToInstant(start, Tz.Display);
        e.End = Tz.ToInstant(end, Tz.Display);
        e.StartDate = "";
        e.EndDate = "";
    }
}
