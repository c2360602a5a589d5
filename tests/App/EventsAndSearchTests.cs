/*
 * Drives the signed-in main window through headless clicks, key presses and typing to create,
 * edit, duplicate, delete and answer events, build recurrence rules and search. Results are
 * checked on screen and also on the server, through other users' devices from Session.DeviceAsync.
 * The helpers at the top find dialogs, buttons, text boxes and time boxes in the visual tree and
 * wait with Ui.Until, which pumps the dispatcher between probes. All tests share one
 * CalendarService and one server, so titles get a random suffix from Unique and counts are taken
 * relative to what already exists.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using DateRail.App;
using DateRail.App.Services;
using DateRail.App.Views;
using DateRail.Core.Model;
using DateRail.Core.Recurrence;
using DateRail.Core.Sync;
using DateRail.Core.Time;
using Peldevio.Ui;

namespace DateRail.Tests.App;

public class EventsAndSearchTests
{
    static CalendarService Svc => CalendarService.Instance;
    /// <summary>
    /// The dialog host stacks each open dialog as a Grid child, so the last Grid is the topmost
    /// one, or null when none is open.
    /// </summary>
    static Grid? Top => DialogHost.Instance.Children.OfType<Grid>().LastOrDefault();
    /// <summary>
    /// Appends six hex digits of a new GUID, e.g. "Treffen 3fa91c", so events left by earlier tests
    /// or runs on the shared server are unlikely to share the title.
    /// </summary>
    static string Unique(string s) => s + " " + Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Resolves with the topmost dialog only once it contains a TextBlock reading exactly title, so
    /// an older dialog underneath or one not yet drawn is not taken.
    /// </summary>
    static Task<Grid> Dialog(string title) => Ui.Until(() => Top is { } g && Ui.Text(g, title) != null ? g : null);
    /// <summary>
    /// Throws with the label as message when no visible button carries it, so a missing button
    /// fails the test at once, with its label, instead of as a null reference.
    /// </summary>
    static void Press(Visual v, string text) => Ui.Click(Ui.Button(v, text) ?? throw new InvalidOperationException(text));
    static TextBox Box(Visual v, string hint) => Ui.All<TextBox>(v).First(t => t.PlaceholderText == hint);
    /// <summary>
    /// Time pickers are matched by runtime type name; within an event dialog index 0 is the start
    /// time and index 1 the end time, in visual-tree order.
    /// </summary>
    static List<ComboBox> Times(Visual d) => Ui.All<ComboBox>(d).Where(c => c.GetType().Name == "TimeBox").ToList();
    /// <summary>
    /// Pumps right after checking the radio button so the view switch is applied before the next
    /// lookup.
    /// </summary>
    static void Mode(Window w, string m) { Ui.All<RadioButton>(w).First(r => r.Content as string == m).IsChecked = true; Ui.Pump(); }

    /// <summary>Waits until the outbox is delivered and the view has redrawn, so found controls stay in place.</summary>
    static async Task Settle()
    {
        // Until needs a non-null class result, so the empty string stands for done and null for
        // keep waiting; both an empty outbox and no running sync are required.
        await Ui.Until(() => Svc.Store.PendingCount == 0 && !Svc.Syncing ? "" : null);
        await Task.Delay(300);
        Ui.Pump();
    }

    /// <summary>A mouse click as the user makes it, at a point of the control (by default centred across, at most 8 px down).</summary>
    static void Tap(Window w, Control c, Point? at = null)
        => Ui.Tap(w, c, at ?? new Point(c.Bounds.Width / 2, Math.Min(c.Bounds.Height / 2, 8)));

    /// <summary>
    /// Version 0 marks an event not yet returned by the server; with pushed true only a block whose
    /// event has a positive Version counts, while pushed false accepts the local copy at once.
    /// </summary>
    static Task<Border> Block(Window w, string title, bool pushed = true)
        => Ui.Until(() => Ui.All<Border>(w).FirstOrDefault(b => b.Tag is Occurrence o && o.Event.Title == title && (o.Event.Version > 0 || !pushed)));

    /// <summary>Clicks the event's block (once it is back from the server) in the time grid; returns the details sheet.</summary>
    static async Task<Grid> Details(Window w, string title, bool pushed = true) { Tap(w, await Block(w, title, pushed)); return await Dialog(title); }

    /// <summary>
    /// Opens the new-event dialog from Erstellen and fills title, today's date and a start time,
    /// e.g. hour 7 selects "07:00". The dialog is returned unsaved so callers can set more fields.
    /// </summary>
    static async Task<Grid> NewEvent(Window w, string title, int hour)
    {
        Press(w, "Erstellen");
        var d = await Dialog("Neuer Termin");
        Ui.Type(Box(d, "Titel hinzufügen"), title);
        Ui.All<CalendarDatePicker>(d).First().SelectedDate = DateTime.Today;
        Times(d)[0].SelectedItem = $"{hour:00}:00";
        return d;
    }

    static void Pick(Visual d, string prefix)
    {
        // Takes the first combo box with a string list holding an item that starts with prefix,
        // then selects that item; e.g. Pick(d, "Wöchentlich") selects the first entry beginning
        // with that word.
        var box = Ui.All<ComboBox>(d).First(c => c.ItemsSource is List<string> l && l.Any(x => x.StartsWith(prefix)));
        box.SelectedItem = ((List<string>)box.ItemsSource!).First(x => x.StartsWith(prefix));
    }

    /// <summary>Syncs the device's store until its events satisfy <paramref name="ok"/>.</summary>
    static async Task AtServer((ApiClient Api, CalendarStore Store) dev, Func<IReadOnlyList<CalEvent>, bool> ok)
    {
        // Gives the other device 40 seconds; each round syncs before testing ok, so state already
        // on the server passes in the first round, and pumps between rounds so the app's own work
        // on the UI thread keeps running while this loop waits.
        var end = DateTime.UtcNow.AddSeconds(40);
        while (true)
        {
            await dev.Store.SyncAsync(dev.Api);
            if (ok(dev.Store.Events)) return;
            if (DateTime.UtcNow > end) throw new TimeoutException("Nicht am Server.");
            Ui.Pump();
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Creates events from the Erstellen button, the C key, a double click in the time grid, a free
    /// all-day cell and a month cell; only the first two are saved, the others are checked for
    /// their preset date, time or all-day switch and cancelled.
    /// </summary>
    [AvaloniaFact]
    public async Task CreateEventFromEveryEntryPoint()
    {
        var bert = await Session.DeviceAsync("bert");
        var w = await Session.OpenAsync();
        Mode(w, "Woche");
        var t = Unique("Treffen");
        var d = await NewEvent(w, t, 10);
        Ui.Type(Box(d, "Ort hinzufügen"), "Rathaus");
        Ui.Type(Box(d, "Beschreibung hinzufügen"), "Akten mitbringen");
        // An end of 09:00 would lie before the 10:00 start; the dialog is expected to keep the end
        // at 10:30 instead.
        Times(d)[1].SelectedItem = "09:00";
        Assert.Equal("10:30", Times(d)[1].SelectedItem);
        Press(d, "Erinnerung hinzufügen");
        Press(await Dialog("Erinnerung"), "10 Minuten vorher");
        Press(d, "Rot");
        // Adds the bert account as guest by name; the chip with its display name confirms the
        // lookup before saving.
        Ui.Type(Box(d, "Benutzername oder E-Mail"), "bert");
        Press(d, "Hinzufügen");
        await Ui.Until(() => Ui.Text(d, "Bert"));
        Press(d, "Speichern");
        // Block waits for the copy back from the server, whose occurrence must end at Today plus
        // 10.5 hours, i.e. 10:30.
        var o = (Occurrence)(await Block(w, t)).Tag!;
        Assert.Equal(DateTime.Today.AddHours(10.5), o.End);
        // The reminder list holds the added 10 minutes and the 30 the new dialog already carried;
        // the colour is the value the Rot swatch is expected to store.
        await AtServer(bert, es => es.Any(e => e.Title == t && e.Location == "Rathaus" && e.Description == "Akten mitbringen"
            && e.Color == "#ef4444" && e.Reminders.SequenceEqual([10, 30]) && e.Attendees.Single().Username == "bert"));

        // Counts untitled events first, since earlier tests may have left some, and then waits for
        // that count to rise.
        int untitled = Svc.Store.Events.Count(e => e.Title == "(Ohne Titel)");
        w.KeyPress(Key.C, RawInputModifiers.None, PhysicalKey.C, "c");
        Press(await Dialog("Neuer Termin"), "Speichern");
        await Ui.Until(() => Svc.Store.Events.Count(e => e.Title == "(Ohne Titel)") > untitled ? "" : null);
        // Settles before searching the grid, so the canvas and strip cells found below are not
        // replaced by a redraw after the sync.
        await Settle();

        var canvas = Ui.All<Canvas>(w).First(c => c.GetType().Name == "DayCanvas");
        var hh = DateRailApp.Settings.HourHeight;
        // Scrolling two hours down keeps early morning in view; the tap point is in canvas
        // coordinates, so y = 3.25 × HourHeight is 03:15, which the dialog is expected to offer as
        // 03:00, and x = 10 lies in the first day column.
        canvas.FindAncestorOfType<ScrollViewer>()!.Offset = new Vector(0, 2 * hh);
        var slot = new Point(10, 3.25 * hh);
        // The first, ordinary tap; the pair raised below acts as the second click of a double
        // click (ClickCount 2).
        Tap(w, canvas, slot);
        // A double click's second click can be hit-tested before the new dialog is drawn, and so reach the grid.
        var (at, mouse) = (canvas.TranslatePoint(slot, w)!.Value, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true));
        canvas.RaiseEvent(new PointerPressedEventArgs(canvas, mouse, w, at, 0, new(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None, 2));
        canvas.RaiseEvent(new PointerReleasedEventArgs(canvas, mouse, w, at, 0, new(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
        d = await Dialog("Neuer Termin");
        // The first column of the week view is the week's first day per the WeekStart setting.
        Assert.Equal(Format.StartOfWeek(DateTime.Today, DateRailApp.Settings.WeekStart), Ui.All<CalendarDatePicker>(d).First().SelectedDate);
        Assert.Equal("03:00", Times(d)[0].SelectedItem);
        Press(d, "Abbrechen");
        Assert.False(DialogHost.Instance.HasOpenDialog);

        // All-day strip cells are transparent Borders with MinHeight 18; event chips in the same
        // parent are Borders 22 px high.
        var strip = Ui.All<Border>(w).Where(b => b.MinHeight == 18 && b.Background == Avalonia.Media.Brushes.Transparent).ToList();
        var chips = strip[0].GetVisualParent()!.GetVisualChildren().OfType<Border>().Where(c => c.Height == 22).ToList();
        // A cell is free when no chip's column range covers it: a chip at column 2 with span 2
        // covers columns 2 and 3, so the cell at column 4 can be taken.
        var free = strip.First(b => !chips.Any(c => Grid.GetColumn(c) <= Grid.GetColumn(b) && Grid.GetColumn(c) + Grid.GetColumnSpan(c) > Grid.GetColumn(b)));
        Tap(w, free);
        d = await Dialog("Neuer Termin");
        // A dialog started from the all-day strip must have its first toggle switch on.
        Assert.True(Ui.All<ToggleSwitch>(d).First().IsChecked);
        Press(d, "Abbrechen");

        Mode(w, "Monat");
        // A month cell is the Border whose child Border holds the day number "15", which every
        // month has; the tap lands 3 px above the cell's bottom edge.
        var cell = await Ui.Until(() => Ui.All<Border>(w).FirstOrDefault(b => b.Child is Border { Child: TextBlock { Text: "15" } }));
        Tap(w, cell, new Point(cell.Bounds.Width / 2, cell.Bounds.Height - 3));
        d = await Dialog("Neuer Termin");
        // The dialog must take the 15th of the current month and have its first toggle switch on.
        Assert.Equal(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 15), Ui.All<CalendarDatePicker>(d).First().SelectedDate);
        Assert.True(Ui.All<ToggleSwitch>(d).First().IsChecked);
        Press(d, "Abbrechen");
        Mode(w, "Woche");
    }

    /// <summary>
    /// Saves an event without reminder, edits its title through the details sheet, duplicates and
    /// deletes it, then answers an invitation from bert three ways; the anna and bert devices
    /// confirm each step on the server.
    /// </summary>
    [AvaloniaFact]
    public async Task DetailsEditDuplicateDeleteAndAnswer()
    {
        var bert = await Session.DeviceAsync("bert");
        var anna = await Session.DeviceAsync("anna");
        var w = await Session.OpenAsync();
        Mode(w, "Woche");
        var t = Unique("Probe");
        var d = await NewEvent(w, t, 7);
        Press(d, "Erinnerung entfernen");
        Press(d, "Speichern");
        // pushed false opens the details right away, before the server has returned the event.
        Press(await Details(w, t, false), "Bearbeiten");
        d = await Dialog("Termin bearbeiten");
        // The removed reminder must stay removed when the event is edited.
        Assert.Null(Ui.Button(d, "Erinnerung entfernen"));
        // t now carries the suffix " neu", four characters, which t[..^4] strips again to check
        // the old title is gone on the server.
        Ui.Type(Box(d, "Titel hinzufügen"), t += " neu");
        Press(d, "Speichern");
        Press(await Details(w, t), "Duplizieren");
        Press(await Dialog("Neuer Termin"), "Speichern");
        await Ui.Until(() => Ui.All<Border>(w).Count(b => b.Tag is Occurrence o && o.Event.Title == t) == 2 ? "" : null);
        await AtServer(anna, es => es.Count(e => e.Title == t) == 2 && es.Any(e => e.Title == t && e.Reminders.Count == 0) && !es.Any(e => e.Title == t[..^4]));
        Press(await Details(w, t), "Löschen");
        // The first Löschen opens a confirm dialog whose own Löschen button deletes.
        Press(await Dialog("Termin löschen"), "Löschen");
        await AtServer(anna, es => es.Count(e => e.Title == t) == 1);

        var me = Svc.Store.Me!;
        // bert creates an event in its default calendar with the window's user as only guest and
        // syncs it, so the window can fetch it.
        var inv = new CalEvent { Id = CalEvent.NewId(), CalendarId = bert.Store.DefaultCalendar!.Id, Title = Unique("Einladung"),
            Timezone = Tz.LocalId, Attendees = [new Attendee { UserId = me.Id, Username = me.Username, Display = me.Display }] };
        inv.SetTimed(DateTime.Today.AddHours(6), DateTime.Today.AddHours(7));
        bert.Store.SaveEvent(inv);
        await bert.Store.SyncAsync(bert.Api);
        // The sync button is found by its automation name Abgleichen rather than by text.
        Ui.Click(Ui.All<Button>(w).First(b => AutomationProperties.GetName(b) == "Abgleichen"));
        d = await Details(w, inv.Title);
        // Each chip must reach bert's copy as the matching status, in the order accepted,
        // tentative, declined; the sheet stays open between answers.
        foreach (var (chip, status) in new[] { ("Zusagen", "accepted"), ("Vielleicht", "tentative"), ("Absagen", "declined") })
        {
            Press(d, chip);
            await AtServer(bert, es => es.Single(e => e.Id == inv.Id).Attendees.Single().Status == status);
        }
        Press(d, "Schließen");
    }

    /// <summary>
    /// Builds a custom rule every 2 weeks on Monday and Wednesday, checks the weekday error and the
    /// summary for an end date and for a count, then edits and deletes occurrences of a weekly
    /// series through the scope dialogs.
    /// </summary>
    [AvaloniaFact]
    public async Task RecurrencePresetCustomRuleAndSeriesEdits()
    {
        var anna = await Session.DeviceAsync("anna");
        var w = await Session.OpenAsync();
        Mode(w, "Woche");
        var c = Unique("Kurs");
        var d = await NewEvent(w, c, 4);
        Pick(d, "Benutzerdefiniert");
        var r = await Dialog("Benutzerdefinierte Wiederholung");
        // The first TextBox of the custom dialog takes the interval.
        Ui.Type(Ui.All<TextBox>(r).First(), "2");
        // Unchecks the one pre-selected weekday toggle (radio buttons excluded), leaving none, so
        // Fertig must keep the dialog on top with the weekday error.
        Tap(w, Ui.All<ToggleButton>(r).First(b => b is not RadioButton && b.IsChecked == true));
        Press(r, "Fertig");
        Assert.True(Top == r && Ui.Text(r, "Wähle mindestens einen Wochentag.") != null);
        Assert.True(Ui.All<RadioButton>(r).First(b => b.Content as string == "Nie").IsChecked);
        foreach (var day in new[] { "Mo", "Mi" }) Tap(w, Ui.All<ToggleButton>(r).First(b => b.Content as string == day));
        // An end date 40 days ahead turns the summary to end with that date in German short form.
        Ui.All<CalendarDatePicker>(r).First().SelectedDate = DateTime.Today.AddDays(40);
        await Ui.Until(() => Ui.Text(r, "Alle 2 Wochen am Montag und Mittwoch, bis " + DateTime.Today.AddDays(40).ToString("d. MMM yyyy", Format.De)));
        // Typing 5 into the last TextBox switches the summary to a count of 5, which the saved
        // rule carries as COUNT=5.
        Ui.Type(Ui.All<TextBox>(r).Last(), "5");
        await Ui.Until(() => Ui.Text(r, "Alle 2 Wochen am Montag und Mittwoch, 5 Mal"));
        Press(r, "Fertig");
        Press(d, "Speichern");
        await AtServer(anna, es => es.Any(e => e.Title == c && e.Rrule == "FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE;COUNT=5"));

        var s = Unique("Serie");
        d = await NewEvent(w, s, 5);
        Pick(d, "Wöchentlich");
        Press(d, "Speichern");
        // Weiter moves one week on, so the occurrence edited is the second of the series, not the
        // first.
        Press(w, "Weiter");
        Press(await Details(w, s), "Bearbeiten");
        Ui.Type(Box(await Dialog("Termin bearbeiten"), "Titel hinzufügen"), s + " x");
        Press(Top!, "Speichern");
        Press(await Dialog("Serientermin ändern"), "OK");
        await Block(w, s + " x");
        // No block in this week may keep the old title.
        Assert.DoesNotContain(Ui.All<Border>(w), b => b.Tag is Occurrence o && o.Event.Title == s);
        Press(w, "Weiter");
        Press(await Details(w, s), "Löschen");
        // Deleting this and all following occurrences ends the series: the view loses its blocks
        // and the server rule gains an UNTIL.
        Tap(w, Ui.All<RadioButton>(await Dialog("Termin löschen")).First(b => b.Content as string == "Diesen und alle folgenden"));
        Press(Top!, "OK");
        await Ui.Until(() => Ui.All<Border>(w).Any(b => b.Tag is Occurrence o && o.Event.Title == s) ? null : "");
        await AtServer(anna, es => es.Any(e => e.Title == s && e.Rrule.StartsWith("FREQ=WEEKLY;BYDAY=") && e.Rrule.Contains(";UNTIL=")));
        // Heute returns to the first week, whose occurrence still exists; Alle Termine then
        // removes the series, and StartsWith also covers the renamed " x" occurrence.
        Press(w, "Heute");
        Press(await Details(w, s), "Löschen");
        Tap(w, Ui.All<RadioButton>(await Dialog("Termin löschen")).First(b => b.Content as string == "Alle Termine"));
        Press(Top!, "OK");
        await AtServer(anna, es => !es.Any(e => e.Title.StartsWith(s)));
    }

    /// <summary>
    /// Searches by title, location and guest display name with Enter, expecting the event in each
    /// result list, then checks that Escape and picking agenda mode leave search.
    /// </summary>
    [AvaloniaFact]
    public async Task SearchByTitlePlaceAndGuest()
    {
        var bert = (await Session.DeviceAsync("bert")).Store.Me!;
        var w = await Session.OpenAsync();
        var t = Unique("Zahnarzt");
        // Saved through the service three days ahead, with bert as guest and a location that
        // contains the title.
        var ev = new CalEvent { Id = CalEvent.NewId(), CalendarId = Svc.Store.DefaultCalendar!.Id, Title = t, Location = t + " Praxis",
            Timezone = Tz.LocalId, Attendees = [new Attendee { UserId = bert.Id, Username = bert.Username, Display = bert.Display }] };
        ev.SetTimed(DateTime.Today.AddDays(3).AddHours(8), DateTime.Today.AddDays(3).AddHours(9));
        Svc.SaveEvent(ev);
        var box = Box(w, "Suchen");
        // Waits for an AgendaView whose title starts with the given text.
        Task<AgendaView> List(string title) => Ui.Until(() => Ui.All<AgendaView>(w).FirstOrDefault(a => a.Title.StartsWith(title)));
        // Title and location searches must show exactly "(1)" after the query; the guest search
        // passes an empty count, so through StartsWith the number of results is not checked.
        foreach (var (q, n) in new[] { (t, "(1)"), (t + " Praxis", "(1)"), (bert.Display, "") })
        {
            Ui.Type(box, q);
            w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "");
            Assert.NotNull(Ui.Text(await List($"Suche: „{q}“ {n}"), t));
        }
        // Escape leaves search for the agenda list from a date, with its load-more button, and
        // clears the box.
        w.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, "");
        Assert.NotNull(Ui.Button(await List("Ab "), "Weitere Termine laden"));
        Assert.Equal("", box.Text);
        Ui.Type(box, t);
        w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "");
        // After a new search, picking agenda mode must replace the search list with the ordinary
        // one.
        await List("Suche: ");
        Mode(w, "Terminübersicht");
        await List("Ab ");
        Mode(w, "Woche");
    }
}
