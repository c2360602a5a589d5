/*
 * Headless UI tests that drive the app window through the Ui helpers and dialogs, and check
 * results on the server through extra signed-in devices from Session.DeviceAsync.
 * CalendarService.Instance and DateRailApp.Settings are shared by every test, so each test
 * restores settings, deletes what it created and syncs in finally blocks. Session.OpenAsync comes
 * first in each test and yields the main window. Harness.Down cuts the app off from the server,
 * and Platform.Current can be swapped to change how URLs are opened.
 */
#pragma warning disable xUnit1051, CS0618 // calls against the local stand-in; TextBox.Watermark as the app uses it
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using DateRail.App;
using DateRail.App.Services;
using DateRail.App.Views;
using DateRail.Core.Model;
using DateRail.Core.Time;
using Peldevio.Ui;

namespace DateRail.Tests.App;

public class AccountSyncSettingsTests
{
    /// <summary>
    /// One service instance for all tests, so a sign-out, a pending change or a leftover event here
    /// is seen by the next test.
    /// </summary>
    static CalendarService Svc => CalendarService.Instance;

    static Task<Button> Btn(Visual root, string text) => Ui.Until(() => Ui.Button(root, text));

    /// <summary>The topmost dialog and one of its buttons.</summary>
    static Visual? Top => DialogHost.Instance.Children.OfType<Grid>().LastOrDefault();
    /// <summary>
    /// While no dialog is open Top is null, so the probe gives null and the wait goes on until a
    /// dialog holding that button appears.
    /// </summary>
    static Task<Button> InTop(string text) => Ui.Until(() => Top is { } top ? Ui.Button(top, text) : null);

    /// <summary>
    /// Matches by prefix, so a status such as "Abgeglichen." is found even when more text follows
    /// it.
    /// </summary>
    static bool Shows(Visual root, string text) => Ui.All<TextBlock>(root).Any(t => t.Text?.StartsWith(text) == true);

    /// <summary>
    /// Turns a bool probe into the null/non-null form Ui.Until waits on: an empty string means
    /// true. The default wait is 30 seconds.
    /// </summary>
    static Task Until(Func<bool> probe, double seconds = 30) => Ui.Until(() => probe() ? "" : null, seconds);

    /// <summary>
    /// The sync button is found by its tooltip, which changes with state: "bgleich" matches
    /// "Abgleichen", "bgegl" matches "Abgeglichen", and "Änderung" matches the offline text checked
    /// below. First throws if none of them is shown.
    /// </summary>
    static Button SyncButton(Visual w) => Ui.All<Button>(w).First(b => ToolTip.GetTip(b) is string t
        && (t.Contains("bgleich") || t.Contains("bgegl") || t.Contains("Änderung")));

    /// <summary>
    /// Builds a timed event with write access and a fresh id, without saving it. With the default
    /// of 60 minutes, a start of 10:00 gives an end of 11:00.
    /// </summary>
    static CalEvent Ev(string calendar, string title, DateTime start, int minutes = 60)
    {
        var e = new CalEvent { Id = CalEvent.NewId(), CalendarId = calendar, Title = title, Access = "write" };
        e.SetTimed(start, start.AddMinutes(minutes));
        return e;
    }

    /// <summary>Saves a local edit (if any) and clicks "Abgleichen" before the edit's own delayed sync.</summary>
    static async Task ClickSync(Visual w, CalEvent? edit = null)
    {
        await Until(() => !Svc.Syncing);
        if (edit != null) Svc.SaveEvent(edit);
        Ui.Click(SyncButton(w));
    }

    /// <summary>
    /// Finds the dialog row whose label text equals the given one exactly and takes its only
    /// ComboBox. It needs an open dialog, and Single throws if a row has no combo or more than one.
    /// </summary>
    static ComboBox Combo(string label) => Ui.All<Grid>(Top!)
        .First(g => g.Children.OfType<TextBlock>().Any(t => t.Text == label)).Children.OfType<ComboBox>().Single();

