/*
 * Tests Ical.Parse on a hand-written calendar and Ical.Write by parsing its output back. The
 * sample has an all-day event with escapes and a weekly series under a quoted TZID with DURATION.
 * It has EXDATEs in zoned and UTC form, a parameter value containing colons, a nested VALARM, and
 * an override whose DTEND is folded in the middle of its value.
 */
using System.Text;
using DateRail.Core.Ics;
using DateRail.Core.Model;
using DateRail.Core.Time;

namespace DateRail.Tests.Core;

public class IcalTests
{
    /// <summary>
    /// The DTEND line breaks after "13000", and the continuation starts with one space. Unfolding
    /// removes that space, which gives 20250331T130000Z.
    /// </summary>
    const string File = """
        BEGIN:VCALENDAR
        BEGIN:VEVENT
        UID:day
        DTSTART;VALUE=DATE:20250301
        SUMMARY:Ausflug\, Zoo\; Tiere\nmit Oma
        END:VEVENT
        BEGIN:VEVENT
        UID:weekly
        DTSTART;TZID="Europe/Berlin":20250303T100000
        DURATION:PT1H30M
        RRULE:FREQ=WEEKLY;COUNT=5
        EXDATE;TZID=Europe/Berlin:20250310T100000,20250317T100000
        EXDATE:20250324T090000Z
        LOCATION;ALTREP="cid:a:b":Halle
        BEGIN:VALARM
        DESCRIPTION:Alarm
        END:VALARM
        END:VEVENT
        BEGIN:VEVENT
        UID:weekly
        RECURRENCE-ID;TZID=Europe/Berlin:20250331T100000
        DTSTART:20250331T120000Z
        DTEND:20250331T13000
         0Z
        SUMMARY:Verschoben
        END:VEVENT
        END:VCALENDAR
        """;

    [Fact]
    public void ParseReadsAllDayZonedSeriesExdatesAndOverride()
    {
        var evs = Ical.Parse(File, "cal");
        Assert.Equal(3, evs.Count);
        Assert.All(evs, e => Assert.Equal("cal", e.CalendarId));
        var (day, week, ov) = (evs[0], evs[1], evs[2]);

        Assert.True(day.AllDay);
        // With only a DTSTART date, the all-day event lasts one day, with an exclusive end on the
        // next day.
        Assert.Equal(("2025-03-01", "2025-03-02"), (day.StartDate, day.EndDate));
        // The escapes \, \; and \n are decoded to a comma, a semicolon and a newline.
        Assert.Equal("Ausflug, Zoo; Tiere\nmit Oma", day.Title);

        Assert.Equal(("weekly", "Europe/Berlin", "FREQ=WEEKLY;COUNT=5"), (week.Id, week.Timezone, week.Rrule));
        // 10:00 in Berlin on 3 March is standard time (UTC+1), so 09:00Z.
        Assert.Equal(DateTimeOffset.Parse("2025-03-03T09:00:00Z"), week.Start);
        Assert.Equal(TimeSpan.FromMinutes(90), week.End - week.Start);
        // The colons inside the quoted ALTREP do not cut the location. The VALARM's DESCRIPTION
        // does not reach the event.
        Assert.Equal(("Halle", ""), (week.Location, week.Description));
        // All exdates come back as UTC strings. The two zoned ones at 10:00 Berlin become 09:00Z,
        // and the UTC one is kept.
        Assert.Equal(["2025-03-10T09:00:00Z", "2025-03-17T09:00:00Z", "2025-03-24T09:00:00Z"], week.Exdates);

        // The RECURRENCE-ID 10:00 Berlin on 31 March falls after the switch to summer time
        // (UTC+2), so 08:00Z.
        Assert.Equal(("weekly", "2025-03-31T08:00:00Z"), (ov.RecurringEventId, ov.OriginalStart));
        Assert.Equal(DateTimeOffset.Parse("2025-03-31T13:00:00Z"), ov.End);
        Assert.NotEqual("weekly", ov.Id);
        // The override's own id differs from its UID. It is the same on every parse, even with
        // another calendar id.
        Assert.Equal(ov.Id, Ical.Parse(File, "x")[2].Id);
    }

    [Fact]
    public void WriteFoldsAndParsesBack()
    {
        // Twelve repeats of umlauts and an emoji force lines to be folded on multi-byte text. The
        // trailing newline and backslash must be escaped.
        var text = string.Concat(Enumerable.Repeat("Grüße, 🎉 ÄÖÜ; ", 12)) + "\nEnde\\";
        var day = new CalEvent { Id = "a", Title = "Urlaub", Rrule = "FREQ=YEARLY", Exdates = ["2026-07-01"] };
        day.SetAllDay(new DateOnly(2025, 7, 1), new DateOnly(2025, 7, 3));
        var timed = new CalEvent { Id = "b", Title = "Treffen", Location = "Büro", Description = text, Timezone = "America/New_York",
            Start = DateTimeOffset.Parse("2025-05-05T08:00:00Z"), End = DateTimeOffset.Parse("2025-05-05T09:00:00Z"),
            Rrule = "FREQ=DAILY;UNTIL=20250510T080000Z", Exdates = ["2025-05-06T08:00:00Z", "2025-05-07T08:00:00Z"] };
        var ov = new CalEvent { Id = "c", Title = "Später", RecurringEventId = "b", OriginalStart = "2025-05-08T08:00:00Z",
            Timezone = Tz.LocalId, Start = DateTimeOffset.Parse("2025-05-08T10:00:00Z"), End = DateTimeOffset.Parse("2025-05-08T11:00:00Z") };

        var ics = Ical.Write("Familie", [day, timed, ov]);
        Assert.Contains("X-WR-CALNAME:Familie\r\n", ics);
        // No bare LF may remain, so the description's newline has to be written escaped.
        Assert.DoesNotContain("\n", ics.Replace("\r\n", ""));
        // Every physical line, without its CRLF, is at most 75 UTF-8 bytes, the iCalendar fold
        // limit.
        Assert.All(ics.Split("\r\n"), l => Assert.True(Encoding.UTF8.GetByteCount(l) <= 75));
        Assert.Contains("\r\n ", ics);

        var back = Ical.Parse(ics, "k");
        Assert.Equal(3, back.Count);
        string Key(CalEvent e) => string.Join("|", e.CalendarId, e.Title, e.Location, e.Description, e.AllDay, e.StartDate, e.EndDate,
            e.Start.UtcDateTime, e.End.UtcDateTime, e.Timezone, e.Rrule, string.Join(",", e.Exdates), e.RecurringEventId, e.OriginalStart);
        foreach (var (a, b) in new[] { day, timed, ov }.Zip(back))
        {
            // The parse used calendar "k", and all-day events are expected back with Tz.LocalId as
            // their timezone. So the expected values are adjusted before comparing.
            a.CalendarId = "k";
            if (a.AllDay) a.Timezone = Tz.LocalId;
            Assert.Equal(Key(a), Key(b));
        }
        // The ids of "a" and "b" survive. The override's id is not compared.
        Assert.Equal(("a", "b"), (back[0].Id, back[1].Id));
    }
}
