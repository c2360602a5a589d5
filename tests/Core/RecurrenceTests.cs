/*
 * Tests RRule text parsing and formatting, Expander's occurrence lists, series edit and delete
 * scopes applied through CalendarStore, and ReminderPlanner. AllDay and Timed build one-day or
 * one-hour events. Store gives a store with a daily series of five at 10:00 from 6 January 2025.
 * It also gives a function that expands January afresh on every call, so each edit shows at once.
 * Edit and delete steps always take occurrences by index from that fresh list.
 */
using DateRail.Core.Model;
using DateRail.Core.Recurrence;
using DateRail.Core.Sync;
using DateRail.Core.Time;

namespace DateRail.Tests.Core;

public class RecurrenceTests
{
    /// <summary>
    /// Without last the event covers only its first day.
    /// </summary>
    static CalEvent AllDay(string rrule, DateOnly first, DateOnly? last = null, string id = "m")
    {
        var e = new CalEvent { Id = id, Title = "T", Rrule = rrule };
        e.SetAllDay(first, last ?? first);
        return e;
    }

    static CalEvent Timed(string rrule, DateTime start, string id = "m", string tz = "")
    {
        var e = new CalEvent { Id = id, Title = "T", Rrule = rrule };
        e.SetTimed(start, start.AddHours(1), tz);
        return e;
    }

    /// <summary>
    /// This window covers every test that uses Expand.
    /// </summary>
    static List<Occurrence> Expand(params CalEvent[] events) => Expander.Expand(events, new(2024, 1, 1), new(2030, 1, 1));

    [Fact]
    public void RuleTextRoundTripsInOneOrder()
    {
        // The parser accepts an "RRULE:" prefix, lowercase keys and values, and any order of
        // parts. ToString writes a fixed order.
        Assert.True(RRule.TryParse("RRULE:wkst=su;COUNT=5;BYDAY=-1FR,2TU;INTERVAL=2;FREQ=MONTHLY", out var r));
        Assert.Equal("FREQ=MONTHLY;INTERVAL=2;BYDAY=-1FR,2TU;COUNT=5;WKST=SU", r.ToString());
        Assert.True(RRule.TryParse("FREQ=YEARLY;UNTIL=20250301T120000Z;BYMONTH=3;BYMONTHDAY=-1", out r));
        // An UNTIL ending in Z is read as a UTC time.
        Assert.Equal(DateTimeKind.Utc, r.UntilUtc!.Value.Kind);
        Assert.Equal("FREQ=YEARLY;BYMONTHDAY=-1;BYMONTH=3;UNTIL=20250301T120000Z", r.ToString());
        // A date-only UNTIL goes to UntilDate and still counts as an end.
        Assert.True(RRule.TryParse("FREQ=DAILY;UNTIL=20250301", out r) && r.HasEnd && r.UntilDate == new DateOnly(2025, 3, 1));
        Assert.False(RRule.TryParse("", out _));
        // HOURLY is not accepted, and neither is a COUNT that is not a number.
        Assert.False(RRule.TryParse("FREQ=HOURLY", out _));
        Assert.False(RRule.TryParse("FREQ=DAILY;COUNT=x", out _));
        // EventEditor.Detect fills in the implicit BYDAY / BYMONTHDAY and compares with its presets.
        RRule.TryParse("FREQ=WEEKLY", out r);
        r.ByDay.Add(new WeekdayNum(0, DayOfWeek.Tuesday));
        // A ByDay added after parsing gives the same text as a rule built with it.
        Assert.Equal(new RRule { Freq = Freq.Weekly, ByDay = { new WeekdayNum(0, DayOfWeek.Tuesday) } }.ToString(), r.ToString());
        var weekdays = new RRule { Freq = Freq.Weekly, ByDay = { new(0, DayOfWeek.Monday), new(0, DayOfWeek.Tuesday), new(0, DayOfWeek.Wednesday), new(0, DayOfWeek.Thursday), new(0, DayOfWeek.Friday) } }.ToString();
        Assert.Equal("FREQ=WEEKLY;BYDAY=MO,TU,WE,TH,FR", weekdays);
        RRule.TryParse(new RRule { Freq = Freq.Monthly, ByDay = { new WeekdayNum(-1, DayOfWeek.Friday) } }.ToString(), out r);
        // A negative ordinal such as -1FR survives being written and parsed again.
        Assert.Equal(new WeekdayNum(-1, DayOfWeek.Friday), Assert.Single(r.ByDay));
    }