    static ToggleSwitch Switch(string text) => Ui.All<ToggleSwitch>(Top!).Single(t => t.Content as string == text);

    /// <summary>The week view once laid out, with the header's texts ("KW 23", weekday, day number, …).</summary>
    static async Task<(TimeGridView View, List<string> Head)> Week(Visual w)
    {
        // LastOrDefault with the TextBlock check skips a view that is not built yet, so the wait
        // ends only once the grid has text.
        var v = await Ui.Until(() => Ui.All<TimeGridView>(w).LastOrDefault(v => Ui.All<TextBlock>(v).Any()));
        // Header texts come from the first child of the view's content grid in visual order. Once
        // week numbers are off, Head[0] is therefore the first weekday.
        return (v, ((Grid)((Grid)v.Content!).Children[0]).GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList());
    }

    /// <summary>
    /// Headers show the short weekday in capitals, so expected names go through the same Format
    /// call.
    /// </summary>
    static string Day(DayOfWeek d) => Format.WeekdayShort(d).ToUpperInvariant();


    /// <summary>Types a title into the open event editor, saves and returns the stored event.</summary>
    static async Task<CalEvent> SaveNew(string title)
    {
        // The editor's title box is found by its watermark. The helper also waits for the editor
        // dialog to open.
        Ui.Type(await Ui.Until(() => Top is { } top ? Ui.All<TextBox>(top).FirstOrDefault(t => t.Watermark == "Titel hinzufügen") : null), title);
        Ui.Click(await InTop("Speichern"));
        // Saving goes through the app, so this polls the local store until an event with that
        // title appears and returns it.
        return await Ui.Until(() => Svc.Store.Events.FirstOrDefault(e => e.Title == title));
    }

    /// <summary>The desktop platform with a browser that never answers.</summary>
    sealed class NoBrowser : DesktopPlatform
    {
        /// <summary>
        /// Records the URL instead of launching a browser, so sign-in stays waiting until it is
        /// cancelled.
        /// </summary>
        public string? Opened;
        /// <summary>
        /// Data and cache stay under Harness.Root, where the tests read kalender.json and exported
        /// files.
        /// </summary>
        public override string DataDirectory => Path.Combine(Harness.Root, "data");
        public override string CacheDirectory => Path.Combine(Harness.Root, "cache");
        public override void OpenUrl(string url) => Opened = url;
    }

    [AvaloniaFact]
    public async Task SignOutCancelledSignInThenSignIn()
    {
        var w = await Session.OpenAsync();
        var cal = Svc.Store.DefaultCalendar!.Id;
        Ui.Click(Ui.Button(w, "Einstellungen")!);
        // The first Abmelden is in the settings dialog. The second confirms it in the dialog that
        // opens on top.
        Ui.Click(await InTop("Abmelden"));
        Ui.Click(await InTop("Abmelden"));
        var signIn = await Btn(w, "Mit GalvoVel-Konto anmelden");
        Assert.False(Svc.IsSignedIn);
        Assert.Null(Svc.Store.Me);
        Assert.Null(Svc.Store.FindCalendar(cal));
        // The old calendar id must be gone from the saved data file too, not only from memory.
        Assert.DoesNotContain(cal, File.ReadAllText(Path.Combine(Harness.Root, "data", "kalender.json")));

        var browser = new NoBrowser();
        var platform = Platform.Current;
        // Restored in finally so later tests sign in with the normal platform again.
        Platform.Current = browser;
        try
        {
            Ui.Click(signIn);
            // Waiting for Opened shows that sign-in has begun and is now waiting on the browser.
            await Ui.Until(() => browser.Opened);
            Ui.Click(await Btn(w, "Abbrechen"));
            await Ui.Until(() => Ui.Text(w, "Anmeldung abgebrochen."));
        }
        finally { Platform.Current = platform; }
        Assert.False(Svc.IsSignedIn);

        // This second attempt uses the original platform again, so sign-in completes and the
        // sign-in button disappears.
        Ui.Click(signIn);
        await Until(() => Ui.Button(w, "Mit GalvoVel-Konto anmelden") == null);
        Assert.Single(Ui.All<TimeGridView>(w));
        Assert.Equal("anna", Svc.AccountUser);
        // The default calendar comes back with its old id, which shows it was fetched from the
        // server after sign-in.
        await Until(() => Svc.Store.DefaultCalendar?.Id == cal);
    }

