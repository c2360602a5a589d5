using System.Text.Json;
using DateRail.Core.Model;
using DateRail.Core.Recurrence;

namespace DateRail.Core.Sync;

/// <summary>
/// Local cache + pending-change log. This is the single source of truth the UI reads from —
/// the UI never waits on the network. Changes are applied locally instantly and pushed to
/// the server by the caller when connectivity is available.
/// </summary>
public sealed class CalendarStore
{
    private readonly string _file;
    /// <summary>
    /// This flag lives only in memory. It is not part of StateFile, so a restart loses it.
    /// </summary>
    private bool _forceFull;
    private StateFile _state = new();
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    public CalendarStore(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        _file = Path.Combine(dataDirectory, "kalender.json");
        Load();
    }

    public event EventHandler? Changed;

    public UserInfo? Me => _state.Me;
    public long Seq => _state.Seq;
    /// <summary>
    /// 0 means the store has never synced.
    /// </summary>
    public DateTimeOffset? LastSync => _state.LastSync > 0 ? DateTimeOffset.FromUnixTimeSeconds(_state.LastSync) : null;
    public int PendingCount => _state.Outbox.Count;
    public string Account => _state.Account;
    public IReadOnlyList<Calendar> Calendars => _state.Calendars.Concat(_state.LocalCalendars).ToList();
    public IReadOnlyList<Family> Families => _state.Families;
    public IReadOnlyList<CalEvent> Events => _state.Events.Where(e => !e.Deleted).Concat(_state.SubscriptionEvents.Values.SelectMany(v => v)).ToList();
    /// <summary>The account's own stored events only (no subscription or device-shared events) — what the server holds; used to detect local device edits.</summary>
    public IReadOnlyCollection<CalEvent> ServerEvents => _state.Events;

    public Calendar? FindCalendar(string id) => _state.Calendars.FirstOrDefault(c => c.Id == id) ?? _state.LocalCalendars.FirstOrDefault(c => c.Id == id);
    public CalEvent? FindEvent(string id) => _state.Events.FirstOrDefault(e => e.Id == id && !e.Deleted)
        ?? _state.SubscriptionEvents.Values.SelectMany(v => v).FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// Preference order: an owned default calendar, then any owned calendar, then any editable one.
    /// The result is null if none match.
    /// </summary>
    public Calendar? DefaultCalendar =>
        _state.Calendars.FirstOrDefault(c => c.IsDefault && c.IsOwner)
        ?? _state.Calendars.FirstOrDefault(c => c.IsOwner)
        ?? _state.Calendars.FirstOrDefault(c => c.CanEdit);

    private void Load()
    {
        try
        {
            if (File.Exists(_file))
                _state = JsonSerializer.Deserialize<StateFile>(File.ReadAllText(_file), Json.File) ?? new();
        }
        catch { _state = new(); }
    }

    public void Save()
    {
        try
        {
            // Writing to a temp file and moving it over the old one keeps the previous file intact
            // if writing fails partway.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_state, Json.File));
            File.Move(tmp, _file, overwrite: true);
        }
        catch { /* cache is best-effort */ }
    }

