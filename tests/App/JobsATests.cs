#pragma warning disable xUnit1051 // calls against the local stand-in; no test cancellation needed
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
using DateRail.Core.Time;
using Peldevio.Ui;

namespace DateRail.Tests.App;

public class JobsATests
{
    static CalendarService Svc => CalendarService.Instance;

    static Task<Button> Btn(Visual root, string text) => Ui.Until(() => Ui.Button(root, text));

    /// <summary>A button of the topmost dialog.</summary>
    static Task<Button> InTop(string text) => Ui.Until(() =>
        DialogHost.Instance.Children.OfType<Grid>().LastOrDefault() is { } top ? Ui.Button(top, text) : null);

    static bool Shows(Visual root, string text) => Ui.All<TextBlock>(root).Any(t => t.Text?.StartsWith(text) == true);

    static Task Until(Func<bool> probe, double seconds = 30) => Ui.Until(() => probe() ? "" : null, seconds);

    static Button SyncButton(Visual w) => Ui.All<Button>(w).First(b => ToolTip.GetTip(b) is string t
        && (t.Contains("bgleich") || t.Contains("bgegl") || t.Contains("Änderung")));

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

    /// <summary>The desktop platform with a browser that never answers.</summary>
    sealed class NoBrowser : DesktopPlatform
    {
        public string? Opened;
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
        Ui.Click(await InTop("Abmelden"));
        Ui.Click(await InTop("Abmelden"));
        var signIn = await Btn(w, "Mit GalvoVel-Konto anmelden");
        Assert.False(Svc.IsSignedIn);
        Assert.Null(Svc.Store.Me);
        Assert.Null(Svc.Store.FindCalendar(cal));
        Assert.DoesNotContain(cal, File.ReadAllText(Path.Combine(Harness.Root, "data", "kalender.json")));

        var browser = new NoBrowser();
        var platform = Platform.Current;
        Platform.Current = browser;
        try
        {
            Ui.Click(signIn);
            await Ui.Until(() => browser.Opened);
            Ui.Click(await Btn(w, "Abbrechen"));
            await Ui.Until(() => Ui.Text(w, "Anmeldung abgebrochen."));
        }
        finally { Platform.Current = platform; }
        Assert.False(Svc.IsSignedIn);

        Ui.Click(signIn);
        await Until(() => Ui.Button(w, "Mit GalvoVel-Konto anmelden") == null);
        Assert.Single(Ui.All<TimeGridView>(w));
        Assert.Equal("anna", Svc.AccountUser);
        await Until(() => Svc.Store.DefaultCalendar?.Id == cal);
    }

    [AvaloniaFact]
    public async Task SyncPushesPullsAndKeepsChangeWhileServerIsDown()
    {
        var w = await Session.OpenAsync();
        var (bob, bobStore) = await Session.DeviceAsync("bob");
        var shared = bobStore.DefaultCalendar!.Id;
        await bob.ShareCalendarAsync(shared, "anna", "write");
        var theirs = await bob.PutEventAsync(Ev(shared, "Bobs Termin", DateTime.Today.AddHours(10)), null, default);
        var mine = Ev(Svc.Store.DefaultCalendar!.Id, "Annas Termin", DateTime.Today.AddHours(12));
        try
        {
            await ClickSync(w, mine);
            await Until(() => Shows(w, "Abgeglichen."));
            await Until(() => Shows(Ui.All<TimeGridView>(w).Single(), "Bobs Termin"));
            var (api, store) = await Session.DeviceAsync("anna");
            Assert.Contains(store.Events, e => e.Id == mine.Id);

            var edit = Svc.Store.FindEvent(mine.Id)!.Clone();
            edit.Title = "Offline geändert";
            Harness.Down = true;
            try
            {
                await ClickSync(w, edit);
                await Until(() => Shows(w, "Keine Verbindung zum Kalender-Server"));
                Assert.Equal(1, Svc.Store.PendingCount);
                await Until(() => ToolTip.GetTip(SyncButton(w)) as string == "Offline – 1 Änderung(en) warten. Klicken zum erneuten Versuch.");
            }
            finally { Harness.Down = false; }
            await ClickSync(w);
            await Until(() => Svc.Store.PendingCount == 0 && !Svc.Syncing);
            await store.SyncAsync(api);
            Assert.Equal("Offline geändert", store.FindEvent(mine.Id)!.Title);
        }
        finally
        {
            await bob.UnshareCalendarAsync(shared, Svc.Store.Me!.Id);
            await bob.DeleteEventAsync(theirs.Id, default);
            Svc.Store.DeleteEvent(mine.Id);
            await Svc.SyncNowAsync();
        }
    }
}