    [AvaloniaFact]
    public async Task SyncPushesPullsAndKeepsChangeWhileServerIsDown()
    {
        var w = await Session.OpenAsync();
        // Bob is a second device with his own ApiClient and store, signed in as a different user.
        var (bob, bobStore) = await Session.DeviceAsync("bob");
        var shared = bobStore.DefaultCalendar!.Id;
        // Write access on Bob's calendar means Anna's next sync must pull his event into her week
        // view.
        await bob.ShareCalendarAsync(shared, "anna", "write");
        var theirs = await bob.PutEventAsync(Ev(shared, "Bobs Termin", DateTime.Today.AddHours(10)), null, default);
        var mine = Ev(Svc.Store.DefaultCalendar!.Id, "Annas Termin", DateTime.Today.AddHours(12));
        try
        {
            await ClickSync(w, mine);
            await Until(() => Shows(w, "Abgeglichen."));
            await Until(() => Shows(Ui.All<TimeGridView>(w).Single(), "Bobs Termin"));
            // A fresh device for anna shows what reached the server, separate from the app's own
            // store.
            var (api, store) = await Session.DeviceAsync("anna");
            Assert.Contains(store.Events, e => e.Id == mine.Id);

            var edit = Svc.Store.FindEvent(mine.Id)!.Clone();
            edit.Title = "Offline geändert";
            // Reset in finally, or every later test would find the server unreachable.
            Harness.Down = true;
            try
            {
                await ClickSync(w, edit);
                await Until(() => Shows(w, "Keine Verbindung zum Kalender-Server"));
                // The offline edit stays queued as exactly one pending change until a sync
                // succeeds.
                Assert.Equal(1, Svc.Store.PendingCount);
                await Until(() => ToolTip.GetTip(SyncButton(w)) as string == "Offline – 1 Änderung(en) warten. Klicken zum erneuten Versuch.");
            }
            finally { Harness.Down = false; }
            await ClickSync(w);
            await Until(() => Svc.Store.PendingCount == 0 && !Svc.Syncing);
            // After reconnecting, the app pushes the queued edit, and the second anna device must
            // see the new title on the server.
            await store.SyncAsync(api);
            Assert.Equal("Offline geändert", store.FindEvent(mine.Id)!.Title);
        }
        finally
        {
            // Cleanup runs even on failure so the shared calendar, Bob's event and Anna's event do
            // not leak into later tests.
            await bob.UnshareCalendarAsync(shared, Svc.Store.Me!.Id);
            await bob.DeleteEventAsync(theirs.Id, default);
            Svc.Store.DeleteEvent(mine.Id);
            await Svc.SyncNowAsync();
        }
    }