    private void Notify()
    {
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Switching accounts must not show the previous account's data.</summary>
    public void ResetForAccount(string account)
    {
        if (_state.Account == account) return;
        // Only device-local calendars and subscription events survive an account switch. The old
        // account's outbox and Seq are dropped too.
        _state = new StateFile { Account = account, LocalCalendars = _state.LocalCalendars, SubscriptionEvents = _state.SubscriptionEvents };
        Notify();
    }

    /// <summary>Drops all account data but keeps device-local calendars — used on logout.</summary>
    public void Clear()
    {
        _state = new StateFile { LocalCalendars = _state.LocalCalendars, SubscriptionEvents = _state.SubscriptionEvents };
        Notify();
    }

    // ---------- local edits – applied immediately, queued for the server ----------

    public void SaveEvent(CalEvent e)
    {
        var cached = _state.Events.FirstOrDefault(x => x.Id == e.Id);
        e.Deleted = false;
        // CreatedBy is set only on first save, and falls back to "" when no user is known.
        if (string.IsNullOrEmpty(e.CreatedBy)) e.CreatedBy = _state.Me?.Id ?? "";
        e.UpdatedBy = _state.Me?.Id ?? "";
        e.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (e.CreatedAt == 0) e.CreatedAt = e.UpdatedAt;
        // A put that is already queued keeps its BaseVersion. Repeated offline edits are then
        // checked against the version the first edit started from, not a later one.
        var baseVersion = _state.Outbox.FirstOrDefault(o => o.Kind == "event_put" && o.Id == e.Id)?.BaseVersion
                          ?? cached?.Version ?? 0;
        if (cached != null) _state.Events.Remove(cached);
        _state.Events.Add(e);
        // An edit replaces a queued delete or earlier put for the same event, so at most one of
        // these is ever queued per event.
        _state.Outbox.RemoveAll(o => o.Id == e.Id && o.Kind is "event_put" or "event_delete");
        // The queued payload is a clone, so later changes to the cached instance do not alter what
        // gets sent.
        _state.Outbox.Add(new PendingOp { Kind = "event_put", Id = e.Id, Event = e.Clone(), BaseVersion = baseVersion });
        Notify();
    }

    public void DeleteEvent(string id) => DeleteEvents(new[] { id });

    private void DeleteEvents(IEnumerable<string> ids)
    {
        foreach (var id in ids.Distinct())
        {
            var cached = _state.Events.FirstOrDefault(x => x.Id == id);
            // Version 0 means the server never had the event, so only local removal is needed,
            // unless its first put is on the way (a running sync sends the head of the queue). A
            // missing event queues nothing.
            var localOnly = cached?.Version == 0 && !(_syncLock.CurrentCount == 0 && _state.Outbox.FirstOrDefault()?.Id == id);
            // Deleting a series also drops its stored occurrences.
            _state.Events.RemoveAll(x => x.Id == id || x.RecurringEventId == id);
            // A queued RSVP for a deleted event would only fail, so it goes too.
            _state.Outbox.RemoveAll(o => o.Id == id && o.Kind is "event_put" or "event_delete" or "rsvp");
            if (!localOnly && cached != null)
                _state.Outbox.Add(new PendingOp { Kind = "event_delete", Id = id });
        }
        Notify();
    }

    /// <summary>Applies the result of editing a recurring series.</summary>
    public void Apply(SeriesChange change)
    {
        // Deletes run before saves, and ids that are also saved are skipped. Otherwise the delete
        // step would remove a saved event, or an occurrence linked to a deleted id.
        if (change.Delete.Count > 0)
            DeleteEvents(change.Delete.Where(id => change.Save.All(s => s.Id != id)));
        foreach (var e in change.Save)
            SaveEvent(e);
    }

    public void Rsvp(string eventId, string status)
    {
        var e = _state.Events.FirstOrDefault(x => x.Id == eventId);
        var me = _state.Me?.Id;
        if (e == null || me == null) return;
        foreach (var a in e.Attendees.Where(a => a.UserId == me)) a.Status = status;
        _state.Outbox.RemoveAll(o => o.Kind == "rsvp" && o.Id == eventId);
        _state.Outbox.Add(new PendingOp { Kind = "rsvp", Id = eventId, Status = status });
        Notify();
    }

    public void SaveCalendar(Calendar c)
    {
        // Device-local calendars never reach the server, so nothing is queued.
        if (c.IsLocal)
        {
            _state.LocalCalendars.RemoveAll(x => x.Id == c.Id);
            _state.LocalCalendars.Add(c);
            Notify();
            return;
        }
        _state.Calendars.RemoveAll(x => x.Id == c.Id);
        _state.Calendars.Add(c);
        _state.Outbox.RemoveAll(o => o.Kind == "calendar_put" && o.Id == c.Id);
        _state.Outbox.Add(new PendingOp { Kind = "calendar_put", Id = c.Id, Calendar = c.Clone() });
        Notify();
    }

    public void DeleteCalendar(string id)
    {
        var local = _state.LocalCalendars.FirstOrDefault(x => x.Id == id);
        if (local != null)
        {
            _state.LocalCalendars.Remove(local);
            _state.SubscriptionEvents.Remove(id);
            Notify();
            return;
        }
        var cal = _state.Calendars.FirstOrDefault(x => x.Id == id);
        _state.Calendars.RemoveAll(x => x.Id == id);
        var evIds = _state.Events.Where(e => e.CalendarId == id).Select(e => e.Id).ToHashSet();
        _state.Events.RemoveAll(e => e.CalendarId == id);
        // Every queued op for the calendar or its events is dropped. A delete is queued only if
        // the server already has the calendar (Version > 0).
        _state.Outbox.RemoveAll(o => o.Id == id || evIds.Contains(o.Id));
        if (cal is { Version: > 0 })
            _state.Outbox.Add(new PendingOp { Kind = "calendar_delete", Id = id });
        Notify();
    }

    public void SetSubscriptionEvents(string calendarId, List<CalEvent> events)
    {
        // Subscription events are forced read-only and attached to the owning calendar id.
        foreach (var e in events) { e.CalendarId = calendarId; e.Access = "read"; }
        _state.SubscriptionEvents[calendarId] = events;
        Notify();
    }

    // ---------- families ----------

    public void UpsertFamily(Family f)
    {
        _state.Families.RemoveAll(x => x.Id == f.Id);
        _state.Families.Add(f);
        // Next sync must pick up the family's events, so force a full refresh.
        _forceFull = true;
        Notify();
    }

    public void RemoveFamily(string id)
    {
        // The family's calendar and events are dropped locally without queuing anything; the
        // forced full pull restores the server's view.
        var fam = _state.Families.FirstOrDefault(x => x.Id == id);
        _state.Families.RemoveAll(x => x.Id == id);
        if (fam != null)
        {
            _state.Calendars.RemoveAll(c => c.Id == fam.CalendarId);
            _state.Events.RemoveAll(e => e.CalendarId == fam.CalendarId);
        }
        _forceFull = true;
        Notify();
    }

    /// <summary>
    /// This stores a calendar as the server returned it, with no outbox entry.
    /// </summary>
    public void UpsertCalendar(Calendar c)
    {
        _state.Calendars.RemoveAll(x => x.Id == c.Id);
        _state.Calendars.Add(c);
        Notify();
    }

    // ---------- sync ----------

    /// <summary>
    /// Runs one full round trip if the server is reachable: pushes pending changes,
    /// then pulls. Safe to call as often as you like – a run that finds the server
    /// unreachable simply reports it and the next call picks the outbox up again.
    /// One caller gets through at a time: the sync reads what the outbox holds and the
    /// pull decides what to keep by looking at it, so two overlapping runs would happily
    /// undo each other.
    /// </summary>
    public async Task<SyncReport> SyncAsync(ApiClient api, CancellationToken ct = default)
    {
        var report = new SyncReport();
        // A zero timeout means a second caller returns at once with an empty report instead of
        // queueing behind the running sync.
        if (!await _syncLock.WaitAsync(0, ct))
            return report; // another sync is already running — it will pick everything up
        try
        {
            var state = _state;
            var rejected = await PushAsync(api, report, ct);
            if (report.Offline) return report;

            // A full pull replaces what the app shows, so it is only safe when no local
            // change is left that would then be discarded — i.e. after a push went through
            // completely.
            var full = rejected || _forceFull;
            var resp = await api.SyncAsync(full ? 0 : _state.Seq, ct);
            // This is cleared only after the request succeeds, so a failed request leaves the flag
            // set for the next run.
            _forceFull = false;
            // Signed out or switched accounts meanwhile: the answer belongs to the state that was dropped.
            if (state != _state) return report;
            Merge(resp);
            _state.LastSync = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Notify();
        }
        catch (Auth.AuthException ex)
        {
            report.NeedsLogin = ex.NeedsLogin;
            report.Messages.Add(ex.Message);
            report.Offline = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            report.Offline = true;
        }
        catch (ApiException ex)
        {
            // Server errors and 429 are temporary, so they count as offline. Any other status is
            // reported without that flag.
            report.Offline = ex.Status >= 500 || ex.Status == 429;
            report.Messages.Add(ex.Message);
        }
        finally
        {
            _syncLock.Release();
        }
        return report;
    }

    private async Task<bool> PushAsync(ApiClient api, SyncReport report, CancellationToken ct)
    {
        var rejected = false;
        // Ops go out strictly from the head of the queue. A temporary failure stops the loop with
        // the op still queued, so a later op never overtakes an earlier one.
        while (_state.Outbox.Count > 0)
        {
            var op = _state.Outbox[0];
            try
            {
                switch (op.Kind)
                {
                    case "event_put":
                        var saved = await api.PutEventAsync(op.Event!, op.BaseVersion, ct);
                        ReplaceEvent(saved, keepIfPending: false, done: op);
                        break;
                    case "event_delete":
                        // A 404 means the event is already gone on the server, so the delete
                        // counts as done.
                        try { await api.DeleteEventAsync(op.Id, ct); }
                        catch (ApiException ex) when (ex.Status == 404) { }
                        break;
                    case "rsvp":
                        var rsvped = await api.RsvpAsync(op.Id, op.Status!, ct);
                        ReplaceEvent(rsvped, keepIfPending: true, done: op);
                        break;
                    case "calendar_put":
                        var cal = await api.PutCalendarAsync(op.Calendar!, ct);
                        _state.Calendars.RemoveAll(x => x.Id == cal.Id);
                        _state.Calendars.Add(cal);
                        break;
                    case "calendar_delete":
                        try { await api.DeleteCalendarAsync(op.Id, ct); }
                        catch (ApiException ex) when (ex.Status == 404) { }
                        break;
                }
                _state.Outbox.Remove(op);
                report.Pushed++;
                Save();
            }
            catch (ApiException ex) when (ex.Status == 409 && op.Kind == "event_put")
            {
                // Changed here and on another device since it was last synced. Forget the local
                // edit and settle on the server's version.
                _state.Outbox.Remove(op);
                rejected = true;
                report.Messages.Add($"\u201E{op.Event?.Title}\u201C wurde inzwischen auf einem anderen Ger\u00E4t ge\u00E4ndert \u2013 der neuere Stand wurde \u00FCbernommen.");
                Save();
            }
            catch (ApiException ex) when (ex.Status is >= 400 and < 500 and not 429 and not 408)
            {
                // The server can never accept this (validation, no rights, gone away …).
                // Keeping it would have it rejected again on every sync, which is exactly how
                // an event that stops lining up with its calendar used to wedge the whole push.
                _state.Outbox.Remove(op);
                rejected = true;
                var what = op.Event?.Title is { Length: > 0 } t ? $"\u201E{t}\u201C"
                         : op.Calendar?.Name is { Length: > 0 } n ? $"\u201E{n}\u201C" : "Eine \u00C4nderung";
                report.Messages.Add($"{what} konnte nicht gespeichert werden: {ex.Message}");
                Save();
            }
            catch (ApiException)
            {
                report.Offline = true;
                return rejected;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                report.Offline = true;
                return rejected;
            }
        }
        return rejected;
    }

    private void ReplaceEvent(CalEvent saved, bool keepIfPending, PendingOp done)
    {
        // A newer local edit may already be queued; keep the version number the server gave us so it still applies.
        if (_state.Outbox.Any(o => o != done && o.Id == saved.Id && o.Kind is "event_put" or "event_delete"))
        {
            foreach (var o in _state.Outbox.Where(o => o != done && o.Id == saved.Id && o.Kind == "event_put"))
                o.BaseVersion = saved.Version;
            return;
        }
        // A copy the server marks deleted is removed here and not re-added.
        _state.Events.RemoveAll(x => x.Id == saved.Id);
        if (!saved.Deleted) _state.Events.Add(saved);
    }

    internal void Merge(SyncResponse resp)
    {
        if (resp.Me != null) _state.Me = resp.Me;

        // This holds both event and calendar ids. Anything with a queued op keeps its local copy
        // and ignores the server's.
        var pendingIds = _state.Outbox.Select(o => o.Id).ToHashSet();

        if (resp.Full)
        {
            // keep anything the user is editing offline, replace the rest
            var edits = _state.Events.Where(e => pendingIds.Contains(e.Id)).ToList();
            var calEdits = _state.Calendars.Where(c => pendingIds.Contains(c.Id)).ToList();
            _state.Calendars = resp.Calendars.Where(c => !pendingIds.Contains(c.Id)).ToList();
            _state.Calendars.AddRange(calEdits);
            _state.Events = resp.Events.Where(e => !e.Deleted && !pendingIds.Contains(e.Id)).ToList();
            _state.Events.AddRange(edits);
            // Pending deletes also hide every occurrence whose RecurringEventId points at the
            // deleted event.
            var pendingDeletes = _state.Outbox.Where(o => o.Kind == "event_delete").Select(o => o.Id).ToHashSet();
            _state.Events.RemoveAll(e => pendingDeletes.Contains(e.Id) || pendingDeletes.Contains(e.RecurringEventId));
        }
        else
        {
            foreach (var c in resp.Calendars.Where(c => !pendingIds.Contains(c.Id)))
            {
                _state.Calendars.RemoveAll(x => x.Id == c.Id);
                _state.Calendars.Add(c);
            }
            foreach (var id in resp.RemovedCalendarIds)
            {
                _state.Calendars.RemoveAll(x => x.Id == id);
                // Events of a removed calendar go with it, even ones with queued ops.
                _state.Events.RemoveAll(e => e.CalendarId == id);
            }
            foreach (var e in resp.Events.Where(e => !pendingIds.Contains(e.Id)))
            {
                _state.Events.RemoveAll(x => x.Id == e.Id);
                if (!e.Deleted) _state.Events.Add(e);
            }
        }
        // Families are replaced in full on every pull, incremental or not.
        _state.Families = resp.Families;
        _state.Seq = resp.Seq;
    }

    private sealed class StateFile
    {
        public int Format { get; set; } = 1;
        public string Account { get; set; } = "";
        public long Seq { get; set; }
        public UserInfo? Me { get; set; }
        public List<Calendar> Calendars { get; set; } = new();
        public List<CalEvent> Events { get; set; } = new();
        public List<Family> Families { get; set; } = new();
        public List<PendingOp> Outbox { get; set; } = new();
        public long LastSync { get; set; }
        public List<Calendar> LocalCalendars { get; set; } = new();
        public Dictionary<string, List<CalEvent>> SubscriptionEvents { get; set; } = new();
    }
}
