/*
 * Runs sign-in, sync, family and ICS paths end to end against a stub server started on a free
 * loopback port per test. InitializeAsync starts it before pointing the process-wide DATERAIL_AUTH
 * at it; DisposeAsync stops it, restores the old value and deletes the temp folder. Device signs a
 * user in through the loopback flow, opens a store in its own folder and syncs once.
 */
#pragma warning disable xUnit1051 // the calls run against a local stand-in; no test cancellation needed
using System.Net;
using System.Net.Sockets;
using DateRail.Core.Auth;
using DateRail.Core.Model;
using DateRail.Core.Sync;
using DateRail.Stubs;
using Microsoft.AspNetCore.Builder;

namespace DateRail.Tests.Stubs;

// DATERAIL_AUTH is process-wide: these tests run alone.
[CollectionDefinition(DisableParallelization = true)]
public sealed class StubServerCollection;

[Collection(typeof(StubServerCollection))]
public sealed class EndToEndTests : IAsyncLifetime
{
    private static readonly HttpClient Http = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("daterail-e2e").FullName;
    private WebApplication _app = null!;
    private string _url = "";
    /// <summary>
    /// Read before InitializeAsync overwrites it, so DisposeAsync can restore the prior value; if
    /// it was unset, null removes the variable again.
    /// </summary>
    private readonly string? _auth = Environment.GetEnvironmentVariable("DATERAIL_AUTH");

    public async ValueTask InitializeAsync()
    {
        // Port 0 makes the OS pick a free port; the listener is stopped right away so the stub
        // server can bind that address itself.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
        l.Stop();
        _app = StubServer.Create(["--urls", _url]);
        await _app.StartAsync();
        Environment.SetEnvironmentVariable("DATERAIL_AUTH", _url);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        Environment.SetEnvironmentVariable("DATERAIL_AUTH", _auth);
        Directory.Delete(_dir, true);
    }

    // The browser's part: fetch the address and follow the redirect to the loopback listener.
    private static async Task<TokenSet> Login(string user) => (await new OidcClient(Http).LoginWithLoopbackAsync(
        u => _ = Http.GetAsync(u + "&login_hint=" + user), new CancellationTokenSource(20_000).Token))!;

    /// <summary>
    /// The token getter ignores its arguments and hands back the same access token on every call.
    /// </summary>
    private ApiClient Api(TokenSet t) => new(Http, (_, _) => Task.FromResult(t.AccessToken), _url);
    /// <summary>
    /// A fresh GUID folder per store, so two stores of one user act as separate devices.
    /// </summary>
    private CalendarStore NewStore() => new(Path.Combine(_dir, Guid.NewGuid().ToString()));

    private async Task<(ApiClient, CalendarStore)> Device(string user)
    {
        var api = Api(await Login(user));
        var store = NewStore();
        await store.SyncAsync(api);
        return (api, store);
    }

    /// <summary>
    /// The event starts a day from now and lasts an hour; it needs a synced store, since
    /// DefaultCalendar is dereferenced.
    /// </summary>
    private static CalEvent Ev(CalendarStore s, string title) => new()
    {
        Id = CalEvent.NewId(), CalendarId = s.DefaultCalendar!.Id, Title = title,
        Start = DateTimeOffset.UtcNow.AddDays(1), End = DateTimeOffset.UtcNow.AddDays(1).AddHours(1),
    };

    private static void Edit(CalendarStore s, string id, string title)
    {
        var e = s.FindEvent(id)!.Clone();
        e.Title = title;
        s.SaveEvent(e);
    }

