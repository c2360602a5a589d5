using DateRail.Core.Model;

namespace DateRail.Core.Recurrence;

// SKELETON: signatures only, filled in by issue 3.
public enum Freq { Daily, Weekly, Monthly, Yearly }

public readonly record struct WeekdayNum(int Ordinal, DayOfWeek Day);

public enum EditScope { This, Following, All }

public sealed class RRule
{
    public Freq Freq { get; set; }
    public int Interval { get; set; } = 1;
    public List<WeekdayNum> ByDay { get; set; } = new();
    public List<int> ByMonthDay { get; set; } = new();
    public List<int> ByMonth { get; set; } = new();
    public int? Count { get; set; }
    public DateOnly? UntilDate { get; set; }
    public DateTime? UntilUtc { get; set; }
    public DayOfWeek WeekStart { get; set; } = DayOfWeek.Monday;
    public bool HasEnd => Count != null || UntilDate != null || UntilUtc != null;
    public static bool TryParse(string? text, out RRule rule) => throw new NotImplementedException();
}

public sealed class Occurrence
{
    public CalEvent Event { get; init; } = null!;
    public CalEvent? Series { get; init; }
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public bool AllDay { get; init; }
    public bool SpansDays => throw new NotImplementedException();
    public DateOnly FirstDay => throw new NotImplementedException();
    public DateOnly LastDay => throw new NotImplementedException();
    public bool IsPartOfSeries => Series != null;
}

public static class Expander
{
    public static List<Occurrence> Expand(IEnumerable<CalEvent> events, DateTime from, DateTime to) => throw new NotImplementedException();
}

public static class SeriesEdit
{
    public static SeriesChange ApplyEdit(Occurrence occ, CalEvent edited, EditScope scope, IReadOnlyCollection<CalEvent> all) => throw new NotImplementedException();
    public static SeriesChange ApplyDelete(Occurrence occ, EditScope scope, IReadOnlyCollection<CalEvent> all) => throw new NotImplementedException();
}