    /// <summary>
    /// Worked cases. INTERVAL=3 from 30 January gives 30 January, then 2, 5 and 8 February. The
    /// WKST pair starts on Tuesday 5 August 1997: with Monday weeks, Sunday the 10th is in the
    /// first week, and with Sunday weeks it opens a skipped week, which gives the 17th.
    /// BYMONTHDAY=-1 gives 28 February in 2025. From 1 January 2025, a date that matches neither
    /// -1FR nor 2TU, that date itself is not listed.
    /// </summary>
    [Theory]
    [InlineData("FREQ=DAILY;INTERVAL=3;COUNT=4", "2025-01-30", "2025-01-30 2025-02-02 2025-02-05 2025-02-08")]
    [InlineData("FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,TH;UNTIL=20250120", "2025-01-02", "2025-01-02 2025-01-13 2025-01-16")]
    [InlineData("FREQ=WEEKLY;INTERVAL=2;COUNT=4;BYDAY=TU,SU;WKST=MO", "1997-08-05", "1997-08-05 1997-08-10 1997-08-19 1997-08-24")]
    [InlineData("FREQ=WEEKLY;INTERVAL=2;COUNT=4;BYDAY=TU,SU;WKST=SU", "1997-08-05", "1997-08-05 1997-08-17 1997-08-19 1997-08-31")]
    [InlineData("FREQ=MONTHLY;BYMONTHDAY=-1;COUNT=3", "2025-01-31", "2025-01-31 2025-02-28 2025-03-31")]
    [InlineData("FREQ=MONTHLY;BYDAY=-1FR,2TU;COUNT=4", "2025-01-01", "2025-01-14 2025-01-31 2025-02-11 2025-02-28")]
    [InlineData("FREQ=YEARLY;BYMONTH=5;BYDAY=2SU;COUNT=2", "2025-05-11", "2025-05-11 2026-05-10")]
    [InlineData("FREQ=YEARLY;INTERVAL=4", "2024-02-29", "2024-02-29 2028-02-29")]
    public void RulesGiveTheirDays(string rrule, string start, string days)
    {
        // The window starts in 1997 so the 1997 cases are covered.
        var occ = Expander.Expand([AllDay(rrule, DateOnly.Parse(start))], new(1997, 1, 1), new(2030, 1, 1));
        Assert.Equal(days, string.Join(" ", occ.Select(o => Tz.FormatDate(o.FirstDay))));
    }

    [Fact]
    public void ExdatesOverridesAndDeletedEventsShapeTheList()
    {
        // The series runs from 3 to 7 March. The 4th is excluded, and the 5th is replaced by the
        // override "o" on 10 and 11 March.
        var master = AllDay("FREQ=DAILY;COUNT=5", new(2025, 3, 3));
        master.Exdates.Add("2025-03-04");
        var moved = AllDay("", new(2025, 3, 10), new(2025, 3, 11), "o");
        (moved.RecurringEventId, moved.OriginalStart, moved.Title) = ("m", "2025-03-05", "X");
        var late = Timed("", new DateTime(2025, 3, 6, 23, 0, 0), "late");
        var gone = AllDay("", new(2025, 3, 6), id: "gone");
        gone.Deleted = true;
        // The input order is mixed up and the deleted event "gone" is left out. The output runs 3
        // March, the all-day 6 March, "late" at 23:00 on the 6th, 7 March, then the override.
        var occ = Expander.Expand([moved, gone, late, master], new(2025, 3, 1), new(2025, 3, 11));
        Assert.Equal(["m", "m", "late", "m", "o"], occ.Select(o => o.Event.Id));
        // "late" ends exactly at midnight. Its LastDay is still 6 March and it does not span days.
        Assert.Equal(new DateTime(2025, 3, 7), occ[2].End);
        Assert.Equal(new DateOnly(2025, 3, 6), occ[2].LastDay);
        Assert.False(occ[2].SpansDays || occ[2].IsPartOfSeries);
        // The override's occurrence points back to its master. Its End is the exclusive 12 March
        // after the last day, 11 March.
        Assert.Same(master, occ[4].Series);
        Assert.True(occ[4].SpansDays && occ[4].LastDay == new DateOnly(2025, 3, 11));
        Assert.Equal(new DateTime(2025, 3, 12), occ[4].End);
    }

    [Fact]
    public void TimedSeriesKeepsItsWallClockAcrossDst()
    {
        // 09:00Z on 24 March is 10:00 in Berlin. The UNTIL of 31 March 08:00Z is 10:00 in summer
        // time, so that occurrence is still included.
        var e = Timed("FREQ=WEEKLY;UNTIL=20250331T080000Z", new(2025, 3, 24), tz: "Europe/Berlin");
        e.Start = new DateTimeOffset(2025, 3, 24, 9, 0, 0, TimeSpan.Zero);
        e.End = e.Start.AddHours(1);
        var occ = Expand(e);
        // The UTC hour drops from 9 to 8 across the switch on 30 March, because the wall-clock
        // time is kept while the length stays one hour.
        Assert.Equal([9, 8], occ.Select(o => Tz.ToInstant(o.Start, Tz.Display).UtcDateTime.Hour));
        Assert.All(occ, o => Assert.Equal(TimeSpan.FromHours(1), o.End - o.Start));
    }

    static (CalendarStore, Func<List<Occurrence>>) Store()
    {
        var store = new CalendarStore(Directory.CreateTempSubdirectory().FullName);
        store.SaveEvent(Timed("FREQ=DAILY;COUNT=5", new DateTime(2025, 1, 6, 10, 0, 0)));
        return (store, () => Expander.Expand(store.Events, new(2025, 1, 1), new(2025, 2, 1)));
    }

