/*
 * Holds what the calendar server sends back. An exception keeps a failed reply's status, error
 * code and raw body next to its message. The sync reply carries the user, a full flag, a sequence
 * number and the calendars, events, families and removed calendar ids.
 */
using DateRail.Core.Model;

namespace DateRail.Core.Sync;

/// <summary>A non-2xx answer of the calendar server.</summary>
public sealed class ApiException(int status, string code, string message, string body) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public string Body { get; } = body;
}

/// <summary>The body of GET /api/v1/sync.</summary>
public sealed class SyncResponse
{
    public UserInfo? Me { get; set; }
    public bool Full { get; set; }
    public long Seq { get; set; }
    public List<Calendar> Calendars { get; set; } = new();
    public List<CalEvent> Events { get; set; } = new();
    public List<Family> Families { get; set; } = new();
    public List<string> RemovedCalendarIds { get; set; } = new();
}
