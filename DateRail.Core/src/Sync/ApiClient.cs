/*
 * Wraps the calendar server's JSON REST API under /api/v1. Every public call builds a path and
 * goes through one private SendAsync, which attaches a bearer token from a caller-supplied
 * delegate, an optional device header and a JSON body. It returns the raw response text, or that
 * text deserialized with Json.Api. A 401 on the first attempt loops once with a fresh token. A
 * second 401 becomes an AuthException, and any other non-2xx response becomes an ApiException
 * whose German message comes from the body or from Describe. PendingOp and SyncReport are plain
 * data holders.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DateRail.Core.Auth;
using DateRail.Core.Model;

namespace DateRail.Core.Sync;

/// <summary>
/// REST client for the calendar server (/api/v1). All methods ask the token provider for a bearer token;
/// on 401 the token is re-fetched once (after forcing a refresh) and the request retried. Throws
/// ApiException for non-2xx, AuthException when the sign-in has expired.
/// </summary>
public sealed class ApiClient
{
    public const string DefaultBase = "https://calendar.daterail.example";

    private readonly HttpClient _http;
    /// <summary>
    /// The bool argument is false on the first attempt and true on the retry after a 401, and the
    /// returned string is used as the bearer token as is.
    /// </summary>
    private readonly Func<bool, CancellationToken, Task<string>> _getToken;
    /// <summary>Per-device push-token id (X-Push-Device) for the targeted sync wake. Empty = omit.</summary>
    public string DeviceId { get; set; } = "";
    public ApiClient(HttpClient http, Func<bool, CancellationToken, Task<string>> getToken,
        string baseUrl = DefaultBase)
    {
        _http = http; _getToken = getToken; BaseUrl = baseUrl.TrimEnd('/');
    }
    public string BaseUrl { get; }

    private async Task<string> SendAsync(HttpMethod method, string path, object? body,
        CancellationToken ct)
    {
        // The loop has no bound in its header. It still sends at most two requests, because only
        // attempt 0 can continue (on 401), and attempt 1 always returns or throws.
        for (var attempt = 0; ; attempt++)
        {
            var token = await _getToken(attempt > 0, ct);
            // A fresh HttpRequestMessage is built per attempt, because HttpClient refuses to send
            // the same message instance twice.
            using var req = new HttpRequestMessage(method, BaseUrl + "/api/v1" + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The header is added only when DeviceId is non-empty.
            if (DeviceId.Length > 0) req.Headers.TryAddWithoutValidation("X-Push-Device", DeviceId);
            if (body != null)
            {
                // A JsonNode, as PutEventAsync passes, is written directly. Any other object,
                // including the anonymous ones used below, is serialized by its runtime type with
                // the Json.Api options.
                var json = body is JsonNode jn ? jn.ToJsonString()
                    : JsonSerializer.Serialize(body, body.GetType(), Json.Api);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            using var resp = await _http.SendAsync(req, ct);
            // The body is read before the status checks so it can be parsed for error details and
            // kept in the ApiException.
            var text = await resp.Content.ReadAsStringAsync(ct);
            // A first 401 restarts the loop, so the next _getToken call gets true.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0) continue;
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                throw new AuthException("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.", true);
            if (!resp.IsSuccessStatusCode)
            {
                // Both fields fall back to empty strings when the body lacks the "error" or
                // "message" key, holds null there, or is not JSON at all. A non-string value makes
                // GetString throw, which the catch below absorbs.
                string code = "", message = "";
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    code = doc.RootElement.TryGetProperty("error", out var e) ? (e.GetString() ?? "") : "";
                    message = doc.RootElement.TryGetProperty("message", out var m) ? (m.GetString() ?? "") : "";
                }
                catch { /* non-JSON body */ }
                // A server-supplied message wins; otherwise Describe builds one. For example, 404
                // with code "not_found" and no message gives "Nicht (mehr) vorhanden.", and 503
                // with no code gives the server-problem text with "HTTP 503".
                throw new ApiException((int)resp.StatusCode, code,
                    message.Length > 0 ? message : Describe((int)resp.StatusCode, code), text);
            }
            return text;
        }
    }

    /// <summary>Plain-German summary of an API error: known error codes map to their own text,
    /// otherwise the status maps the common statuses.</summary>
    internal static string Describe(int status, string code)
    {
        // A known error code takes precedence over the status, whatever the status is.
        switch (code)
        {
            case "user_not_found":
                return "Diese Person benutzt DateRail noch nicht (Benutzername oder E-Mail prüfen).";
            case "invalid_code":
                return "Der Einladungscode ist ungültig.";
            case "last_admin":
                return "Du bist der letzte Verwalter. Ernenne erst jemand anderen zum Verwalter.";
            case "forbidden":
                return "Dafür fehlt dir die Berechtigung.";
            case "not_found":
                return "Nicht (mehr) vorhanden.";
            case "rate_limited":
                return "Zu viele Versuche. Bitte später erneut versuchen.";
            case "auth_unavailable":
                return "Der Anmeldedienst ist gerade nicht erreichbar.";
        }
        // Arms are checked in order. Status 400 with code "x" gives "Anfrage abgelehnt (HTTP 400,
        // x).", and with an empty code just "(HTTP 400)".
        return status switch
        {
            >= 500 => $"Der Kalender-Server hat ein Problem (HTTP {status}).",
            429 => "Zu viele Anfragen. Bitte kurz warten.",
            _ => $"Anfrage abgelehnt (HTTP {status}{(code.Length > 0 ? ", " + code : "")}).",
        };
    }
    /// <summary>
    /// The null-forgiving operator means a literal JSON null response comes back as null despite
    /// the non-nullable T.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
        => JsonSerializer.Deserialize<T>(await SendAsync(method, path, body, ct), Json.Api)!;
    /// <summary>
    /// Every id in a path goes through this, so a slash or question mark inside an id cannot change
    /// the route; "a/b" becomes "a%2Fb".
    /// </summary>
    private static string Escape(string s) => Uri.EscapeDataString(s);

    /// <summary>
    /// since is a number, so it is appended to the query without escaping.
    /// </summary>
    public Task<SyncResponse> SyncAsync(long since, CancellationToken ct)
        => SendAsync<SyncResponse>(HttpMethod.Get, "/sync?since=" + since, null, ct);
    public Task<CalEvent> PutEventAsync(CalEvent e, long? baseVersion, CancellationToken ct)
    {
        // The event is turned into a mutable JSON object so that base_version can be added beside
        // its own fields.
        var obj = JsonSerializer.SerializeToNode(e, Json.Api)!.AsObject();
        // base_version is sent only when the value is positive; null, zero or a negative value
        // leaves it out.
        if (baseVersion is > 0) obj["base_version"] = baseVersion.Value;
        return SendAsync<CalEvent>(HttpMethod.Put, "/events/" + Escape(e.Id), obj, ct);
    }
    public Task PutPushAsync(string endpoint, CancellationToken ct)
        => SendAsync(HttpMethod.Put, "/push", new { endpoint }, ct);
    public Task DeletePushAsync(string endpoint, CancellationToken ct)
        => SendAsync(HttpMethod.Delete, "/push", new { endpoint }, ct);
    public Task DeleteEventAsync(string id, CancellationToken ct)
        => SendAsync(HttpMethod.Delete, "/events/" + Escape(id), null, ct);
    /// <summary>Set your PARTSTAT on an invited event; null = clear (back to "needs-action").</summary>
    public Task<CalEvent> RsvpAsync(string id, string? status, CancellationToken ct)
        => SendAsync<CalEvent>(HttpMethod.Post, "/events/" + Escape(id) + "/rsvp", new { status }, ct);
    /// <summary>
    /// The body is built field by field rather than by serializing the Calendar, so only these six
    /// properties are sent.
    /// </summary>
    public Task<Calendar> PutCalendarAsync(Calendar c, CancellationToken ct = default)
        => SendAsync<Calendar>(HttpMethod.Put, "/calendars/" + Escape(c.Id),
            new { id = c.Id, name = c.Name, color = c.Color, description = c.Description, timezone = c.Timezone, family_share = c.FamilyShare }, ct);
    public Task DeleteCalendarAsync(string id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, "/calendars/" + Escape(id), null, ct);
    /// <summary>Set or remove (role null / empty) one person's access; returns the refreshed calendar.</summary>
    public Task<Calendar> ShareCalendarAsync(string id, string user, string? role, CancellationToken ct = default)
        => SendAsync<Calendar>(HttpMethod.Put, "/calendars/" + Escape(id) + "/shares", new { user, role }, ct);
    /// <summary>Remove one person's access (self-remove by anyone; admins may remove anyone).</summary>
    public Task<Calendar> UnshareCalendarAsync(string id, string userId, CancellationToken ct = default)
        => SendAsync<Calendar>(HttpMethod.Delete, "/calendars/" + Escape(id) + "/shares/" + Escape(userId), null, ct);
    /// <summary>Turn the calendar's ICS import URL on or off (owner/admin). Returns the updated calendar.</summary>
    public Task<Calendar> SetIcsTokenAsync(string id, bool enabled, CancellationToken ct = default)
        => SendAsync<Calendar>(HttpMethod.Post, "/calendars/" + Escape(id) + "/ics-token", new { enabled }, ct);
    public Task<Family> CreateFamilyAsync(string id, string name, CancellationToken ct = default)
        => SendAsync<Family>(HttpMethod.Post, "/families", new { id, name }, ct);
    public Task<Family> JoinFamilyAsync(string code, CancellationToken ct = default)
        => SendAsync<Family>(HttpMethod.Post, "/families/join", new { code }, ct);
    public Task<Family> RenameFamilyAsync(string id, string name, CancellationToken ct = default)
        => SendAsync<Family>(HttpMethod.Patch, "/families/" + Escape(id), new { name }, ct);
    /// <summary>
    /// An empty anonymous object makes the request carry a "{}" JSON body instead of none.
    /// </summary>
    public Task<Family> NewFamilyCodeAsync(string id, CancellationToken ct = default)
        => SendAsync<Family>(HttpMethod.Post, "/families/" + Escape(id) + "/code", new { }, ct);
    /// <summary>Set a family member's role ("admin"/"member"). Owner/admin only.</summary>
    public Task<Family> SetMemberRoleAsync(string id, string userId, string role, CancellationToken ct = default)
        => SendAsync<Family>(HttpMethod.Post, "/families/" + Escape(id) + "/members/" + Escape(userId) + "/role", new { role }, ct);
    /// <summary>Remove a member from a family (self-remove, or admin/owner removing anyone).</summary>
    public Task RemoveMemberAsync(string id, string userId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, "/families/" + Escape(id) + "/members/" + Escape(userId), null, ct);
    public Task DeleteFamilyAsync(string id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, "/families/" + Escape(id), null, ct);

    /// <summary>
    /// Only a 404 is turned into null for "no such user"; every other ApiException or AuthException
    /// propagates to the caller.
    /// </summary>
    public async Task<UserInfo?> LookupUserAsync(string q, CancellationToken ct)
    {
        try
        {
            return await SendAsync<UserInfo>(HttpMethod.Get, "/users/lookup?q=" + Escape(q), null, ct);
        }
        catch (ApiException ex) when (ex.Status == 404)
        {
            return null;
        }
    }

    /// <summary>
    /// This URL sits directly under BaseUrl, outside the /api/v1 prefix that SendAsync adds.
    /// </summary>
    public string IcsUrl(string token) => BaseUrl + "/ics/" + token + ".ics";
}

/// <summary>One not-yet-delivered change.</summary>
public sealed class PendingOp
{
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";
    public CalEvent? Event { get; set; }
    public Calendar? Calendar { get; set; }
    /// <summary>Base for the PUT's lost-update guard — the version the client last knew.</summary>
    public long BaseVersion { get; set; }
}

public sealed class SyncReport
{
    public bool Offline { get; set; }
    public bool NeedsLogin { get; set; }
    /// <summary>
    /// The list is get-only and starts empty, so callers append messages rather than replace the
    /// list.
    /// </summary>
    public List<string> Messages { get; } = new();
    public int Pushed { get; set; }
}
