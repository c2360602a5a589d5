/*
 * Exercises the time grid, navigation, update check and company branding against the shared app.
 * Events are saved straight through CalendarService and then dragged with raw mouse input, and
 * views are switched by tabs, buttons and keys. An update manifest and a theme package are written
 * into folders the app or the test server reads. Results are checked on screen and, through a
 * cached device signed in as anna, on the server. Tests that change settings or files put them
 * back in finally blocks, since the app, its settings and those folders outlive each test.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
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

public class ViewsUpdatesBrandingTests
{
    static CalendarService Svc => CalendarService.Instance;
    /// <summary>
    /// Anna's device is made on first use and then kept for the whole class, so each wait reuses
    /// its sign-in and store.
    /// </summary>
    static (ApiClient Api, CalendarStore Store)? _anna;

    /// <summary>Anna's events as the server has them, once one matches.</summary>
    static async Task<CalEvent> AtServer(Func<CalEvent, bool> match)
    {
        var (api, store) = _anna ??= await Session.DeviceAsync("anna");
        // Pumps, syncs and matches in each round for up to 20 s, returning the first matching
        // server event.
        for (var end = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(100))
        {
            Ui.Pump();
            await store.SyncAsync(api);
            if (store.Events.FirstOrDefault(match) is { } e) return e;
            if (DateTime.UtcNow > end) throw new TimeoutException("Nicht am Server.");
        }
    }

    static Point At(Visual c, double x, double y, Visual w) => c.TranslatePoint(new Point(x, y), w)!.Value;

    /// <summary>
    /// A one-hour timed event in the local zone, saved through the service so it goes out with the
    /// next sync; an rrule makes it a series starting at start.
    /// </summary>
    static CalEvent NewEvent(string title, DateTime start, string rrule = "")
    {
        var e = new CalEvent { Id = CalEvent.NewId(), CalendarId = Svc.Store.DefaultCalendar!.Id, Title = title, Access = "write", Rrule = rrule };
        e.SetTimed(start, start.AddHours(1), Tz.LocalId);
        Svc.SaveEvent(e);
        return e;
    }

    /// <summary>
    /// Occurrences of one series share the event Id, so the day picks which one.
    /// </summary>
    static Task<Border> Block(Window w, string id, DateTime day) => Ui.Until(() => Ui.All<Border>(w)
        .FirstOrDefault(b => b.Tag is Occurrence o && o.Event.Id == id && o.Start.Date == day));

    /// <summary>Presses at (x, y) in the block, drags by (dx, dy) and lets go.</summary>
    static void Drag(Window w, Border b, double x, double y, double dx, double dy)
    {
        // A headless tooltip opens under the resting pointer and would take the next press.
        ToolTip.SetServiceEnabled(w, false);
        Ui.Pump();
        // Press, one move by (dx, dy) and release, all at window coordinates translated from the
        // block.
        var p = At(b, x, y, w);
        w.MouseDown(p, MouseButton.Left);
        w.MouseMove(p + new Point(dx, dy));
        w.MouseUp(p + new Point(dx, dy), MouseButton.Left);
        Ui.Pump();
    }

    [AvaloniaFact]
    public async Task DragMovesResizesAndAsksSeriesScope()
    {
        var w = await Session.OpenAsync();
        var today = DateTime.Today;
        var one = NewEvent("Ziehtermin", today.AddHours(10));
        var series = NewEvent("Ziehserie", today.AddDays(-7).AddHours(15), "FREQ=WEEKLY");
        var grid = Ui.All<TimeGridView>(w).Single();
        var hh = grid.HourHeight;
        Ui.All<ScrollViewer>(grid).First().Offset = new Vector(0, 8 * hh);
        // Drags toward a day that is still shown: left when today is the last column, right
        // otherwise.
        var dir = grid.DayList[^1] == today ? -1 : 1;
        var block = await Block(w, one.Id, today);
        // One day column is the block's parent width shared evenly by the shown days.
        var cw = ((Control)block.Parent!).Bounds.Width / grid.DayList.Count;

        // Pressing 10 px into the block moves it; one column and 3 hours turn 10:00 today into
        // 13:00 on the neighbouring day, ending 14:00.
        Drag(w, block, block.Width / 2, 10, dir * cw, 3 * hh);
        var to = today.AddDays(dir).AddHours(13);
        await AtServer(e => e.Id == one.Id && Tz.ToDisplay(e.Start) == to && Tz.ToDisplay(e.End) == to.AddHours(1));

        block = await Block(w, one.Id, to.Date);
        // Pressing 3 px above the bottom edge resizes; half an hour down moves the end from 14:00
        // to 14:30, 90 minutes after the start, already in the local store before the server
        // check.
        Drag(w, block, block.Width / 2, block.Height - 3, 0, hh / 2);
        Assert.Equal(to.AddMinutes(90), Tz.ToDisplay(Svc.Store.Events.Single(e => e.Id == one.Id).End));
        await AtServer(e => e.Id == one.Id && Tz.ToDisplay(e.Start) == to && Tz.ToDisplay(e.End) == to.AddMinutes(90));

        block = await Block(w, series.Id, today);
        // Moving today's occurrence of the series by an hour asks for a scope, confirmed with OK.
        Drag(w, block, block.Width / 2, 10, 0, hh);
        var host = DialogHost.Instance;
        await Ui.Until(() => Ui.Text(host, "Wiederkehrenden Termin verschieben"));
        Ui.Click(Ui.Button(host, "OK")!);
        // The server gets a separate event pointing back at the series and starting 16:00 today,
        // while the series keeps its first start a week ago at 15:00.
        var moved = await AtServer(e => e.RecurringEventId == series.Id);
        Assert.Equal(today.AddHours(16), Tz.ToDisplay(moved.Start));
        Assert.Equal(today.AddDays(-7).AddHours(15), Tz.ToDisplay(Svc.Store.Events.Single(e => e.Id == series.Id).Start));
    }

    static void PressKey(Window w, Key k, PhysicalKey pk, string? s = null) { w.KeyPress(k, RawInputModifiers.None, pk, s); Ui.Pump(); }


    [AvaloniaFact]
    public async Task ViewsNavigationShortcutsMiniMonthAndZoom()
    {
        var st = DateRailApp.Settings;
        // View and zoom are saved settings that this test changes; they are restored and saved in
        // finally.
        var (view, hours) = (st.View, st.HourHeight);
        try
        {
            var w = await Session.OpenAsync();
            var today = DateTime.Today;
            void Title(string t) => Assert.Equal("DateRail – " + t, w.Title);
            void Tab(string label) => Ui.Tap(w, Ui.All<RadioButton>(w).Single(r => r.Content as string == label));
            int Days() => Ui.All<TimeGridView>(w).Single().DayList.Count;

            Tab("Tag");
            Title(Format.DayLong(today));
            Assert.Equal(1, Days());
            Ui.Click(Ui.Button(w, "Weiter")!);
            Title(Format.DayLong(today.AddDays(1)));
            Ui.Click(Ui.Button(w, "Zurück")!);
            Ui.Click(Ui.Button(w, "Zurück")!);
            Title(Format.DayLong(today.AddDays(-1)));
            Ui.Click(Ui.Button(w, "Heute")!);
            Title(Format.DayLong(today));
            // A day of this month other than today: the 1st, or the 2nd when today is the 1st; its
            // mini-month button carries the long day label.
            var day = today.Day == 1 ? today.AddDays(1) : today.AddDays(1 - today.Day);
            Ui.Click(Ui.Button(await Ui.Until(() => Ui.All<MiniMonth>(w).SingleOrDefault()), Format.DayLong(day))!);
            Title(Format.DayLong(day));

            Tab("3 Tage");
            Assert.Equal(3, Days());
            // The 3-day view starts at the day chosen in the mini month.
            Assert.Equal(day, Ui.All<TimeGridView>(w).Single().DayList[0]);
            Tab("Woche");
            Assert.Equal(st.ShowWeekends ? 7 : 5, Days());
            Tab("Monat");
            Title(Format.MonthYear(day));
            Tab("Jahr");
            Title(day.Year.ToString());
            Tab("Terminübersicht");
            Title("Ab " + Format.DayShort(day));
            Assert.Single(Ui.All<AgendaView>(w));

            // Shortcuts checked: m month, arrow right next month, t today, y year, arrow left
            // previous year, d day, x three days, a agenda, w week.
            PressKey(w, Key.M, PhysicalKey.M, "m");
            PressKey(w, Key.Right, PhysicalKey.ArrowRight);
            Title(Format.MonthYear(day.AddMonths(1)));
            PressKey(w, Key.T, PhysicalKey.T, "t");
            Title(Format.MonthYear(today));
            PressKey(w, Key.Y, PhysicalKey.Y, "y");
            PressKey(w, Key.Left, PhysicalKey.ArrowLeft);
            Title((today.Year - 1).ToString());
            PressKey(w, Key.T, PhysicalKey.T, "t");
            PressKey(w, Key.D, PhysicalKey.D, "d");
            Title(Format.DayLong(today));
            PressKey(w, Key.X, PhysicalKey.X, "x");
            Assert.Equal(3, Days());
            PressKey(w, Key.A, PhysicalKey.A, "a");
            Assert.Single(Ui.All<AgendaView>(w));
            PressKey(w, Key.W, PhysicalKey.W, "w");
            Assert.True(Ui.All<RadioButton>(w).Single(r => r.Content as string == "Woche").IsChecked);

            var grid = Ui.All<TimeGridView>(w).Single();
            var sv = Ui.All<ScrollViewer>(grid).First();
            // Ctrl with one wheel notch up adds 6 px to HourHeight and the scrolled content is 24
            // hours of that; two notches down then give hours − 6.
            w.MouseWheel(At(sv, 200, 100, w), new Vector(0, 1), RawInputModifiers.Control);
            Ui.Pump();
            Assert.Equal(hours + 6, grid.HourHeight);
            Assert.Equal(24 * (hours + 6), ((Control)sv.Content!).Bounds.Height);
            w.MouseWheel(At(sv, 200, 100, w), new Vector(0, -2), RawInputModifiers.Control);
            Ui.Pump();
            Assert.Equal(hours - 6, grid.HourHeight);
            Assert.Equal(24 * (hours - 6), ((Control)sv.Content!).Bounds.Height);
        }
        finally
        {
            (st.View, st.HourHeight) = (view, hours);
            st.Save();
        }
    }

    /// <summary>Settings → "Nach Updates suchen" → download; the status it ends with.</summary>
    static async Task<string> ManualUpdate(Window w)
    {
        // Opens settings, checks for updates, starts the download and returns whichever status
        // appears first, failure or ready, closing the sheet afterwards.
        Ui.Click(Ui.Button(w, "Einstellungen")!);
        var host = DialogHost.Instance;
        Ui.Click(await Ui.Until(() => Ui.Button(host, "Nach Updates suchen")));
        await Ui.Until(() => Ui.Text(host, "Version 9.0.0 ist verfügbar."));
        Ui.Click(Ui.Button(host, "Herunterladen und installieren")!);
        var status = await Ui.Until(() => Ui.All<TextBlock>(host).Select(t => t.Text)
            .FirstOrDefault(t => t is not null && (t.StartsWith("Fehlgeschlagen") || t.StartsWith("Update bereit"))));
        Ui.Pump();
        Assert.NotNull(Ui.Text(host, status));
        Ui.Click(Ui.Button(host, "Schließen")!);
        return status;
    }

    [AvaloniaFact]
    public async Task UpdateOfferedVerifiedAndSkipped()
    {
        var st = DateRailApp.Settings;
        var skipped = st.SkippedUpdate;
        // Files under static/download, the folder the test server got with --static, are served at
        // /download.
        var dir = Directory.CreateDirectory(Path.Combine(Harness.Root, "static", "download")).FullName;
        // Where a verified download is expected to land: the cache directory, named from
        // AppInfo.Low and the version.
        var cached = Path.Combine(Directory.CreateDirectory(Platform.Current.CacheDirectory).FullName, $"{AppInfo.Low}-9.0.0.deb");
        // 1 MiB of zero bytes; its length also goes into the manifest as size.
        var deb = new byte[1 << 20];
        File.WriteAllBytes(Path.Combine(dir, "x.deb"), deb);
        void Manifest(string sha) => File.WriteAllText(Path.Combine(dir, "latest.json"), $$"""
            {"DateRail-Linux": {"version": "9.0.0", "files": {"deb": {"url": "{{Harness.Server}}/download/x.deb", "sha256": "{{sha}}", "size": {{deb.Length}} } } } }
            """);
        try
        {
            // This digest is replaced later by the file's real SHA-256; until then the download is
            // expected to fail verification.
            Manifest(new string('0', 64));
            // Cleared so the offer at start is shown; the old value comes back in finally.
            st.SkippedUpdate = null;
            await Session.OpenAsync();
            await Ui.Until(() => Ui.Text(DialogHost.Instance, "Update verfügbar"));
            var skip = Ui.Button(DialogHost.Instance, "Diese Version überspringen")!;
            var card = skip.GetVisualAncestors().OfType<Border>().First(b => b.Child is DockPanel);
            // The skip button's bottom-right corner must lie within the card, so the button is not
            // cut off.
            Assert.True(new Rect(card.Bounds.Size).Contains(skip.TranslatePoint(new Point(skip.Bounds.Width, skip.Bounds.Height), card)!.Value));
            Ui.Click(skip);
            // AppSettings.Load reads the settings anew, so this checks that the skip was written,
            // not only held in memory.
            Assert.Equal("9.0.0", AppSettings.Load().SkippedUpdate);

            // Start time of the second session, for the quiet check awaited at the end.
            var opened = DateTime.UtcNow;
            var w = await Session.OpenAsync();
            // A manual check still offers the skipped version, and the failed download leaves no
            // cached file.
            Assert.Equal("Fehlgeschlagen: Die geladene Datei ist unvollständig oder beschädigt.", await ManualUpdate(w));
            Assert.False(File.Exists(cached));
            Manifest(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(deb)));
            Assert.Equal("Update bereit. Die App startet gleich neu.", await ManualUpdate(w));
            // With the matching digest the cached file holds exactly the served bytes.
            Assert.Equal(deb, File.ReadAllBytes(cached));
            // The quiet check of the second start (after 4 s) stays silent for the skipped version.
            await Ui.Until(() => DateTime.UtcNow > opened.AddSeconds(5.5) ? w : null);
            Assert.Null(Ui.Text(DialogHost.Instance, "Update verfügbar"));
        }
        finally
        {
            // Removes the served files and the cached download and restores the skipped version.
            foreach (var f in new[] { "latest.json", "x.deb" }) File.Delete(Path.Combine(dir, f));
            File.Delete(cached);
            st.SkippedUpdate = skipped;
            st.Save();
        }
    }

    [AvaloniaFact]
    public async Task CompanyBrandingGivesPaletteAndName()
    {
        // The company folder sits beside the test binaries, where CompanyBranding.Initialize reads
        // it.
        var dir = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "company")).FullName;
        void Company(string id) => File.WriteAllText(Path.Combine(dir, "company.json"), $$"""{"id": "{{id}}", "feed": "https://127.0.0.1:1/"}""");
        try
        {
            Company("acme");
            // theme.zip holds one theme.json whose company id matches company.json, so its accent
            // colour and company name apply.
            using (var zip = ZipFile.Open(Path.Combine(dir, "theme.zip"), ZipArchiveMode.Create))
            using (var s = new StreamWriter(zip.CreateEntry("theme.json").Open()))
                s.Write("""{"schema": 1, "version": 1, "company": {"id": "acme", "name": "Acme GmbH"}, "colors": {"AccentColor": "#FF8800"}}""");
            // The program reads company/ once at start (DateRailApp.Initialize), before any test can place it: redo that step.
            CompanyBranding.Initialize();
            DateRailApp.ApplyTheme();
            var w = await Session.OpenAsync();
            Ui.Click(Ui.Button(w, "Einstellungen")!);
            var host = DialogHost.Instance;
            // The settings sheet names the company from the theme, the palette choice reads Firma
            // and the palette's accent is the theme colour.
            await Ui.Until(() => Ui.Text(host, "Für Acme GmbH · Gebaut von GalvoVel"));
            Assert.Equal("Firma", Ui.All<ComboBox>(host).First().SelectedItem);
            Assert.Equal(("Firma", Color.Parse("#FF8800")), (Palette.Current.Name, Palette.Current.Accent));
            Ui.Click(Ui.Button(host, "Schließen")!);
        }
        finally
        {
            // Another company's source is without effect: that drops the theme, which a start without company/ keeps.
            Company("other");
            CompanyBranding.Initialize();
            // Deleting the folder and initialising again returns to the state of a start without
            // company/.
            Directory.Delete(dir, true);
            CompanyBranding.Initialize();
            DateRailApp.ApplyTheme();
        }
        // With no company theme the default palette is back.
        Assert.Equal("DateRail Neon", Palette.Current.Name);
    }
}
