namespace DateRail.App.Services;

/// <summary>Der laufende Dienst, den alle Ansichten gemeinsam benutzen.</summary>
public static class AppState
{
    /// <summary>
    /// null! until startup assigns it; reads before that return null.
    /// </summary>
    public static CalendarService Service { get; set; } = null!;
}
