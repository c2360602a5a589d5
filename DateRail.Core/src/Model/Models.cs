namespace DateRail.Core.Model;

/// <summary>One calendar entry. All-day events use StartDate/EndDate ("yyyy-MM-dd", end exclusive),
/// timed events the instants Start/End; Timezone is the IANA zone whose wall clock a series keeps.</summary>
public sealed class CalEvent
{
    public string Id { get; set; } = "";
    public string CalendarId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Location { get; set; } = "";
    public string Description { get; set; } = "";
    public string Color { get; set; } = "";
    public string Timezone { get; set; } = "";
    public string Rrule { get; set; } = "";
    public string RecurringEventId { get; set; } = "";
    /// <summary>
    /// Uses the same text form as Exdates: "yyyy-MM-dd" for all-day events, a UTC instant for timed
    /// ones.
    /// </summary>
    public string OriginalStart { get; set; } = "";
    public string StartDate { get; set; } = "";
    public string EndDate { get; set; } = "";
    public DateTimeOffset Start { get; set; }
    public DateTimeOffset End { get; set; }
    public string Access { get; set; } = "";
    public string Visibility { get; set; } = "default";
    public string CreatedBy { get; set; } = "";
    public string UpdatedBy { get; set; } = "";
    public bool AllDay { get; set; }
    /// <summary>
    /// New events count as busy unless they are set otherwise.
    /// </summary>
    public bool Busy { get; set; } = true;
    public bool Deleted { get; set; }
    public long Version { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    /// <summary>Minutes before the start.</summary>
    public List<int> Reminders { get; set; } = new();
    public List<Attendee> Attendees { get; set; } = new();
    /// <summary>
    /// Each entry is in the form of Ical.Format: a date for all-day events, a UTC instant for timed
    /// ones.
    /// </summary>
    public List<string> Exdates { get; set; } = new();

    public bool IsPrivate => Visibility == "private";
    /// <summary>
    /// Any event with a RecurringEventId is an override of that series; Ical.Write puts that id in
    /// UID.
    /// </summary>
    public bool IsException => RecurringEventId.Length > 0;

    /// <summary>
    /// A random id, unlike Ical.StableId, which gives the same id for the same seed.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString();

    public CalEvent Clone()
    {
        // MemberwiseClone shares the lists, so each one is replaced below; strings need no copy.
        var c = (CalEvent)MemberwiseClone();
        c.Reminders = new(Reminders);
        c.Exdates = new(Exdates);
        // Attendees are copied one by one because their Status is changed in place.
        c.Attendees = Attendees.Select(a => a.Clone()).ToList();
        return c;
    }
}

public sealed class Attendee
{
    public string UserId { get; set; } = "";
    public string Username { get; set; } = "";
    public string Display { get; set; } = "";
    /// <summary>"needsAction", "accepted", "tentative" or "declined".</summary>
    public string Status { get; set; } = "needsAction";

    /// <summary>
    /// Holds only strings, so a member-wise copy is complete.
    /// </summary>
    public Attendee Clone() => (Attendee)MemberwiseClone();
}

public sealed class Calendar
{
    public string Id { get; set; } = "";
    /// <summary>"personal", "family", "holidays" or "subscription".</summary>
    public string Kind { get; set; } = "personal";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public string Description { get; set; } = "";
    public string Timezone { get; set; } = "";
    /// <summary>"none", "busy" or "full".</summary>
    public string FamilyShare { get; set; } = "none";
    public string OwnerId { get; set; } = "";
    /// <summary>"owner", "write", "read" or "busy", seen from this user.</summary>
    public string Access { get; set; } = "owner";
    public string SourceUrl { get; set; } = "";
    public string FamilyId { get; set; } = "";
    public string IcsToken { get; set; } = "";
    public long Version { get; set; }
    public bool IsDefault { get; set; }
    public List<CalendarShare> Shares { get; set; } = new();

    public bool IsOwner => Access == "owner";
    /// <summary>
    /// Written as Model.Access because the Access property hides the static class here.
    /// </summary>
    public bool CanEdit => Model.Access.CanEdit(Access);
    /// <summary>Holidays and subscriptions live on this device only.</summary>
    public bool IsLocal => Kind is "holidays" or "subscription";

    public Calendar Clone()
    {
        var c = (Calendar)MemberwiseClone();
        // Shares are copied so that changing a clone's shares leaves the original untouched.
        c.Shares = Shares.Select(s => s.Clone()).ToList();
        return c;
    }
}

public sealed class CalendarShare
{
    public string UserId { get; set; } = "";
    public string Username { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"read" or "write".</summary>
    public string Role { get; set; } = "read";

    /// <summary>
    /// Holds only strings, so a member-wise copy is complete.
    /// </summary>
    internal CalendarShare Clone() => (CalendarShare)MemberwiseClone();
}

public sealed class Family
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string InviteCode { get; set; } = "";
    public string CalendarId { get; set; } = "";
    public List<FamilyMember> Members { get; set; } = new();
}

public sealed class FamilyMember
{
    public string UserId { get; set; } = "";
    public string Username { get; set; } = "";
    public string Display { get; set; } = "";
    public bool IsAdmin { get; set; }
}

public sealed class UserInfo
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string Display { get; set; } = "";
}

public static class Access
{
    public static bool CanEdit(string access) => access is "owner" or "write";
}