    /// <summary>
    /// Edited copies the occurrence's event, takes the series rule, sets a new title and moves the
    /// times by a number of hours.
    /// </summary>
    static CalEvent Edited(Occurrence o, string title, int hours = 0)
    {
        var e = o.Event.Clone();
        e.Rrule = o.Series!.Rrule;
        e.Title = title;
        e.SetTimed(o.Start.AddHours(hours), o.End.AddHours(hours));
        return e;
    }

    /// <summary>
    /// Each occurrence prints as day-hour plus title, for example "08-12B".
    /// </summary>
    static string Show(List<Occurrence> occ) => string.Join(" ", occ.Select(o => $"{o.Start:dd-HH}{o.Event.Title}"));

    [Fact]
    public void EditScopesChangeThisFollowingOrAll()
    {
        var (store, occ) = Store();
        void Edit(int i, string title, EditScope scope, int hours = 0)
        {
            var o = occ()[i];
            // SeriesEdit works out the change from the store's server events, and store.Apply
            // carries it out.
            store.Apply(SeriesEdit.ApplyEdit(o, Edited(o, title, hours), scope, store.ServerEvents));
        }
        Edit(2, "A", EditScope.This, 2);
        // Index 2 is still the moved 8 January occurrence. Retitling it keeps 12:00 and reuses the
        // same override, so there are 2 server events, the master and one override.
        Edit(2, "B", EditScope.This);
        Assert.Equal("06-10T 07-10T 08-12B 09-10T 10-10T", Show(occ()));
        Assert.Equal(2, store.ServerEvents.Count);
        // Following from 7 January renames the 7th, 9th and 10th. The override on the 8th keeps B.
        Edit(1, "F", EditScope.Following);
        Assert.Equal("06-10T 07-10F 08-12B 09-10F 10-10F", Show(occ()));
        // The Following edit split the series, so All on 9 January only reaches the part from the
        // 7th. The 6th stays T at 10:00, and the split part gives the third server event.
        Edit(3, "G", EditScope.All, 1);
        Assert.Equal("06-10T 07-11G 08-12B 09-11G 10-11G", Show(occ()));
        Assert.Equal(3, store.ServerEvents.Count);
    }

    [Fact]
    public void DeleteScopesRemoveThisFollowingOrAll()
    {
        var (store, occ) = Store();
        void Delete(int i, EditScope scope) => store.Apply(SeriesEdit.ApplyDelete(occ()[i], scope, store.ServerEvents));
        var first = occ()[1];
        store.Apply(SeriesEdit.ApplyEdit(first, Edited(first, "A"), EditScope.This, store.ServerEvents));
        // Deleting the overridden 7 January also removes its override, so only the master is left.
        Delete(1, EditScope.This);
        Assert.Equal("06-10T 08-10T 09-10T 10-10T", Show(occ()));
        Assert.Single(store.ServerEvents);
        // Index 2 is 9 January, so Following leaves the 6th and the 8th.
        Delete(2, EditScope.Following);
        Assert.Equal("06-10T 08-10T", Show(occ()));
        Delete(0, EditScope.Following);
        Assert.Empty(occ());
        store.SaveEvent(Timed("", new DateTime(2025, 1, 6, 10, 0, 0), "single"));
        // A single event with no series is deleted by This.
        Delete(0, EditScope.This);
        var (again, occ2) = Store();
        // All from the fourth occurrence removes the whole series, and neither store keeps a
        // server event.
        again.Apply(SeriesEdit.ApplyDelete(occ2()[3], EditScope.All, again.ServerEvents));
        Assert.Empty(store.ServerEvents.Concat(again.ServerEvents));
    }

    [Fact]
    public void UpcomingListsDueRemindersOfShownAcceptedEvents()
    {
        // At 12:00 each "Soon" event starts at 12:30 with reminders 10 and 60 minutes before.
        // "started" began at 11:55 and has a reminder at its start.
        var now = new DateTime(2025, 1, 15, 12, 0, 0);
        CalEvent Soon(string id) { var e = Timed("", now.AddMinutes(30), id); e.Reminders = [10, 60]; e.Location = "Raum 1"; return e; }
        var started = Timed("", now.AddMinutes(-5), "started");
        started.Reminders = [0];
        // "hidden" fails the first predicate, and "declined" gets that status from the second.
        List<ReminderInfo> Plan() => ReminderPlanner.Upcoming([Soon("a"), Soon("declined"), Soon("hidden"), started],
            e => e.Id != "hidden", e => e.Id == "declined" ? "declined" : null, now, TimeSpan.FromMinutes(15), 10);
        var r = Assert.Single(Plan());
        // Only a's reminder at 11:30, 60 minutes before its start and 30 minutes in the past, is
        // expected.
        Assert.Equal(now.AddMinutes(-30), r.When);
        Assert.Equal("Heute um 12:30 Uhr \u00B7 Raum 1", r.Text);
        // The key is the same when the plan is built a second time.
        Assert.Equal(r.Key, Plan()[0].Key);
    }
}
