// Stand-in: the REST routes of the local stand-in for the DateRail calendar server (/api/v1 and
// /ics/{token}.ics), answering what DateRail.Core's ApiClient and CalendarStore read. Not the real service.
using System.Text.Json;
using System.Text.Json.Nodes;
using DateRail.Core.Ics;
using DateRail.Core.Model;
using DateRail.Core.Sync;

namespace DateRail.Stubs;

/// <summary>Every request body the API takes, in one shape.</summary>
public sealed record Body(string? Id, string? Name, string? Color, string? Description, string? Timezone, string? FamilyShare,
    string? Status, string? User, string? Role, bool Enabled, string? Code);

public static class CalendarApi
{
    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/ics/{token}.ics", (string token) => s.Locked(() =>
        {
            var cal = s.Calendars.Values.FirstOrDefault(c => c.IcsToken.Length > 0 && c.IcsToken == token)
                ?? throw new ApiError(404, "not_found", "Nicht (mehr) vorhanden.");
            return Results.Text(Ical.Write(cal.Name, s.Events.Values.Where(e => e.CalendarId == cal.Id && !e.Deleted)), "text/calendar; charset=utf-8");
        }));

        var api = app.MapGroup("/api/v1");
        // The bearer token gives the user; unknown or expired → 401.
        api.AddEndpointFilter(async (c, next) =>
        {
            var header = c.HttpContext.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header[7..] : "";
            var user = s.Locked(() => s.AccessTokens.TryGetValue(token, out var t) && t.Until > DateTimeOffset.UtcNow ? t.User : null);
            if (user == null) return Results.Json(new { error = "unauthorized", message = "Nicht angemeldet." }, statusCode: 401);
            c.HttpContext.Items["user"] = user;
            return await next(c);
        });
        static User Me(HttpContext c) => (User)c.Items["user"]!;
        static IResult Ok(object? o) => Results.Json(o, Json.Api);
        static ApiError Forbidden() => new(403, "forbidden", "Dafür fehlt dir die Berechtigung.");
        static ApiError NotFound() => new(404, "not_found", "Nicht (mehr) vorhanden.");

        api.MapGet("/sync", (HttpContext c, long since) =>
        {
            var u = Me(c);
            // A user's first sync finds their default personal calendar.
            if (!s.Locked(() => u.Started))
                s.Change(() =>
                {
                    u.Started = true;
                    var id = CalEvent.NewId();
                    return s.Calendars[id] = new Calendar { Id = id, Name = "Mein Kalender", Color = "#4f8cff", OwnerId = u.Id, IsDefault = true, Version = 1 };
                });
            return s.Locked(() =>
            {
                // A sequence number from before a restart of this stand-in also gets everything.
                var full = since <= 0 || since > s.Seq;
                var (cals, evs) = s.Visible(u);
                var changed = u.Changed.Where(kv => full || kv.Value > since).Select(kv => kv.Key).ToHashSet();
                return Ok(new SyncResponse
                {
                    Me = u.Info, Full = full, Seq = s.Seq,
                    Calendars = full ? cals : cals.Where(x => changed.Contains("c:" + x.Id)).ToList(),
                    Events = full ? evs : evs.Where(x => changed.Contains("e:" + x.Id)).Concat(changed
                        .Where(k => k.StartsWith("e:") && evs.All(x => "e:" + x.Id != k))
                        .Select(k => new CalEvent { Id = k[2..], Deleted = true })).ToList(),
                    Families = s.Families.Values.Where(f => s.IsMember(f, u.Id)).ToList(),
                    RemovedCalendarIds = full ? [] : changed.Where(k => k.StartsWith("c:") && cals.All(x => "c:" + x.Id != k)).Select(k => k[2..]).ToList(),
                });
            });
        });

        // ---------- events ----------

        bool CanWrite(User u, string calendarId) =>
            s.Calendars.TryGetValue(calendarId, out var cal) && Access.CanEdit(s.AccessOf(u, cal) ?? "");

        api.MapPut("/events/{id}", (HttpContext c, string id, JsonObject body) => s.Change(() =>
        {
            var u = Me(c);
            var e = body.Deserialize<CalEvent>(Json.Api)!;
            var baseVersion = body["base_version"]?.GetValue<long>() ?? 0;
            e.Id = id;
            s.Events.TryGetValue(id, out var old);
            if (!s.Calendars.ContainsKey(e.CalendarId)) throw NotFound();
            if (!CanWrite(u, e.CalendarId) || (old != null && !CanWrite(u, old.CalendarId))) throw Forbidden();
            if (baseVersion != (old?.Version ?? 0)) throw new ApiError(409, "conflict", "Der Termin wurde inzwischen geändert.");
            e.Version = (old?.Version ?? 0) + 1;
            e.Deleted = false;
            e.Access = "";
            e.CreatedBy = old?.CreatedBy ?? u.Id;
            e.UpdatedBy = u.Id;
            e.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (e.CreatedAt == 0) e.CreatedAt = old?.CreatedAt ?? e.UpdatedAt;
            foreach (var a in e.Attendees)
                if (s.Users.TryGetValue(a.UserId, out var au)) { a.Username = au.Username; a.Display = au.Name; }
            s.Events[id] = e;
            return Ok(s.ProjectEvent(u, e));
        }));

        api.MapDelete("/events/{id}", (HttpContext c, string id) => s.Change(() =>
        {
            if (!s.Events.TryGetValue(id, out var e) || e.Deleted) throw NotFound();
            if (!CanWrite(Me(c), e.CalendarId)) throw Forbidden();
            // The overrides of a series go with it.
            foreach (var x in s.Events.Values.Where(x => x.Id == id || x.RecurringEventId == id))
            {
                x.Deleted = true;
                x.Version++;
            }
            return Results.NoContent();
        }));

        api.MapPost("/events/{id}/rsvp", (HttpContext c, string id, Body b) => s.Change(() =>
        {
            var u = Me(c);
            if (!s.Events.TryGetValue(id, out var e) || e.Deleted) throw NotFound();
            var me = e.Attendees.FirstOrDefault(a => a.UserId == u.Id) ?? throw Forbidden();
            me.Status = b.Status ?? "needsAction";
            return Ok(s.ProjectEvent(u, e));
        }));

        // ---------- calendars ----------

        Calendar Owned(User u, string id) =>
            !s.Calendars.TryGetValue(id, out var cal) ? throw NotFound() : cal.OwnerId != u.Id ? throw Forbidden() : cal;

        api.MapPut("/calendars/{id}", (HttpContext c, string id, Body b) => s.Change(() =>
        {
            var u = Me(c);
            var cal = s.Calendars.ContainsKey(id) ? Owned(u, id) : s.Calendars[id] = new Calendar { Id = id, OwnerId = u.Id };
            cal.Name = b.Name ?? cal.Name;
            cal.Color = b.Color ?? cal.Color;
            cal.Description = b.Description ?? cal.Description;
            cal.Timezone = b.Timezone ?? cal.Timezone;
            cal.FamilyShare = b.FamilyShare ?? cal.FamilyShare;
            cal.Version++;
            return Ok(s.ProjectCalendar(u, cal));
        }));

        api.MapDelete("/calendars/{id}", (HttpContext c, string id) => s.Change(() =>
        {
            Owned(Me(c), id);
            s.Calendars.Remove(id);
            foreach (var e in s.Events.Values.Where(e => e.CalendarId == id).ToList()) s.Events.Remove(e.Id);
            return Results.NoContent();
        }));

        api.MapPut("/calendars/{id}/shares", (HttpContext c, string id, Body b) => s.Change(() =>
        {
            var u = Me(c);
            var cal = Owned(u, id);
            var who = s.FindUser(b.User ?? "") ?? throw new ApiError(404, "user_not_found", "");
            cal.Shares.RemoveAll(x => x.UserId == who.Id);
            if (b.Role is { Length: > 0 } role) cal.Shares.Add(new CalendarShare { UserId = who.Id, Username = who.Username, Name = who.Name, Role = role });
            cal.Version++;
            return Ok(s.ProjectCalendar(u, cal));
        }));

        api.MapDelete("/calendars/{id}/shares/{userId}", (HttpContext c, string id, string userId) => s.Change(() =>
        {
            var u = Me(c);
            if (!s.Calendars.TryGetValue(id, out var cal)) throw NotFound();
            if (userId != u.Id) Owned(u, id);
            cal.Shares.RemoveAll(x => x.UserId == userId);
            cal.Version++;
            return Ok(s.ProjectCalendar(u, cal) ?? cal);
        }));

        api.MapPost("/calendars/{id}/ics-token", (HttpContext c, string id, Body b) => s.Change(() =>
        {
            var u = Me(c);
            var cal = Owned(u, id);
            cal.IcsToken = b.Enabled ? Store.Token() : "";
            cal.Version++;
            return Ok(s.ProjectCalendar(u, cal));
        }));

        // ---------- families ----------

        Family Fam(User u, string id, bool admin) =>
            !s.Families.TryGetValue(id, out var f) || !s.IsMember(f, u.Id) ? throw NotFound()
            : admin && !f.Members.Any(m => m.UserId == u.Id && m.IsAdmin) ? throw Forbidden() : f;

        api.MapPost("/families", (HttpContext c, Body b) => s.Change(() =>
        {
            var u = Me(c);
            var f = new Family
            {
                Id = b.Id is { Length: > 0 } id ? id : CalEvent.NewId(), Name = b.Name ?? "", OwnerId = u.Id,
                InviteCode = s.NewInviteCode(), CalendarId = CalEvent.NewId(),
                Members = [new FamilyMember { UserId = u.Id, Username = u.Username, Display = u.Name, IsAdmin = true }],
            };
            if (s.Families.ContainsKey(f.Id)) throw new ApiError(409, "conflict", "Diese Familie gibt es schon.");
            s.Families[f.Id] = f;
            s.Calendars[f.CalendarId] = new Calendar { Id = f.CalendarId, Kind = "family", Name = f.Name, Color = "#f59e0b", OwnerId = u.Id, FamilyId = f.Id, Version = 1 };
            return Ok(f);
        }));

        api.MapPost("/families/join", (HttpContext c, Body b) => s.Change(() =>
        {
            var u = Me(c);
            var code = new string((b.Code ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            var f = s.Families.Values.FirstOrDefault(x => x.InviteCode.Replace("-", "") == code)
                ?? throw new ApiError(404, "invalid_code", "Der Einladungscode ist ungültig.");
            if (!s.IsMember(f, u.Id)) f.Members.Add(new FamilyMember { UserId = u.Id, Username = u.Username, Display = u.Name });
            return Ok(f);
        }));

        api.MapPatch("/families/{id}", (HttpContext c, string id, Body b) => s.Change(() =>
        {
            var f = Fam(Me(c), id, admin: true);
            f.Name = b.Name ?? f.Name;
            // The family calendar carries the family's name, as it got it at creation.
            if (b.Name != null && s.Calendars.TryGetValue(f.CalendarId, out var cal)) { cal.Name = b.Name; cal.Version++; }
            return Ok(f);
        }));

        api.MapPost("/families/{id}/code", (HttpContext c, string id) => s.Change(() =>
        {
            var f = Fam(Me(c), id, admin: true);
            f.InviteCode = s.NewInviteCode();
            return Ok(f);
        }));

        api.MapPost("/families/{id}/members/{userId}/role", (HttpContext c, string id, string userId, Body b) => s.Change(() =>
        {
            var f = Fam(Me(c), id, admin: true);
            var m = f.Members.FirstOrDefault(x => x.UserId == userId) ?? throw NotFound();
            if (userId == f.OwnerId) throw Forbidden();
            m.IsAdmin = b.Role == "admin";
            return Ok(f);
        }));

        api.MapDelete("/families/{id}/members/{userId}", (HttpContext c, string id, string userId) => s.Change(() =>
        {
            var f = Fam(Me(c), id, admin: userId != Me(c).Id);
            var m = f.Members.FirstOrDefault(x => x.UserId == userId) ?? throw NotFound();
            if (m.IsAdmin && f.Members.Count(x => x.IsAdmin) == 1)
                throw new ApiError(409, "last_admin", "Du bist der letzte Verwalter. Ernenne erst jemand anderen zum Verwalter.");
            f.Members.Remove(m);
            return Results.NoContent();
        }));

        api.MapDelete("/families/{id}", (HttpContext c, string id) => s.Change(() =>
        {
            var u = Me(c);
            var f = Fam(u, id, admin: false);
            if (f.OwnerId != u.Id) throw Forbidden();
            s.Families.Remove(id);
            s.Calendars.Remove(f.CalendarId);
            foreach (var e in s.Events.Values.Where(e => e.CalendarId == f.CalendarId).ToList()) s.Events.Remove(e.Id);
            return Results.NoContent();
        }));

        // ---------- users ----------

        api.MapGet("/users/lookup", (string q) =>
            s.Locked(() => s.FindUser(q) is { } u ? Ok(u.Info) : throw new ApiError(404, "user_not_found", "")));
    }
}
