/*
 * Headless UI tests for creating, sharing, publishing, importing, exporting and subscribing to
 * calendars, for holiday regions and for families. They drive the app's window and dialogs through
 * the Ui helpers and check the server side with devices from Session.DeviceAsync, synced by
 * AtServer until a probe holds. The app's own view is refreshed by Pulled, which calls
 * SyncNowAsync until the window shows the change. Names get a random six-character suffix so runs
 * do not collide with data left on the server.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using DateRail.App;
using DateRail.App.Services;
using DateRail.Core.Model;
using DateRail.Core.Sync;
using Peldevio.Ui;
using Calendar = DateRail.Core.Model.Calendar;

namespace DateRail.Tests.App;

public class CalendarsAndFamiliesTests
{
    /// <summary>
    /// One client fetches the public .ics links the app publishes.
    /// </summary>
    static readonly HttpClient Http = new();
    static CalendarService Svc => CalendarService.Instance;
    /// <summary>
    /// The ^2 index throws when DialogHost has fewer than two children, so Top is used only while a
    /// dialog is open.
    /// </summary>
    static Control Top => DialogHost.Instance.Children[^2];

    static Task Wait(Func<bool> c) => Ui.Until(() => c() ? "" : null);
    static bool Shows(Visual root, string text) => Ui.All<TextBlock>(root).Any(t => t.Text?.StartsWith(text) == true);

    /// <summary>
    /// Waits for the button, clicks it and pumps the UI, so the next step sees what the click
    /// caused.
    /// </summary>
    static async Task Click(Visual root, string text) { Ui.Click(await Ui.Until(() => Ui.Button(root, text))); Ui.Pump(); }

    /// <summary>Clicks a button of the topmost dialog.</summary>
    static Task Press(string text) => Click(Top, text);

    /// <summary>
    /// Finds the single combo whose items contain the string, so it suits only combos with string
    /// items, such as regions or visibility labels.
    /// </summary>
    static void Pick(string item) => Ui.All<ComboBox>(Top).Single(c => c.Items.Contains(item)).SelectedItem = item;

    static TextBox Box(Visual root, string hint) => Ui.All<TextBox>(root).First(t => t.PlaceholderText == hint);

    /// <summary>The gear of a calendar's row in the sidebar.</summary>
    static Task Gear(Visual w, string name) => Click(Ui.Button(w, name)!, "Einstellungen und Freigabe");


    static async Task<string> NewCalendar(Window w, (ApiClient Api, CalendarStore Store) d, string name)
    {
        // The new calendar is checked through the other device's store after a server sync, and
        // its id is taken from there.
        await Click(w, "Neuer Kalender");
        Ui.Type(Box(Top, "Name"), name);
        await Press("Speichern");
        await AtServer(d, s => s.Calendars.Any(c => c.Name == name));
        return d.Store.Calendars.First(c => c.Name == name).Id;
    }

    /// <summary>Syncs the app until <paramref name="c"/> holds, giving each pull time to redraw.</summary>
    static async Task Pulled(Func<bool> c)
    {
        // Each pass syncs the app, then gives the probe half a second. A timeout before the
        // 30-second deadline starts another pass; after the deadline the filter is false and the
        // TimeoutException goes to the caller.
        for (var end = DateTime.UtcNow.AddSeconds(30); ;)
        {
            await Svc.SyncNowAsync();
            try { await Ui.Until(() => c() ? "" : null, 0.5); return; }
            catch (TimeoutException) when (DateTime.UtcNow < end) { }
        }
    }

    /// <summary>
    /// The probe runs after each sync, so a sync finishing just before the deadline still counts.
    /// Pumping and waiting 50 ms between rounds lets the app's UI move on in the meantime.
    /// </summary>
    static async Task AtServer((ApiClient Api, CalendarStore Store) d, Func<CalendarStore, bool> probe)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            await d.Store.SyncAsync(d.Api);
            if (probe(d.Store)) return;
            if (DateTime.UtcNow > end) throw new TimeoutException("Nicht am Server.");
            Ui.Pump();
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Writes the event straight through the device's API, bypassing the app, as a 10:00–11:00
    /// event today.
    /// </summary>
    static Task<CalEvent> PutEvent((ApiClient Api, CalendarStore Store) d, string calendarId, string title) =>
        d.Api.PutEventAsync(new CalEvent
        {
            Id = CalEvent.NewId(), CalendarId = calendarId, Title = title, Timezone = DateRail.Core.Time.Tz.LocalId,
            Start = DateTime.Today.AddHours(10), End = DateTime.Today.AddHours(11),
        }, null, default);

    [AvaloniaFact]
    public async Task CalendarsCreateEditShareIcsDelete()
    {
        var w = await Session.OpenAsync();
        var anna = await Session.DeviceAsync("anna");
        // Signs bert in once so the server knows him before the share below, whereas "niemand" is
        // refused.
        await Session.DeviceAsync("bert");
        var name = "Kalender-" + Guid.NewGuid().ToString("N")[..6];
        Calendar? Cal(CalendarStore s) => s.Calendars.FirstOrDefault(c => c.Name == name);

        // Created under a temporary name, then renamed and colored through its gear. The server
        // check shows "Rot" is stored as "#ef4444".
        await NewCalendar(w, anna, name + "x");
        await Gear(w, name + "x");
        Ui.Type(Box(Top, "Name"), name);
        await Click(Top, "Rot");
        await Press("Speichern");
        await AtServer(anna, s => Cal(s)?.Color == "#ef4444");
        var id = Cal(anna.Store)!.Id;
        await Click(w, "Erstellen");
        // The editor's calendar picker is the only combo bound to calendars. Selecting the new one
        // must show its name before the editor is cancelled.
        var box = Ui.All<ComboBox>(Top).Single(c => c.ItemsSource is IEnumerable<Calendar>);
        box.SelectedItem = ((IEnumerable<Calendar>)box.ItemsSource!).Single(c => c.Id == id);
        await Wait(() => Shows(box, name));
        await Press("Abbrechen");

        await PutEvent(anna, id, "Geteilter Termin");
        await Pulled(() => Shows(w, "Geteilter Termin"));
        // Clicking the calendar's name in the sidebar hides its events, and a second click shows
        // them again.
        await Click(w, name);
        await Wait(() => !Shows(w, "Geteilter Termin") && !Svc.IsVisible(id));
        await Click(w, name);
        await Wait(() => Shows(w, "Geteilter Termin"));

        await Gear(w, name);
        Ui.Type(Box(Top, "Benutzername oder E-Mail"), "niemand");
        await Press("Teilen");
        await Wait(() => Ui.Text(Top, "Diese Person benutzt DateRail noch nicht (Benutzername oder E-Mail prüfen).") != null);
        await Press("OK");
        Ui.Type(Box(Top, "Benutzername oder E-Mail"), "bert");
        await Press("Teilen");
        await Wait(() => Ui.Text(Top, "@bert") != null);
        var bert = await Session.DeviceAsync("bert");
        // A share made this way gives bert read access.
        Assert.Equal("read", Cal(bert.Store)?.Access);
        await Press("Freigabe entfernen");
        await Wait(() => Ui.Text(Top, "@bert") == null);
        await AtServer(bert, s => Cal(s) == null);

        // The dialog's only toggle publishes the calendar; its link appears in a text box ending
        // in .ics. Once the toggle is off, the link disappears and the same URL answers 404.
        Ui.All<ToggleSwitch>(Top).Single().IsChecked = true;
        var url = await Ui.Until(() => Ui.All<TextBox>(Top).FirstOrDefault(t => t.Text?.EndsWith(".ics") == true)?.Text);
        var ics = await Http.GetStringAsync(url);
        Assert.Contains("Geteilter Termin", ics);
        Ui.All<ToggleSwitch>(Top).Single().IsChecked = false;
        await Wait(() => !Ui.All<TextBox>(Top).Any(t => t.Text == url));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await Http.GetAsync(url)).StatusCode);

        await Press("Kalender löschen");
        await Press("Löschen");
        await Wait(() => !DialogHost.Instance.HasOpenDialog && Ui.Button(w, name) == null);
        await AtServer(anna, s => Cal(s) == null);
    }

    [AvaloniaFact]
    public async Task IcsImportAndExport()
    {
        var w = await Session.OpenAsync();
        var anna = await Session.DeviceAsync("anna");
        var name = "Import-" + Guid.NewGuid().ToString("N")[..6];
        var title = name + " Termin";
        var id = await NewCalendar(w, anna, name);
        // Exports land in the cache folder under the calendar's name or the event's title plus
        // ".ics".
        string Exported(string file) => File.ReadAllText(Path.Combine(Harness.Root, "cache", file + ".ics"));

        await Gear(w, name);
        await Press("Importieren");
        await Wait(() => Shows(w, "Importieren ist hier nicht möglich."));
        // Headless has no file picker: the text goes to CalendarService.Import as the dialog's ImportAsync hands it on.
        var t = DateTime.Today.AddHours(14);
        // The times have no "Z", so they are local: 14:00 today gives a DTSTART ending in T140000.
        // Import returns the number of events taken, here 1.
        Assert.Equal(1, Svc.Import($"BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:{name}\r\nDTSTART:{t:yyyyMMdd'T'HHmmss}\r\n"
            + $"DTEND:{t.AddHours(1):yyyyMMdd'T'HHmmss}\r\nSUMMARY:{title}\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n", Svc.Store.FindCalendar(id)!));
        await Wait(() => Shows(w, title));
        await AtServer(anna, s => s.Events.Any(e => e.Title == title && e.CalendarId == id));

        // Headless has no save dialog: ExportIcsAsync leaves the file it writes in the cache folder.
        await Press("Exportieren");
        await Wait(() => Shows(w, "Exportieren ist hier nicht möglich."));
        Assert.Contains("SUMMARY:" + title, Exported(name));
        await Press("Abbrechen");

        // An event block is found by a tooltip starting with its title. Tapping it opens the event
        // dialog that holds "Als .ics teilen".
        Ui.Tap(w, await Ui.Until(() => Ui.All<Border>(w).FirstOrDefault(b => ToolTip.GetTip(b) is string s && s.StartsWith(title))));
        await Press("Als .ics teilen");
        await Wait(() => Shows(w, "Exportieren ist hier nicht möglich.") && File.Exists(Path.Combine(Harness.Root, "cache", title + ".ics")));
        Assert.Contains("SUMMARY:" + title, Exported(title));
        // Deletes the test calendar directly through the API.
        await anna.Api.DeleteCalendarAsync(id);
    }

    [AvaloniaFact]
    public async Task SubscribeRefreshRemove()
    {
        var w = await Session.OpenAsync();
        var name = "Abo-" + Guid.NewGuid().ToString("N")[..6];
        // The feed file goes into the static folder, which the test expects Harness.Server to
        // serve under its file name.
        var file = Path.Combine(Harness.Root, "static", name + ".ics");
        var t = DateTime.Today.AddHours(16);
        void Feed(string title) => File.WriteAllText(file, $"BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:{name}\r\nDTSTART:{t:yyyyMMdd'T'HHmmss}\r\n"
            + $"DTEND:{t.AddHours(1):yyyyMMdd'T'HHmmss}\r\nSUMMARY:{title}\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
        async Task Subscribe(string url)
        {
            await Click(w, "Kalender abonnieren (iCalendar-Adresse)");
            Ui.Type(Box(Top, "https://… oder webcal://…"), url);
            Ui.Type(Box(Top, "Name (optional)"), name);
            await Press("Abonnieren");
        }
        Feed(name + " alt");

        // A missing file gives an error dialog. After OK and cancel, no sidebar entry may exist.
        await Subscribe(Harness.Server + "/fehlt.ics");
        await Wait(() => Shows(Top, "Der Kalender konnte nicht geladen werden: "));
        await Press("OK");
        await Press("Abbrechen");
        Assert.Null(Ui.Button(w, name));

        await Subscribe(Harness.Server + "/" + name + ".ics");
        var block = await Ui.Until(() => Ui.All<Border>(w).FirstOrDefault(b => ToolTip.GetTip(b) is string s && s.StartsWith(name + " alt")));
        Ui.Tap(w, block);
        await Wait(() => Ui.Text(Top, name + " alt") != null);
        // Events from a subscription open read-only, without Bearbeiten or Löschen.
        Assert.Null(Ui.Button(Top, "Bearbeiten"));
        Assert.Null(Ui.Button(Top, "Löschen"));
        await Press("Schließen");

        // The feed is rewritten before "Jetzt aktualisieren", so the new title must replace the
        // old one.
        Feed(name + " neu");
        await Gear(w, name);
        await Press("Jetzt aktualisieren");
        await Wait(() => Shows(w, name + " neu") && !Shows(w, name + " alt"));
        await Press("Abo entfernen");
        await Press("Entfernen");
        await Wait(() => !DialogHost.Instance.HasOpenDialog && Ui.Button(w, name) == null && !Shows(w, name));
    }

    [AvaloniaFact]
    public async Task HolidayRegions()
    {
        var w = await Session.OpenAsync();
        try
        {
            Ui.Tap(w, Ui.All<RadioButton>(w).Single(r => r.Content as string == "Monat"));
            // Targets this year's November, or next year's when today is in December, so only
            // "Weiter" is ever needed.
            var nov = new DateTime(DateTime.Today.Month < 12 ? DateTime.Today.Year : DateTime.Today.Year + 1, 11, 1);
            while (Ui.Text(w, Format.MonthYear(nov)) == null) await Click(w, "Weiter");
            // Allerheiligen must show only with Bayern and Buß- und Bettag only with Sachsen; with
            // "Aus" neither shows.
            Task Holidays(bool by, bool sn) => Wait(() => Shows(w, "Allerheiligen") == by && Shows(w, "Buß- und Bettag") == sn);

            await Gear(w, "Feiertage");
            Pick("Bayern");
            await Holidays(true, false);
            await Press("Schließen");

            await Click(w, "Einstellungen");
            Pick("Sachsen");
            await Holidays(false, true);
            Pick("Aus");
            await Holidays(false, false);
            await Press("Schließen");
        }
        finally
        {
            // Sets the defaults rather than the values from before the test.
            DateRailApp.Settings.HolidayRegion = "DE";
            DateRailApp.Settings.View = "Woche";
            DateRailApp.Settings.Save();
        }
    }

    [AvaloniaFact]
    public async Task FamiliesCreateJoinManageLeaveDelete()
    {
        var w = await Session.OpenAsync();
        var user = "fam" + Guid.NewGuid().ToString("N")[..6];
        var member = await Session.DeviceAsync(user);
        var who = member.Store.Me!.Display;
        var name = "Familie-" + user;
        // The invite code is the one selectable text with font size 32.
        string Code() => Ui.All<SelectableTextBlock>(Top).Single(t => t.FontSize == 32).Text!;
        async Task Input(string text, string ok) { Ui.Type(await Ui.Until(() => Ui.All<TextBox>(Top).SingleOrDefault()), text); await Press(ok); }

        await Click(w, "Familien verwalten");
        await Press("Familie gründen");
        await Input(name, "Gründen");
        await Press("Code kopieren");
        var code = await TopLevel.GetTopLevel(w)!.Clipboard!.TryGetTextAsync();
        Assert.Equal(Code(), code);
        // The member joins through the API. The app then has to pull until the family has two
        // members and its button is listed.
        var fid = (await member.Api.JoinFamilyAsync(code!)).Id;
        await Pulled(() => Svc.Store.Families.Single(f => f.Id == fid).Members.Count == 2 && Ui.Button(w, name) != null);
        await Press("Zurück");
        await Press(name);

        await Press("Umbenennen");
        await Input(name + "!", "OK");
        await Press("Neuer Code");
        await Press("Neuen Code erzeugen");
        await Wait(() => Code() != code);
        // The rename must also reach the family's calendar, and the member must see the new invite
        // code.
        await AtServer(member, s => s.Families.Any(f => f.Name == name + "!" && f.InviteCode == Code()) && s.Calendars.Any(c => c.FamilyId == fid && c.Name == name + "!"));
        await Press("Zum Verwalter machen");
        // After promotion every member is an admin; after demotion exactly one is left.
        await AtServer(member, s => s.Families.Single(f => f.Id == fid).Members.All(m => m.IsAdmin));
        await Press("Zum Mitglied machen");
        await AtServer(member, s => s.Families.Single(f => f.Id == fid).Members.Count(m => m.IsAdmin) == 1);

        var cal = member.Store.DefaultCalendar!.Clone();
        await PutEvent(member, cal.Id, user + " Termin");
        // The member changes FamilyShare through the API. "busy" shows blocks labelled "Belegt"
        // without the title and marks the member's row "nur frei/belegt", "full" shows titles, and
        // "none" removes the row.
        async Task Share(string how) { cal.FamilyShare = how; await member.Api.PutCalendarAsync(cal); }
        await Share("none");
        await Share("busy");
        await Pulled(() => Ui.Button(w, who) is { } row && Ui.Text(row, "nur frei/belegt") != null && Shows(w, "Belegt") && !Shows(w, user));
        await Share("full");
        await Pulled(() => Shows(w, user + " Termin") && !Shows(w, "Belegt"));
        await Share("none");
        await Pulled(() => Ui.Button(w, who) == null && !Shows(w, user));
        await Share("full");
        await Pulled(() => Shows(w, user + " Termin"));

        var mine = Svc.Store.DefaultCalendar!.Id;
        // Sets Anna's own visibility for the family. The member then sees her calendar with "busy"
        // access, or not at all, which the null access stands for.
        foreach (var (label, access) in new[] { ("Nur frei/belegt", "busy"), ("Nicht freigeben", null) })
        {
            await Press("Zurück");
            await Press("Sichtbarkeit meiner Termine");
            Pick(label);
            await Press("Speichern");
            await AtServer(member, s => s.FindCalendar(mine)?.Access == access);
            await Press(name + "!");
        }

        await Press("Aus der Familie entfernen");
        await Press("Entfernen");
        // Once removed, the member's store lists no family with that id.
        await AtServer(member, s => s.Families.All(f => f.Id != fid));
        await Pulled(() => Ui.Button(w, who) == null && !Shows(w, user));

        var other = await member.Api.CreateFamilyAsync(Guid.NewGuid().ToString("D"), name + "?");
        await Press("Zurück");
        await Press("Familie beitreten");
        await Input("AAAA-AAAA", "Beitreten");
        await Wait(() => Ui.Text(Top, "Der Einladungscode ist ungültig.") != null);
        await Press("OK");
        await Press("Familie beitreten");
        // The real code is typed in lower case with a space for the dash, so "ABCD-EFGH" becomes
        // "abcd efgh"; joining must still succeed.
        await Input(other.InviteCode.ToLowerInvariant().Replace("-", " "), "Beitreten");
        await Wait(() => Ui.Text(Top, name + "?") != null && Ui.Button(w, name + "?") != null);
        await Press("Familie verlassen");
        await Press("Verlassen");
        // After Anna leaves, the member's only family has just the member left.
        await AtServer(member, s => s.Families.Single().Members.Count == 1);
        await Pulled(() => Ui.Button(w, name + "?") == null);

        await Press(name + "!");
        await Press("Familie löschen");
        await Press("Endgültig löschen");
        await Pulled(() => Svc.Store.Families.All(f => f.Id != fid) && Ui.Button(w, name) == null && Ui.Text(Top, "Familie gründen") != null);
        // Once the family is deleted, the member's rename call fails with 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => member.Api.RenameFamilyAsync(fid, "x"))).Status);
    }
}
