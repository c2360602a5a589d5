/*
 * Tests CalendarStore's outbox and sync against FakeHttp, using a temporary directory per test.
 * Each store is seeded by a full sync at Seq 1 with calendar c1, events e1 and e2, and x1, which
 * points at e1 through RecurringEventId. A test then edits locally, syncs, and checks the request
 * log, the bodies, the report and the store state. Reopening a CalendarStore on the same directory
 * shows what was persisted.
 */
using DateRail.Core.Model;
using DateRail.Core.Recurrence;
using DateRail.Core.Sync;

namespace DateRail.Tests.Core;

public sealed class CalendarStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so every test gets its own directory, and Dispose
    /// removes it recursively.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("daterail-store").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    static CalEvent Ev(string id, long version, string? title = null, string cal = "c1")
        => new() { Id = id, CalendarId = cal, Title = title ?? id, Version = version, Attendees = [new() { UserId = "me" }] };

    /// <summary>
    /// Full = true with Seq 1 is why a later incremental pull asks for since=1.
    /// </summary>
    static void Seed(CalendarStore s) => s.Merge(new SyncResponse
    {
        Full = true, Seq = 1, Me = new() { Id = "me" }, Calendars = [new() { Id = "c1", Version = 2 }],
        Events = [Ev("e1", 3), Ev("e2", 3), new() { Id = "x1", CalendarId = "c1", RecurringEventId = "e1", Version = 3 }],
    });

    CalendarStore Store() { var s = new CalendarStore(_dir); Seed(s); return s; }

    /// <summary>
    /// This default server answers a sync with Seq 5 and an RSVP with e1 at version 4. Every other
    /// request gets its own body echoed back, or "{}" when the body is empty.
    /// </summary>
    static (int, object?) Ok(string key, string body)
        => key.StartsWith("GET /sync") ? (200, new SyncResponse { Seq = 5 })
         : key.EndsWith("/rsvp") ? (200, Ev("e1", 4))
         : (200, body.Length > 0 ? body : "{}");

    static async Task<(SyncReport, FakeHttp)> Sync(CalendarStore s, Func<string, string, (int, object?)>? answer = null)
    {
        var h = new FakeHttp(answer ?? Ok);
        return (await s.SyncAsync(h.Api()), h);
    }

    [Fact]
    public async Task OutboxKeepsOneOpPerChangeSurvivesAReloadAndPushesInOrder()
    {
        var s = Store();
        s.SaveCalendar(new() { Id = "c2", Name = "Neu" });
        var e1 = Ev("e1", 3);
        s.SaveEvent(e1);
        e1.Version = 7;
        e1.Title = "zweimal";
        s.SaveEvent(e1);
        s.SaveEvent(Ev("n", 0));
        s.DeleteEvent("n");
        s.DeleteEvent("e2");
        s.Rsvp("e1", "tentative");
        s.Rsvp("e1", "declined");
        // The sync runs on a fresh store over the same directory, so every op asserted below was
        // read back from disk. Both saves of e1 become one PUT. Creating and then deleting "n"
        // sends nothing. The two RSVPs become one POST with the last status.
        var (r, h) = await Sync(new CalendarStore(_dir));
        Assert.Equal(["PUT /calendars/c2", "PUT /events/e1", "DELETE /events/e2", "POST /events/e1/rsvp", "GET /sync?since=1"], h.Log);
        Assert.Contains("\"title\":\"zweimal\"", h.Bodies[1]);
        // base_version stays 3, the version at the first save, even though the second save carried
        // Version 7.
        Assert.Contains("\"base_version\":3", h.Bodies[1]);
        Assert.Equal("""{"status":"declined"}""", h.Bodies[3]);
        Assert.Equal(4, r.Pushed);
    }

    [Fact]
    public async Task ApplyDeletesBeforeItSavesAndSkipsSavedIds()
    {
        var s = Store();
        // e1 is both in Delete and in Save. The test expects the save to win and only x1 to be
        // deleted.
        s.Apply(new SeriesChange { Delete = ["x1", "e1"], Save = [Ev("e1", 3, "Serie")] });
        Assert.Null(s.FindEvent("x1"));
        Assert.Equal("Serie", s.FindEvent("e1")?.Title);
        var (_, h) = await Sync(s);
        Assert.Equal(["DELETE /events/x1", "PUT /events/e1", "GET /sync?since=1"], h.Log);
        Assert.Contains("\"base_version\":3", h.Bodies[1]);
    }

    [Fact]
    public async Task DeleteCalendarDropsTheQueuedOpsOfItsEvents()
    {
        var s = Store();
        // "o" lives in calendar c9, so deleting c1 must leave it and its queued PUT alone.
        s.SaveEvent(Ev("o", 0, cal: "c9"));
        s.SaveEvent(Ev("e1", 3));
        s.Rsvp("e2", "accepted");
        s.SaveCalendar(new() { Id = "c1", Name = "Umbenannt", Version = 2 });
        s.DeleteCalendar("c1");
        Assert.Equal(["o"], s.Events.Select(e => e.Id));
        var (_, h) = await Sync(s);
        // The queued PUT of e1, the RSVP on e2 and the rename of c1 are all dropped. Only the op
        // for "o" and the calendar delete are sent.
        Assert.Equal(["PUT /events/o", "DELETE /calendars/c1", "GET /sync?since=1"], h.Log);
    }

    [Fact]
    public void ResetForAccountAndClearKeepDeviceLocalCalendars()
    {
        var s = Store();
        // These two calendar kinds, the subscription's events and the subscription itself are what
        // the assertions expect to survive.
        s.SaveCalendar(new() { Id = "h", Kind = "holidays" });
        s.SaveCalendar(new() { Id = "sub", Kind = "subscription" });
        s.SetSubscriptionEvents("sub", [Ev("se", 0)]);
        s.SaveEvent(Ev("e1", 3));
        // Only the e1 save is queued. The local calendars and the subscription events add no ops.
        Assert.Equal(1, s.PendingCount);
        void OnlyLocalLeft()
        {
            Assert.Equal(["h", "sub"], s.Calendars.Select(c => c.Id));
            Assert.Equal(["se"], s.Events.Select(e => e.Id));
            // Pending ops, Seq and Me all go back to empty.
            Assert.Equal((0, 0L, null), (s.PendingCount, s.Seq, s.Me));
        }
        s.ResetForAccount("anna");
        OnlyLocalLeft();
        Assert.Equal("anna", s.Account);
        Seed(s);
        s.SaveEvent(Ev("e1", 3));
        s.Clear();
        OnlyLocalLeft();
        // The cleared state must also come back the same from disk.
        s = new CalendarStore(_dir);
        OnlyLocalLeft();
    }

    [Fact]
    public async Task RejectedOpsAreDroppedAndAFullPullKeepsPendingEdits()
    {
        var s = Store();
        s.SaveEvent(Ev("e1", 3));
        s.SaveCalendar(new() { Id = "c2", Name = "Neu" });
        // The PUTs of e1 and c2 are rejected. While the pull is being answered, a local edit of e2
        // queues a new op. The full response then carries server versions of e1 and e2.
        var (r, h) = await Sync(s, (key, _) =>
        {
            if (key == "PUT /events/e1") return (409, """{"error":"conflict"}""");
            if (key == "PUT /calendars/c2") return (400, """{"message":"Name fehlt"}""");
            s.SaveEvent(Ev("e2", 3, "lokal"));
            return (200, new SyncResponse { Full = true, Seq = 9, Events = [Ev("e1", 4, "Server"), Ev("e2", 4, "Server")] });
        });
        // The pull asks since=0 here rather than since=1.
        Assert.Equal(["PUT /events/e1", "PUT /calendars/c2", "GET /sync?since=0"], h.Log);
        Assert.Equal(["„e1“ wurde inzwischen auf einem anderen Gerät geändert – der neuere Stand wurde übernommen.",
            "„Neu“ konnte nicht gespeichert werden: Name fehlt"], r.Messages);
        Assert.False(r.Offline);
        // e1 takes the server's title. e2 keeps "lokal" because its edit is still pending, the
        // count of 1 is that op, and Seq comes from the response.
        Assert.Equal(("Server", "lokal", 1, 9L), (s.FindEvent("e1")?.Title, s.FindEvent("e2")?.Title, s.PendingCount, s.Seq));
    }

    [Fact]
    public async Task ServerErrorsAndNetworkFailuresKeepTheOutbox()
    {
        var s = Store();
        s.SaveEvent(Ev("e1", 3));
        // After a 503 on the first op nothing else is sent, not even the pull. The report says
        // Offline and the op stays queued.
        var (r, h) = await Sync(s, (_, _) => (503, ""));
        Assert.Equal((true, 1), (r.Offline, s.PendingCount));
        Assert.Equal(["PUT /events/e1"], h.Log);
        (r, _) = await Sync(s, (_, _) => throw new HttpRequestException());
        Assert.Equal((true, 1), (r.Offline, s.PendingCount));
        (r, _) = await Sync(s);
        Assert.Equal((false, 0), (r.Offline, s.PendingCount));
    }
}
