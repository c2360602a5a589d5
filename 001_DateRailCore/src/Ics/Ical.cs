using DateRail.Core.Model;

namespace DateRail.Core.Ics;

// SKELETON: signatures only, filled in by issue 3.
public static class Ical
{
    public static List<CalEvent> Parse(string icsText, string calendarId) => throw new NotImplementedException();
    public static string Write(string calendarName, IEnumerable<CalEvent> events) => throw new NotImplementedException();
    public static string StableId(string seed) => throw new NotImplementedException();
}
