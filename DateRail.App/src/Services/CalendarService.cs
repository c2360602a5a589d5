using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using DateRail.Core.Auth;
using DateRail.Core.Model;
using DateRail.Core.Recurrence;
using DateRail.Core.Sync;

namespace DateRail.App.Services;

/// <summary>
/// The whole calendar behind one object: account, API, local data, sync and reminders. UI code gets
/// data and asks for changes; it never talks to the network directly.
/// </summary>
public sealed class CalendarService
{
    private static readonly HttpClient Http = CreateHttp();
    public static CalendarService Instance { get; } = new();

    private readonly OidcClient _oidc = new(Http);
    private TokenSet? _tokens;
    private readonly DispatcherTimer _timer;
    private DispatcherTimer? _debounce;
    private readonly HashSet<string> _firedReminders = [];
    private DateTime _lastReminderCheck = DateTime.Now;
    private DateTime _lastSync = DateTime.MinValue;
    private DateTime _lastSubscriptionRefresh = DateTime.MinValue;
    public const string InvitationsId = "einladungen";

    public CalendarService()
    {
        Store = new CalendarStore(Platform.Current.DataDirectory);
        Api = new ApiClient(Http, GetTokenAsync, Environment.GetEnvironmentVariable("DATERAIL_SERVER") is { Length: > 0 } s ? s : "https://calendar.example")
        {
            DeviceId = Platform.Current.PushDevice ?? ""
        };
        _tokens = LoadTokens();
        AppState.Service = this;
        // Every store change also reschedules the platform reminders.
        Store.Changed += (_, _) => { Changed?.Invoke(this, EventArgs.Empty); ScheduleReminders(); };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += async (_, _) => await TickAsync();
        _timer.Start();
        EnsureHolidayCalendar();
    }

    public CalendarStore Store { get; }
    public ApiClient Api { get; }

    /// <summary>
    /// A token set with an empty refresh token counts as signed out.
    /// </summary>
    public bool IsSignedIn => _tokens != null && _tokens.RefreshToken.Length > 0;
    public string AccountName => Store.Me?.Display ?? _tokens?.Name ?? _tokens?.Username ?? "";
    public string AccountUser => Store.Me?.Username ?? _tokens?.Username ?? "";

    public event EventHandler? Changed;
    public event EventHandler? SyncStateChanged;
    public event EventHandler? SignedOut;
    /// <summary>
    /// A reminder that has come due on desktop, raised alongside the system notification.
    /// </summary>
    public event EventHandler<ReminderInfo>? ReminderDue;

    public bool Syncing { get; private set; }
    public bool Offline { get; private set; }
    public string? LastError { get; private set; }

    // ---------- Account ----------