    [AvaloniaFact]
    public async Task SettingsChangeViewsAndNewEventsAndSurviveRestart()
    {
        var s = DateRailApp.Settings;
        // Settings are saved to disk and shared, so all changed fields are saved here and written
        // back in finally.
        var old = (s.Theme, s.WeekStart, s.ShowWeekNumbers, s.ShowWeekends, s.ShowDeclined, s.DefaultDuration, s.DefaultReminder, s.DefaultAllDayReminder);
        var w = await Session.OpenAsync();
        var (bob, bobStore) = await Session.DeviceAsync("bob");
        var declined = Ev(bobStore.DefaultCalendar!.Id, "Abgesagt", DateTime.Today.AddHours(8));
        // Bob's event lists Anna as a declined attendee, so it appears in her view only while
        // declined events are shown.
        declined.Attendees.Add(new Attendee { UserId = Svc.Store.Me!.Id, Status = "declined" });
        await bob.PutEventAsync(declined, null, default);
        await ClickSync(w);
        await Until(() => Shows(Ui.All<TimeGridView>(w).Single(), "Abgesagt"));
        try
        {
            Ui.Click(Ui.Button(w, "Einstellungen")!);
            await InTop("Schließen");
            var view = Ui.All<MainView>(w).Single();
            // Index 1 is the dark scheme, whose background must equal Palette.Dark.Bg0. Index 0 is
            // stored as "Neon", as the check after closing shows.
            Combo("Farbschema").SelectedIndex = 1;
            Assert.Equal(Palette.Dark.Bg0, ((ISolidColorBrush)view.Background!).Color);
            Combo("Farbschema").SelectedIndex = 0;
            Assert.NotEqual(Palette.Dark.Bg0, ((ISolidColorBrush)view.Background!).Color);

            Switch("Abgelehnte Termine anzeigen").IsChecked = false;
            var week = await Week(w);
            Assert.False(Shows(week.View, "Abgesagt"));
            Assert.Contains(week.Head, t => t.StartsWith("KW "));
            Switch("Kalenderwochen anzeigen").IsChecked = false;
            Assert.DoesNotContain((await Week(w)).Head, t => t.StartsWith("KW "));
            // Index 1 is Sunday. Head[0] can be compared only because week numbers were switched
            // off just before.
            Combo("Woche beginnt am").SelectedIndex = 1;
            Assert.Equal(Day(DayOfWeek.Sunday), (await Week(w)).Head[0]);
            Switch("Wochenenden anzeigen").IsChecked = false;
            // Keeps two-character texts that start with a letter, so day numbers and "KW" drop
            // out. Even with Sunday as week start, hiding weekends leaves Monday to Friday.
            Assert.Equal([Day(DayOfWeek.Monday), Day(DayOfWeek.Tuesday), Day(DayOfWeek.Wednesday), Day(DayOfWeek.Thursday), Day(DayOfWeek.Friday)],
                (await Week(w)).Head.Where(t => t.Length == 2 && char.IsLetter(t[0])));
            // These indices stand for 30 minutes, a 10-minute reminder and a 1440-minute all-day
            // reminder, as the loaded settings confirm.
            Combo("Standarddauer").SelectedIndex = 1;
            Combo("Erinnerung").SelectedIndex = 3;
            Combo("Erinnerung (ganztägig)").SelectedIndex = 1;
            Ui.Click(await InTop("Schließen"));
            // Loading from disk shows that closing the dialog saved every change.
            var l = AppSettings.Load();
            Assert.Equal(("Neon", DayOfWeek.Sunday, false, false, false, 30, 10, 1440),
                (l.Theme, l.WeekStart, l.ShowWeekNumbers, l.ShowWeekends, l.ShowDeclined, l.DefaultDuration, l.DefaultReminder, l.DefaultAllDayReminder));

            Ui.Click(Ui.Button(w, "Erstellen")!);
            var timed = await SaveNew("Standardtermin");
            Assert.Equal((TimeSpan.FromMinutes(30), 10), (timed.End - timed.Start, timed.Reminders.Single()));
            Ui.Pump();
            // All-day day cells are the Borders with MinHeight 18. The chosen cell is one whose
            // column no other child of its grid covers: another element c covers column d when
            // Col(c) <= Col(d) < Col(c) + span. Tapping a free day opens the editor for an all-day
            // event.
            var days = Ui.All<Border>((await Week(w)).View).Where(b => b.MinHeight == 18).ToList();
            int Col(Control c) => Grid.GetColumn(c);
            Ui.Tap(w, days.First(d => !((Grid)d.Parent!).Children.Any(c => !days.Contains(c) && Col(c) <= Col(d) && Col(d) < Col(c) + Grid.GetColumnSpan(c))));
            var allDay = await SaveNew("Ganztagstermin");
            Assert.Equal((true, 1440), (allDay.AllDay, allDay.Reminders.Single()));
        }
        finally
        {
            (s.Theme, s.WeekStart, s.ShowWeekNumbers, s.ShowWeekends, s.ShowDeclined, s.DefaultDuration, s.DefaultReminder, s.DefaultAllDayReminder) = old;
            s.Save();
            // The restored theme must be applied again, since setting the field alone does not
            // repaint the window.
            DateRailApp.ApplyTheme();
            // Closes a dialog left open if the test stopped halfway.
            DialogHost.Instance.CancelTop();
            await bob.DeleteEventAsync(declined.Id, default);
            // EndsWith is case-sensitive: it matches "Standardtermin" and "Ganztagstermin" but not
            // titles ending in "Termin".
            foreach (var e in Svc.Store.Events.Where(e => e.Title.EndsWith("termin")).ToList()) Svc.Store.DeleteEvent(e.Id);
            await Svc.SyncNowAsync();
        }
    }

