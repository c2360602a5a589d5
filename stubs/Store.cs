// Stand-in: the in-memory state of the local stand-in for the DateRail calendar server and the
// GalvoVel sign-in (users, tokens, calendars, events, families). Not the real service.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DateRail.Core.Model;

namespace DateRail.Stubs;

public sealed class User
{
    public string Id = "", Username = "", Name = "", Email = "";
    public bool Started;
    /// <summary>Per view key ("c:id" / "e:id"), the sequence number of its last change for this user.</summary>
    public readonly Dictionary<string, long> Changed = new();
    public UserInfo Info => new() { Id = Id, Username = Username, Display = Name };
}

/// <summary>An API error answered as {"error": code, "message": text}.</summary>
public sealed class ApiError(int status, string code, string message = "") : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed class Store
{
    private readonly object _lock = new();
    public long Seq;
    public readonly Dictionary<string, User> Users = new();
    public readonly Dictionary<string, Calendar> Calendars = new();
    public readonly Dictionary<string, CalEvent> Events = new();
    public readonly Dictionary<string, Family> Families = new();
    public readonly Dictionary<string, (User User, DateTimeOffset Until)> AccessTokens = new();
    public readonly Dictionary<string, User> RefreshTokens = new();
    public readonly Dictionary<string, (User User, string Challenge, string Redirect)> Codes = new();

    /// <summary>Runs under the lock without raising the sequence: reads, and the sign-in's token bookkeeping.</summary>
    public T Locked<T>(Func<T> f) { lock (_lock) return f(); }

    /// <summary>Runs a change under the lock, raises the sequence and records, per user, what their view gained, changed or lost.</summary>
    public T Change<T>(Func<T> f)
    {
        lock (_lock)
        {
            var before = Users.Values.ToDictionary(u => u.Id, View);
            var result = f();
            Seq++;
            foreach (var u in Users.Values)
            {
                var old = before.GetValueOrDefault(u.Id) ?? new();
                var now = View(u);
                foreach (var k in now.Keys.Union(old.Keys))
                    if (now.GetValueOrDefault(k) != old.GetValueOrDefault(k)) u.Changed[k] = Seq;
            }
            return result;
        }
    }

    public User EnsureUser(string username)
    {
        username = username.Trim().ToLowerInvariant();
        lock (_lock)
        {
            var u = Users.Values.FirstOrDefault(x => x.Username == username);
            if (u != null) return u;
            // Derived from the name, so a restarted stand-in gives the same person the same id.
            u = new User
            {
                Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(username))).ToString(), Username = username,
                Name = username.Length > 0 ? char.ToUpperInvariant(username[0]) + username[1..] : username, Email = username + "@example.org",
            };
            Users[u.Id] = u;
            return u;
        }
    }

    public User? FindUser(string q) => Users.Values.FirstOrDefault(u =>
        string.Equals(u.Username, q.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(u.Email, q.Trim(), StringComparison.OrdinalIgnoreCase));

    public bool IsMember(Family f, string userId) => f.Members.Any(m => m.UserId == userId);

    private static int Rank(string? a) => a switch { "owner" => 4, "write" => 3, "read" => 2, "busy" => 1, _ => 0 };

    /// <summary>The calendar's access seen from this user, or null when they don't see it.</summary>
    public string? AccessOf(User u, Calendar c)
    {
        if (c.OwnerId == u.Id) return "owner";
        if (c.Kind == "family")
            return Families.TryGetValue(c.FamilyId, out var fam) && IsMember(fam, u.Id) ? "write" : null;
        var best = c.Shares.FirstOrDefault(s => s.UserId == u.Id)?.Role;
        var viaFamily = c.FamilyShare switch { "full" => "read", "busy" => "busy", _ => null };
        if (viaFamily != null && Rank(viaFamily) > Rank(best) && Families.Values.Any(f => IsMember(f, u.Id) && IsMember(f, c.OwnerId)))
            best = viaFamily;
        return best;
    }

    public Calendar? ProjectCalendar(User u, Calendar c)
    {
        if (AccessOf(u, c) is not { } access) return null;
        var p = c.Clone();
        p.Access = access;
        if (access != "owner") p.IcsToken = "";
        return p;
    }

    /// <summary>The event as this user may see it: in full, reduced to busy times, as an invitation, or not at all.</summary>
    public CalEvent? ProjectEvent(User u, CalEvent e)
    {
        if (e.Deleted) return null;
        var access = Calendars.TryGetValue(e.CalendarId, out var c) ? AccessOf(u, c) : null;
        var reduce = access == "busy" || (e.IsPrivate && access != "owner" && e.CreatedBy != u.Id);
        if (access == null || reduce)
        {
            if (e.Attendees.Any(a => a.UserId == u.Id)) access = "attendee";
            else if (access == null) return null;
            else return new CalEvent
            {
                Id = e.Id, CalendarId = e.CalendarId, Title = "Belegt", Timezone = e.Timezone, Rrule = e.Rrule,
                RecurringEventId = e.RecurringEventId, OriginalStart = e.OriginalStart, StartDate = e.StartDate, EndDate = e.EndDate,
                Start = e.Start, End = e.End, AllDay = e.AllDay, Busy = e.Busy, Exdates = new(e.Exdates), Version = e.Version, Access = "busy",
            };
        }
        var p = e.Clone();
        p.Access = access;
        return p;
    }

    public (List<Calendar> Calendars, List<CalEvent> Events) Visible(User u) =>
        (Calendars.Values.Select(c => ProjectCalendar(u, c)).OfType<Calendar>().ToList(),
         Events.Values.Select(e => ProjectEvent(u, e)).OfType<CalEvent>().ToList());

    private Dictionary<string, string> View(User u)
    {
        var (cals, evs) = Visible(u);
        return cals.Select(c => ("c:" + c.Id, JsonSerializer.Serialize(c, Json.Api)))
            .Concat(evs.Select(e => ("e:" + e.Id, JsonSerializer.Serialize(e, Json.Api))))
            .ToDictionary(x => x.Item1, x => x.Item2);
    }

    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public string NewInviteCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string code;
        do
        {
            var s = new string(Enumerable.Range(0, 8).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
            code = s[..4] + "-" + s[4..];
        } while (Families.Values.Any(f => f.InviteCode == code));
        return code;
    }
}