    [Fact]
    public async Task SignIn_Refresh_DeadRefreshTokenNeedsLogin()
    {
        var oidc = new OidcClient(Http);
        // No login_hint here; the assertions show the stub then signs in anna.
        var t = (await oidc.LoginWithLoopbackAsync(u => _ = Http.GetAsync(u), new CancellationTokenSource(20_000).Token))!;
        Assert.Equal(("anna", "Anna"), (t.Username, t.Name));
        var r = await oidc.RefreshAsync(t, default);
        // Refreshing must rotate the refresh token while keeping the same identity.
        Assert.NotEqual(t.RefreshToken, r.RefreshToken);
        Assert.Equal(("anna", "Anna"), (r.Username, r.Name));
        Assert.Equal("anna", (await Api(r).SyncAsync(0, default)).Me!.Username);
        // Reusing the old, already rotated refresh token must fail with NeedsLogin set.
        var ex = await Assert.ThrowsAsync<AuthException>(() => oidc.RefreshAsync(t, default));
        Assert.True(ex.NeedsLogin);
    }

    [Fact]
    public async Task SavedEvent_ReachesServer_AndInviteeSeesIt()
    {
        var (annaApi, a) = await Device("anna");
        var (bobApi, b) = await Device("bob");
        var bob = await annaApi.LookupUserAsync("bob@example.org", default);
        var e = Ev(a, "Kaffee");
        e.Attendees.Add(new Attendee { UserId = bob!.Id });
        a.SaveEvent(e);
        Assert.Equal(1, (await a.SyncAsync(annaApi)).Pushed);
        Assert.Equal(1, a.FindEvent(e.Id)!.Version);
        await b.SyncAsync(bobApi);
        Assert.Equal("attendee", b.FindEvent(e.Id)?.Access);
    }

    [Fact]
    public async Task EditOnTwoDevices_LaterGetsConflict_ThenDeleteReachesOther()
    {
        var (api, a1) = await Device("anna");
        var e = Ev(a1, "Alt");
        a1.SaveEvent(e);
        await a1.SyncAsync(api);
        var a2 = NewStore();
        await a2.SyncAsync(api);
        Edit(a1, e.Id, "Erste");
        await a1.SyncAsync(api);
        Edit(a2, e.Id, "Zweite");
        // a2 edits from the version before a1's change, so its push conflicts; the server's title
        // wins locally and a German message mentions the other device.
        var r = await a2.SyncAsync(api);
        Assert.Contains(r.Messages, m => m.Contains("anderen Gerät"));
        Assert.Equal("Erste", a2.FindEvent(e.Id)!.Title);
        a1.DeleteEvent(e.Id);
        await a1.SyncAsync(api);
        await a2.SyncAsync(api);
        Assert.Null(a2.FindEvent(e.Id));
    }

    [Fact]
    public async Task FamilyJoined_JoinerSeesFamilyCalendar()
    {
        var (annaApi, _) = await Device("anna");
        var (bobApi, b) = await Device("bob");
        var f = await annaApi.CreateFamilyAsync(CalEvent.NewId(), "Familie Test");
        Assert.Matches("^[A-Z2-9]{4}-[A-Z2-9]{4}$", f.InviteCode);
        // The joiner types the code without the dash and in lower case, which the server must
        // still accept.
        var joined = await bobApi.JoinFamilyAsync(f.InviteCode.Replace("-", "").ToLowerInvariant());
        await b.SyncAsync(bobApi);
        Assert.Equal("family", b.FindCalendar(joined.CalendarId)?.Kind);
    }

    [Fact]
    public async Task IcsLink_ServesCalendar()
    {
        var (api, a) = await Device("anna");
        a.SaveEvent(Ev(a, "Elternabend"));
        await a.SyncAsync(api);
        var cal = await api.SetIcsTokenAsync(a.DefaultCalendar!.Id, true);
        // Fetched over the shared client with no access token attached, so the feed is reachable
        // through its token URL alone.
        Assert.Contains("SUMMARY:Elternabend", await Http.GetStringAsync(api.IcsUrl(cal.IcsToken)));
    }

    [Fact]
    public async Task ServerStopped_Offline_OutboxKept()
    {
        var (api, a) = await Device("anna");
        // Stopping the server makes the next sync report offline and keep the unsent event
        // pending.
        await _app.StopAsync();
        a.SaveEvent(Ev(a, "Offline"));
        var r = await a.SyncAsync(api);
        Assert.True(r.Offline);
        Assert.Equal(1, a.PendingCount);
    }
}