    [AvaloniaFact]
    public async Task DueReminderShowsItsToastOnce()
    {
        var w = await Session.OpenAsync();
        var now = DateTime.Now;
        // Drops the sub-second ticks, so for example 10:15:07.834 becomes 10:15:07 and the starts
        // are whole seconds.
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        // Two minutes ahead with a reminder 2 minutes before, and a few seconds ahead with one "zum Beginn".
        var events = new (string Title, DateTime Start, int Before)[] { ("Zahnarzt", now.AddMinutes(2), 2), ("Anruf", now.AddSeconds(5), 0) }.Select(x =>
        {
            // Both reminders fall due at about the same moment: 2 minutes before a start 2 minutes
            // away, and 0 minutes before a start 5 seconds away.
            var e = Ev(Svc.Store.DefaultCalendar!.Id, x.Title, x.Start, 30);
            e.Reminders = [x.Before];
            Svc.SaveEvent(e);
            return e;
        }).ToList();
        try
        {
            // Reminders are checked on the service's 30-second tick.
            foreach (var e in events)
            {
                var start = Tz.ToDisplay(e.Start);
                // Builds the expected toast in display time, for example "🔔 Anruf\nHeute um 9:05
                // Uhr". "Morgen" covers a start that crosses midnight.
                var text = $"🔔 {e.Title}\n{(start.Date == DateTime.Today ? "Heute" : "Morgen")} um {start:H:mm} Uhr";
                // 65 seconds leaves room for more than two 30-second ticks.
                await Ui.Until(() => Ui.Text(w, text), 65);
                Ui.Pump();
                // After pumping the UI, the toast must exist exactly once, not once per tick.
                Assert.Single(Ui.All<TextBlock>(w), t => t.Text == text);
            }
        }
        finally
        {
            foreach (var e in events) Svc.Store.DeleteEvent(e.Id);
            await Svc.SyncNowAsync();
        }
    }

    [AvaloniaFact]
    public async Task SignOutDuringSyncLeavesNoAccountData()
    {
        await Session.OpenAsync();
        Task<DateRail.Core.Sync.SyncReport?> sync;
        // Retries until the returned task is still running, so SignOut below lands while a sync is
        // in progress.
        do
        {
            await Until(() => !Svc.Syncing);
            sync = Svc.SyncNowAsync();
        } while (sync.IsCompleted); // the loopback stand-in may answer before the call returns
        Svc.SignOut();
        await sync;
        // Even after the interrupted sync finishes, no user and no server calendar may come back
        // into the store.
        Assert.Null(Svc.Store.Me);
        Assert.DoesNotContain(Svc.Store.Calendars, c => !c.IsLocal);
        // Signs in again so the shared service is ready for later tests.
        await Session.OpenAsync();
    }
}