    private static HttpClient CreateHttp()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"DateRail/{typeof(CalendarService).Assembly.GetName().Version?.ToString(3)} ({Platform.Current.Name})");
        return c;
    }

    private TokenSet? LoadTokens() => TokenFile.Load();
    private void SaveTokens(TokenSet? t) => TokenFile.Save(t);

    private async Task<string> GetTokenAsync(bool forceRefresh, CancellationToken ct)
    {
        // One refresh at a time: during startup several things ask for a token (account check,
        // first sync). Without this they all present the same single-use refresh token and every
        // one after the first is refused by the server.
        await TokenFile.Gate.WaitAsync(ct);
        try
        {
            if (_tokens is null) throw new AuthException("Nicht angemeldet.", needsLogin: true);
            if (!forceRefresh && _tokens.AccessToken.Length > 0 && _tokens.ExpiresAt > DateTimeOffset.UtcNow)
                return _tokens.AccessToken;

            // Another instance may have refreshed since this one did — and since a refresh token can
            // be used exactly once, using it again would fail. Adopt what the other instance wrote down.
            var fromDisk = TokenFile.Load();
            if (fromDisk is { RefreshToken.Length: > 0 } && fromDisk.RefreshToken != _tokens.RefreshToken)
                _tokens = fromDisk;
            // The tokens adopted from disk may carry an access token that is still valid, which
            // saves spending the refresh token at all.
            if (!forceRefresh && _tokens.AccessToken.Length > 0 && _tokens.ExpiresAt > DateTimeOffset.UtcNow)
                return _tokens.AccessToken;

            try
            {
                _tokens = await _oidc.RefreshAsync(_tokens, ct);
                SaveTokens(_tokens);
            }
            catch (AuthException ex) when (ex.NeedsLogin)
            {
                // The session is dead: drop it and raise SignedOut, which puts the app back on the
                // login screen instead of retrying with a refused token.
                _tokens = null;
                SaveTokens(null);
                // This is posted to the UI thread because the refresh may have resumed on another
                // thread.
                Dispatcher.UIThread.Post(() => SignedOut?.Invoke(this, EventArgs.Empty));
                // It is rethrown so the caller's request fails instead of continuing without a
                // token.
                throw;
            }
            return _tokens.AccessToken;
        }
        finally { TokenFile.Gate.Release(); }
    }

    public async Task SignInAsync(CancellationToken ct)
    {
        var tokens = await Platform.Current.SignInAsync(_oidc, ct);
        _tokens = tokens;
        SaveTokens(tokens);
        // A different account than the one whose calendar is stored here means the local copy
        // of the *other* account's data is thrown away rather than mixed in.
        Store.ResetForAccount(tokens.Username);
        await SyncNowAsync();
    }

    public void SignOut()
    {
        // Push once more before the tokens are discarded, with the still valid access token if there is one.
        if (_tokens?.AccessToken is { Length: > 0 } access && _tokens.ExpiresAt > DateTimeOffset.UtcNow)
        {
            try
            {
                // This uses a throwaway client whose token callback always returns the current
                // access token. The final push can therefore never start a refresh or raise
                // SignedOut while signing out.
                Platform.Current.SyncPush(new ApiClient(Http, (_, _) => Task.FromResult(access), Api.BaseUrl) { DeviceId = Api.DeviceId }, recoverAuth: false);
            }
            catch { /* offline — local sign-out proceeds regardless */ }
        }
        else
        {
            try { Platform.Current.SyncPush(Api, recoverAuth: false); } catch { }
        }
        _tokens = null;
        SaveTokens(null);
        Store.Clear();
        // The private ScheduleReminders returns early once signed out, so the platform's pending
        // reminders must be cleared here with an empty list.
        Platform.Current.ScheduleReminders([]);
        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    // ---------- Sync ----------

    /// <summary>Collapses a burst of local edits into one upload.</summary>
    public void SyncSoon()
    {
        _debounce?.Stop();
        // A fresh timer replaces the previous one, so the upload happens 1.5 s after the last edit
        // of a burst.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // Stopping the timer inside the tick makes it fire only once.
        _debounce.Tick += async (_, _) => { _debounce?.Stop(); await SyncNowAsync(); };
        _debounce.Start();
    }

    public async Task<SyncReport?> SyncNowAsync()
    {
        // A call made while a sync is running returns null instead of queueing a second sync.
        if (!IsSignedIn || Syncing) return null;

        Syncing = true;
        SyncStateChanged?.Invoke(this, EventArgs.Empty);
        SyncReport report;
        try
        {
            report = await Store.SyncAsync(Api);
            Offline = report.Offline;
            LastError = report.Messages.Count > 0 ? string.Join("\n", report.Messages) : null;
            // Messages always land in LastError. The toast is skipped when a new login is needed,
            // which GetTokenAsync already answers with SignedOut.
            if (report.Messages.Count > 0 && !report.NeedsLogin)
                Peldevio.Ui.DialogHost.Instance?.Toast(string.Join("\n", report.Messages), 6);
            _lastSync = DateTime.Now;
            // Push registration is attempted only after the server was actually reached.
            if (!report.Offline && !report.NeedsLogin)
            {
                try { Platform.Current.SyncPush(Api, recoverAuth: IsSignedIn); } catch { }
            }
        }
        finally
        {
            Syncing = false;
            SyncStateChanged?.Invoke(this, EventArgs.Empty);
        }

        // This runs after Syncing is cleared and also when the sync was offline. It does not run
        // if Store.SyncAsync throws.
        await RefreshSubscriptionsAsync(force: false);
        return report;
    }

    private async Task TickAsync()
    {
        CheckDesktopReminders();
        // The timer ticks every 30 s, so the 2-minute interval is measured against the last sync,
        // not counted in ticks.
        var every = Store.PendingCount > 0 || Offline ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(2);
        if (DateTime.Now - _lastSync >= every) await SyncNowAsync();
    }

    /// <summary>When the app comes back to the front after a while away, catch up immediately
    /// rather than waiting for the next tick.</summary>
    public void Resumed()
    {
        if (DateTime.Now - _lastSync > TimeSpan.FromSeconds(20)) _ = SyncNowAsync();
    }

    // ---------- Online actions ----------

    /// <summary>
    /// Sharing, invitations and autocomplete need the server. They run directly and fail with an
    /// honest message rather than pretending to work offline.
    /// </summary>
    public async Task<T?> OnlineAsync<T>(Func<ApiClient, Task<T>> action) where T : class
    {
        try
        {
            var result = await action(Api);
            // Returned families and calendars are stored right away, so the UI shows them before
            // the next sync.
            if (result is Family f) Store.UpsertFamily(f);
            else if (result is Calendar c) Store.UpsertCalendar(c);
            _ = SyncNowAsync(); // pick up whatever else changed around it
            return result;
        }
        catch (ApiException ex)
        {
            await Peldevio.Ui.DialogHost.Instance.MessageAsync("Nicht möglich", ex.Message, Peldevio.Ui.DialogKind.Warning);
        }
        catch (AuthException ex)
        {
            await Peldevio.Ui.DialogHost.Instance.MessageAsync("Anmeldung", ex.Message, Peldevio.Ui.DialogKind.Warning);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            await Peldevio.Ui.DialogHost.Instance.MessageAsync("Kalender-Server nicht erreichbar",
                "calendar.example antwortet gerade nicht. Bitte die Internetverbindung prüfen oder es in ein paar Minuten erneut versuchen.",
                Peldevio.Ui.DialogKind.Warning);
        }
        return null;
    }

    public async Task<bool> OnlineAsync(Func<ApiClient, Task> action)
        => await OnlineAsync(async api => { await action(api); return new object(); }) is not null;

    // ---------- Editing (optimistic) ----------

    public void SaveEvent(CalEvent e)
    {
        Store.SaveEvent(e);
        SyncSoon();
    }

    public void Apply(SeriesChange change)
    {
        Store.Apply(change);
        SyncSoon();
    }

    public void Rsvp(CalEvent e, string status)
    {
        Store.Rsvp(e.Id, status);
        SyncSoon();
    }

    public void SaveCalendar(Calendar c)
    {
        Store.SaveCalendar(c);
        // Local calendars never reach the server, so no upload is scheduled for them.
        if (!c.IsLocal) SyncSoon();
    }

    public void DeleteCalendar(Calendar c)
    {
        Store.DeleteCalendar(c.Id);
        if (!c.IsLocal) SyncSoon();
    }

    // ---------- Display ----------

    private static AppSettings Settings => DateRailApp.Settings;

    public bool IsVisible(string calendarId) => !Settings.HiddenCalendars.Contains(calendarId);

    public void SetVisible(string calendarId, bool visible)
    {
        // Removing first means a repeated hide still leaves a single entry.
        Settings.HiddenCalendars.Remove(calendarId);
        if (!visible) Settings.HiddenCalendars.Add(calendarId);
        Settings.Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<Calendar> Calendars => Store.Calendars;

    public Calendar? CalendarOf(CalEvent e) => Store.FindCalendar(e.CalendarId);

    /// <summary>
    /// Events are coloured by their calendar, so pointing an event at a different calendar
    /// recolours it automatically. Events that carry a colour of their own keep it.
    /// </summary>
    public string ColorOf(CalEvent e)
    {
        // Seven characters is the "#rrggbb" form, for example "#ff0000". Anything else, including
        // an empty colour, falls back to the calendar.
        if (e.Color.Length == 7) return e.Color;
        var cal = CalendarOf(e);
        return cal != null ? ColorOf(cal) : (Store.DefaultCalendar?.Color ?? "#4f8cff");
    }

    /// <summary>
    /// The colour a calendar shows everywhere. The user's own calendars, local ones and family
    /// calendars keep exactly the colour they picked. A shared calendar whose colour is already taken
    /// by one of those gets a free colour instead, chosen deterministically from the calendar, so
    /// restarting the app (or a second window) does not shuffle anything.
    /// </summary>
    public string ColorOf(Calendar c)
    {
        if (c.IsOwner || c.IsLocal || c.Kind == "family") return c.Color;

        // Only the user's own calendars and family calendars count as taken. The comparison
        // ignores case.
        var taken = Store.Calendars
            .Where(x => x.IsOwner || x.Kind == "family")
            .Select(x => x.Color.ToLowerInvariant()).ToHashSet();
        if (!taken.Contains(c.Color.ToLowerInvariant())) return c.Color;

        var free = Format.Colors.Select(x => x.Hex).Where(h => !taken.Contains(h)).ToList();
        if (free.Count == 0) return c.Color; // every colour is in use — keep the clash rather than guess

        // A simple hash over the calendar's own identifiers, so every device picks the same replacement.
        int hash = 0;
        // Overflow wraps silently in the default unchecked context. The result depends only on
        // owner id and calendar id, so every device and every restart picks the same colour.
        foreach (var ch in c.OwnerId + c.Id) hash = hash * 31 + ch;
        // Clearing the sign bit keeps the index non-negative even after the hash has overflowed.
        // For example, a hash of -7 becomes 2147483641, and with 5 free colours that picks index
        // 1.
        return free[(hash & 0x7fffffff) % free.Count];
    }

    /// <summary>
    /// A calendar's name as it is shown: another person's default personal calendar is shown under
    /// that family member's name.
    /// </summary>
    public string NameOf(Calendar c)
    {
        // Only another person's default personal calendar is renamed. If the owner is in several
        // families, the first family listed decides the name.
        if (c.IsOwner || c.Kind != "personal" || !c.IsDefault) return c.Name;
        foreach (var f in Store.Families)
        {
            var m = f.Members.FirstOrDefault(m => m.UserId == c.OwnerId);
            if (m != null) return m.Display;
        }
        return c.Name;
    }

    public string? MyStatus(CalEvent e)
    {
        var me = Store.Me?.Id;
        return me is null ? null : e.Attendees.FirstOrDefault(a => a.UserId == me)?.Status;
    }

    public List<Occurrence> Occurrences(DateTime from, DateTime to)
    {
        var source = Store.Events.Where(IsShown).ToList();

        // Public holidays are generated rather than stored – per year, for the user's region.
        if (Settings.HolidayRegion.Length > 0 && IsVisible(HolidayCalendarId))
            source.AddRange(DateRail.Core.Holidays.GermanHolidays.Events(from.Year, to.Year, Settings.HolidayRegion));

        var list = Expander.Expand(source, from, to);
        // Invitations already answered "no" disappear unless the user asks for them.
        if (!Settings.ShowDeclined)
            list.RemoveAll(o => MyStatus(o.Event) == "declined");
        return list;
    }

    private bool IsShown(CalEvent e)
    {
        var calendar = Store.FindCalendar(e.CalendarId);
        if (calendar != null) return IsVisible(calendar.Id);

        // Invitations are not filed under the inviter's calendar — that belongs to someone else.
        // They are hidden or shown as one unit.
        return e.Access != "attendee" || IsVisible(InvitationsId);
    }

    public bool HasInvitations => Store.Events.Any(e => e.Access == "attendee");

    public List<CalEvent> Search(string query)
    {
        var q = query.Trim();
        // An empty or blank query returns nothing rather than every event.
        if (q.Length == 0) return [];
        return Store.Events
            .Where(e => e.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                     || e.Location.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                     || e.Description.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                     || e.Attendees.Any(a => a.Display.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();
    }

    // ---------- Public holidays ----------

    /// <summary>
    /// The calendar holding the generated holidays. Only the calendar itself is stored; its events
    /// are generated when they are shown.
    /// </summary>
    public const string HolidayCalendarId = DateRail.Core.Holidays.GermanHolidays.CalendarId;

    private void EnsureHolidayCalendar()
    {
        // The holiday calendar has a fixed id, so it is created once and found again on every
        // later start.
        if (Store.FindCalendar(HolidayCalendarId) != null) return;
        Store.SaveCalendar(new Calendar
        {
            Id = HolidayCalendarId, Kind = "holidays", Name = "Feiertage", Color = "#22c55e",
            Access = "read", FamilyShare = "none"
        });
    }

    // ---------- Calendar subscriptions ----------

    /// <summary>
    /// Subscribes to a webcal/.ics address. The subscription is read-only and not shared with the family.
    /// </summary>
    public async Task<bool> AddSubscriptionAsync(string url, string name, string color)
    {
        if (url.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url[9..];
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
        {
            await Peldevio.Ui.DialogHost.Instance.MessageAsync("Abo", "Bitte eine gültige Adresse (https://… oder webcal://…) eingeben.", Peldevio.Ui.DialogKind.Warning);
            return false;
        }

        var cal = new Calendar
        {
            Id = DateRail.Core.Ics.Ical.StableId("abo|" + url), Kind = "subscription",
            Name = name, Color = color, SourceUrl = url, Access = "read", FamilyShare = "none"
        };
        try
        {
            // The feed is fetched before anything is saved, so an address that fails leaves no
            // empty calendar behind.
            var events = await FetchIcsAsync(url, cal.Id);
            // A blank name falls back to the host of the address.
            if (name.Trim().Length == 0) cal.Name = uri.Host;
            Store.SaveCalendar(cal);
            Store.SetSubscriptionEvents(cal.Id, events);
            Peldevio.Ui.DialogHost.Instance?.Toast($"„{cal.Name}“ abonniert ({events.Count} Termine).", 3.2);
            return true;
        }
        catch (Exception ex)
        {
            await Peldevio.Ui.DialogHost.Instance.MessageAsync("Abo", "Der Kalender konnte nicht geladen werden: " + ex.Message, Peldevio.Ui.DialogKind.Warning);
            return false;
        }
    }

    /// <summary>
    /// Fetches every subscription, at most once an hour unless forced.
    /// </summary>
    public async Task RefreshSubscriptionsAsync(bool force)
    {
        // The timestamp is set before fetching, so failing feeds are retried after the hour, not
        // on every sync.
        if (!force && DateTime.Now - _lastSubscriptionRefresh < TimeSpan.FromHours(1)) return;
        _lastSubscriptionRefresh = DateTime.Now;

        foreach (var cal in Store.Calendars.Where(c => c.Kind == "subscription").ToList())
        {
            try
            {
                var events = await FetchIcsAsync(cal.SourceUrl, cal.Id);
                Store.SetSubscriptionEvents(cal.Id, events);
            }
            catch { /* one unreachable feed should not block the others */ }
        }
    }

    private static async Task<List<CalEvent>> FetchIcsAsync(string url, string calendarId)
    {
        // Reading only the headers first lets the size check run before the body is loaded.
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // This limit applies only when the server sends a Content-Length. Without one, the body is
        // read whatever its size.
        if (resp.Content.Headers.ContentLength is > 20_000_000)
            throw new InvalidDataException("Die Datei ist zu groß.");
        var text = await resp.Content.ReadAsStringAsync();
        if (!text.Contains("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Das ist kein iCalendar-Kalender.");
        return DateRail.Core.Ics.Ical.Parse(text, calendarId);
    }

    // ---------- ICS import ----------

    /// <summary>
    /// Imports an .ics file into a calendar. Ids are derived from the file's own UIDs and the target
    /// calendar, so importing the same file twice updates rather than duplicates. Returns how many
    /// events came in.
    /// </summary>
    public int Import(string icsText, Calendar target)
    {
        var events = DateRail.Core.Ics.Ical.Parse(icsText, target.Id);
        foreach (var e in events)
        {
            // Prefixing the target id keeps the same file imported into two calendars as separate
            // events.
            e.Id = DateRail.Core.Ics.Ical.StableId(target.Id + "|" + e.Id);
            // Overrides are remapped the same way, so they still point at their remapped parent.
            if (e.RecurringEventId.Length > 0) e.RecurringEventId = DateRail.Core.Ics.Ical.StableId(target.Id + "|" + e.RecurringEventId);
            e.Access = "write";
            // Re-importing an existing event must update it rather than fight its own version.
            var existing = Store.FindEvent(e.Id);
            if (existing != null) e.Version = existing.Version;
        }
        // Parents before their overrides, so nothing is ever an override of something unknown.
        foreach (var e in events.OrderBy(e => e.IsException))
            Store.SaveEvent(e);
        SyncSoon();
        return events.Count;
    }

    // ---------- Reminders ----------

    private List<ReminderInfo> UpcomingReminders(TimeSpan window)
        => ReminderPlanner.Upcoming(Store.Events, IsShown, MyStatus, DateTime.Now, window, 200);

    private void ScheduleReminders()
    {
        if (!IsSignedIn) return;
        // The platform is given 14 days of reminders, with at most 200 requested from the planner.
        try { Platform.Current.ScheduleReminders(UpcomingReminders(TimeSpan.FromDays(14))); }
        catch { /* platform without reminder support */ }
    }

    /// <summary>
    /// On desktop there is no OS scheduling in use, so reminders are checked while the app runs.
    /// </summary>
    private void CheckDesktopReminders()
    {
        // Mobile reminders come from ScheduleReminders, so they are not raised again here.
        if (Platform.Current.IsMobile) return;
        var now = DateTime.Now;
        // The first check starts from construction time, so reminders that fell due before the app
        // started are not raised. Only the one-minute overlap reaches back further.
        var from = _lastReminderCheck;
        _lastReminderCheck = now;
        foreach (var r in UpcomingReminders(TimeSpan.FromMinutes(2)))
        {
            // Only reminders due between one minute before the previous check and now are raised.
            // The one-minute overlap covers ticks that arrive late. The key set makes each
            // reminder fire once even though consecutive windows overlap.
            if (r.When > now || r.When < from.AddMinutes(-1) || !_firedReminders.Add(r.Key)) continue;
            Platform.Current.Notify("🔔 " + r.Title, r.Text);
            ReminderDue?.Invoke(this, r);
        }
    }
}
