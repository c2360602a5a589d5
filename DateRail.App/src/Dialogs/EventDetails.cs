/*
 * Builds and shows a read-only detail dialog for one event occurrence, then runs at most one
 * follow-up action once that dialog has closed. ShowAsync stacks icon rows built from the event,
 * its calendar and its series, using small helpers for the location link, calendar label, attendee
 * list and RSVP chips. Action buttons only record a deferred action and close the sheet, so
 * editing, duplicating, deleting or exporting starts after the host's ShowAsync returns. Delete
 * and export both work on the server events held in the service store.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using DateRail.App.Services;
using DateRail.Core.Ics;
using DateRail.Core.Model;
using DateRail.Core.Recurrence;
using Material.Icons;
using Peldevio.Ui;

namespace DateRail.App.Dialogs;

/// <summary>The detail sheet for one occurrence of an event: a calm, read-only description with
/// the actions at the bottom. Editing, duplicating and deleting are only offered to those who may edit.</summary>
public static class EventDetails
{
    public static async Task ShowAsync(Occurrence occ)
    {
        var ev = occ.Event;
        var cal = DialogKit.Service.CalendarOf(ev);
        // Both checks must pass: an invitation with no calendar (cal null) is never editable, even
        // if the event's own access would allow it.
        var canEdit = cal is { CanEdit: true } && Access.CanEdit(ev.Access);

        // Set by an action button's click and invoked only after the dialog await completes, so
        // any follow-up dialog opens after this sheet is gone.
        Action? action = null;
        var sheet = new StackPanel { Spacing = 12 };
        sheet.Children.Add(DialogKit.IconRow(MaterialIconKind.ClockOutline,
            new TextBlock { Text = Format.When(occ), TextWrapping = TextWrapping.Wrap }));
        if (occ.Series != null)
        {
            var rule = Format.Recurrence(occ.Series.Rrule, occ.Start);
            // A null or empty description from Format.Recurrence skips the row.
            if (rule is { Length: > 0 })
                sheet.Children.Add(DialogKit.IconRow(MaterialIconKind.Refresh,
                    new TextBlock { Text = rule, Classes = { "dim" }, TextWrapping = TextWrapping.Wrap }));
        }
        if (ev.Location.Length > 0)
            sheet.Children.Add(DialogKit.IconRow(MaterialIconKind.MapMarker, LocationLink(ev.Location)));
        if (ev.Description.Length > 0)
            sheet.Children.Add(DialogKit.IconRow(MaterialIconKind.TextBox,
                new SelectableTextBlock { Text = ev.Description, Classes = { "dim" }, TextWrapping = TextWrapping.Wrap }));
        if (ev.Reminders.Count > 0)
            sheet.Children.Add(DialogKit.IconRow(MaterialIconKind.Bell,
                new TextBlock
                {
                    Text = string.Join("\n", ev.Reminders.OrderBy(m => m).Select(Format.Minutes)),
                    Classes = { "dim" }
                }));
        sheet.Children.Add(DialogKit.IconRow(MaterialIconKind.Calendar, CalendarInfo(ev, cal)));
        if (ev.Attendees.Count > 0)
            sheet.Children.Add(DialogKit.IconRow(MaterialIconKind.AccountMultiple, Attendees(ev)));

        var flags = new List<string>();
        if (ev.IsPrivate) flags.Add("Privat");
        // Both flags can show together, e.g. "Privat · Verfügbar" for a private event that is not
        // marked busy.
        if (!ev.Busy) flags.Add("Verfügbar");
        if (flags.Count > 0)
            sheet.Children.Add(DialogKit.IconRow(MaterialIconKind.EyeOff,
                new TextBlock { Text = string.Join(" · ", flags), Classes = { "dim" } }));
        if (!canEdit)
            sheet.Children.Add(DialogKit.IconRow(MaterialIconKind.Lock, new TextBlock
            { Text = Format.AccessText(ev.Access == "busy" ? "busy" : cal?.Access ?? ev.Access), Classes = { "dim" } }));

        // RSVP for someone else's invitation.
        var mine = DialogKit.Service.MyStatus(ev);
        // A null status means there is nothing to answer, so no RSVP row is added.
        if (mine != null) sheet.Children.Add(RsvpRow(ev, mine));

        var actions = new WrapPanel { Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        void Add(MaterialIconKind icon, string text, Action what)
        {
            // Clicking stores the action and cancels the top dialog, which ends the await in
            // ShowAsync; the action itself runs there.
            var b = UiKit.Tool(icon, text, () => { action = what; DialogKit.Host.CancelTop(); }, text);
            b.Margin = new Avalonia.Thickness(0, 0, 4, 4);
            actions.Children.Add(b);
        }
        if (canEdit)
        {
            Add(MaterialIconKind.Pencil, "Bearbeiten",
                () => EventEditor.ShowAsync(DialogKit.DraftFor(occ), occ));
            Add(MaterialIconKind.ContentCopy, "Duplizieren",
                () => EventEditor.ShowAsync(Duplicate(occ), null));
            Add(MaterialIconKind.Delete, "Löschen", () => DeleteAsync(occ));
        }
        // Export needs a non-local calendar and is withheld for "busy" and "attendee" access.
        if (cal is { IsLocal: false } && ev.Access is not ("busy" or "attendee"))
            Add(MaterialIconKind.Export, "Als .ics teilen", () => ExportAsync(occ));
        sheet.Children.Add(actions);

        var title = ev.Title.Length > 0 ? ev.Title : "(Ohne Titel)";
        await DialogKit.Host.ShowAsync(title, sheet, new[] { "Schließen" }, 0, 0, null, null, 480);
        action?.Invoke();
    }

    /// <summary>A map search for the location opens in the browser.</summary>
    private static Control LocationLink(string location)
    {
        var link = new TextBlock { Text = location, TextWrapping = TextWrapping.Wrap, Classes = { "accent" } };
        link.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        link.TextDecorations = TextDecorations.Underline;
        // EscapeDataString keeps spaces and characters like & from breaking the query, e.g. "Main
        // St 1" is sent as "Main%20St%201".
        link.PointerPressed += (_, _) => Platform.Current.OpenUrl(
            "https://www.openstreetmap.org/search?query=" + Uri.EscapeDataString(location));
        return link;
    }

    private static Control CalendarInfo(CalEvent ev, DateRail.Core.Model.Calendar? cal)
    {
        if (cal is null)
            return new TextBlock { Text = "Einladung", Classes = { "dim" } };
        var c = new StackPanel { Spacing = 2 };
        c.Children.Add(DialogKit.DotLabel(DialogKit.Service.ColorOf(ev), DialogKit.CalendarLabel(cal)));
        // "Geteilt von" appears only for a calendar that is neither owned nor local and whose
        // owner name is non-null.
        var owner = !cal.IsOwner && !cal.IsLocal && DialogKit.OwnerName(cal) is { } name ? "Geteilt von " + name : null;
        if (owner != null)
            c.Children.Add(new TextBlock { Text = owner, Classes = { "mute", "small" } });
        return c;
    }

    private static Control Attendees(CalEvent ev)
    {
        var stack = new StackPanel { Spacing = 6 };
        foreach (var a in ev.Attendees)
        {
            // Any status not matched here, including "needsAction", falls back to the clock icon.
            var kind = a.Status switch { "accepted" => MaterialIconKind.Check, "declined" => MaterialIconKind.Close,
                "tentative" => MaterialIconKind.HelpCircleOutline, _ => MaterialIconKind.ClockOutline };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var icon = UiKit.Icon(kind, 18);
            icon.Bind(TemplatedControl.ForegroundProperty,
                icon.GetResourceObservable(a.Status switch { "accepted" => "Success", "declined" => "Danger", _ => "TextDim" }));
            row.Children.Add(icon);
            row.Children.Add(new TextBlock { Text = a.Display, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = Format.StatusText(a.Status), Classes = { "mute", "small" }, VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(row);
        }
        return stack;
    }

    private static Control RsvpRow(CalEvent ev, string current)
    {
        var box = new StackPanel { Spacing = 6 };
        box.Children.Add(new TextBlock { Text = "Nimmst du teil?", Classes = { "label" } });
        var row = new WrapPanel();
        // Holds all three chips so one click can set the whole group; the handler reads it only
        // after the loop has filled it.
        var chips = new List<(string status, ToggleButton button)>();
        foreach (var (status, name) in new[] { ("accepted", "Zusagen"), ("tentative", "Vielleicht"), ("declined", "Absagen") })
        {
            var chip = new ToggleButton { Content = name, IsChecked = status == current };
            chip.Classes.Add("chip");
            chip.Click += (_, _) =>
            {
                DialogKit.Service.Rsvp(ev, status);
                // Forces exactly the clicked chip to checked, so clicking an already selected chip
                // leaves it selected rather than toggled off.
                foreach (var (s, b) in chips) b.IsChecked = s == status;
            };
            chips.Add((status, chip));
            row.Children.Add(chip);
        }
        box.Children.Add(row);
        return box;
    }

    /// <summary>A copy for the new-event editor: fresh identity, instance-independent — never writes.</summary>
    private static CalEvent Duplicate(Occurrence occ)
    {
        var e = DialogKit.DraftFor(occ);
        // The copy gets a new id and version 0, and the cleared recurrence fields make it a
        // standalone single event.
        e.Id = CalEvent.NewId();
        e.Version = 0;
        e.Rrule = "";
        e.Exdates = [];
        e.RecurringEventId = e.OriginalStart = "";
        e.CreatedBy = e.UpdatedBy = "";
        // Attendee answers belong to the original event, so every attendee of the copy starts
        // unanswered.
        foreach (var a in e.Attendees) a.Status = "needsAction";
        return e;
    }

    private static async Task DeleteAsync(Occurrence occ)
    {
        var all = DialogKit.Service.Store.ServerEvents;
        if (occ.Series != null)
        {
            // A null scope means the user cancelled and nothing is deleted; allowFollowing offers
            // deleting this and later occurrences.
            var scope = await SeriesScope.AskAsync("Termin löschen", allowFollowing: true);
            if (scope is null) return;
            DialogKit.Service.Apply(SeriesEdit.ApplyDelete(occ, scope.Value, all));
        }
        else
        {
            var title = occ.Event.Title.Length > 0 ? occ.Event.Title : "(Ohne Titel)";
            // Single events get a plain confirmation and are deleted with EditScope.This only when
            // the user confirms.
            if (await DialogKit.Host.ConfirmAsync("Termin löschen", $"„{title}“ wirklich löschen?",
                    "Löschen", "Abbrechen"))
                DialogKit.Service.Apply(SeriesEdit.ApplyDelete(occ, EditScope.This, all));
        }
    }

    private static Task ExportAsync(Occurrence occ)
    {
        // An occurrence of a series exports the whole series through its master event.
        var main = occ.Series ?? occ.Event;
        // Collects the master and its non-deleted overrides; when the store holds none of them,
        // DefaultIfEmpty still exports the master alone.
        var all = DialogKit.Service.Store.ServerEvents.Where(e =>
            !e.Deleted && (e.Id == main.Id || e.RecurringEventId == main.Id)).DefaultIfEmpty(main);
        return DialogKit.ExportIcsAsync(main.Title, Ical.Write(main.Title, all));
    }
}
