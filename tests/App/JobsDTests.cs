using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DateRail.App;
using DateRail.App.Services;
using DateRail.Core.Model;
using DateRail.Core.Sync;
using Peldevio.Ui;
using Calendar = DateRail.Core.Model.Calendar;

namespace DateRail.Tests.App;

public class JobsDTests
{
    static readonly HttpClient Http = new();
    static CalendarService Svc => CalendarService.Instance;
    static Control Top => (Control)DialogHost.Instance.Children[^2];

    static Task Wait(Func<bool> c) => Ui.Until(() => c() ? "" : null);
    static bool Shows(Visual root, string text) => Ui.All<TextBlock>(root).Any(t => t.Text?.StartsWith(text) == true);

    static async Task Click(Visual root, string text) { Ui.Click(await Ui.Until(() => Ui.Button(root, text))); Ui.Pump(); }

    /// <summary>Clicks a button of the topmost dialog.</summary>
    static Task Press(string text) => Click(Top, text);

    static TextBox Box(Visual root, string hint) => Ui.All<TextBox>(root).First(t => t.PlaceholderText == hint);

    /// <summary>The gear of a calendar's row in the sidebar.</summary>
    static Task Gear(Visual w, string name) => Click(Ui.Button(w, name)!, "Einstellungen und Freigabe");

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
        await Session.DeviceAsync("bert");
        var name = "Job9-" + Guid.NewGuid().ToString("N")[..6];
        Calendar? Cal(CalendarStore s) => s.Calendars.FirstOrDefault(c => c.Name == name);

        await Click(w, "Neuer Kalender");
        Ui.Type(Box(Top, "Name"), name + "x");
        await Press("Speichern");
        await AtServer(anna, s => s.Calendars.Any(c => c.Name == name + "x"));

        await Gear(w, name + "x");
        Ui.Type(Box(Top, "Name"), name);
        await Click(Top, "Rot");
        await Press("Speichern");
        await AtServer(anna, s => Cal(s)?.Color == "#ef4444");
        var id = Cal(anna.Store)!.Id;

        await PutEvent(anna, id, "Job9 Termin");
        await Svc.SyncNowAsync();
        await Wait(() => Shows(w, "Job9 Termin"));
        await Click(w, name);
        await Wait(() => !Shows(w, "Job9 Termin") && !Svc.IsVisible(id));
        await Click(w, name);
        await Wait(() => Shows(w, "Job9 Termin"));

        await Gear(w, name);
        Ui.Type(Box(Top, "Benutzername oder E-Mail"), "niemand");
        await Press("Teilen");
        await Wait(() => Ui.Text(Top, "Diese Person benutzt DateRail noch nicht (Benutzername oder E-Mail prüfen).") != null);
        await Press("OK");
        Ui.Type(Box(Top, "Benutzername oder E-Mail"), "bert");
        await Press("Teilen");
        await Wait(() => Ui.Text(Top, "@bert") != null);
        var bert = await Session.DeviceAsync("bert");
        Assert.Equal("read", Cal(bert.Store)?.Access);
        await Press("Freigabe entfernen");
        await Wait(() => Ui.Text(Top, "@bert") == null);
        await AtServer(bert, s => Cal(s) == null);

        Ui.All<ToggleSwitch>(Top).Single().IsChecked = true;
        var url = await Ui.Until(() => Ui.All<TextBox>(Top).FirstOrDefault(t => t.Text?.EndsWith(".ics") == true)?.Text);
        var ics = await Http.GetStringAsync(url);
        Assert.Contains("Job9 Termin", ics);
        Ui.All<ToggleSwitch>(Top).Single().IsChecked = false;
        await Wait(() => !Ui.All<TextBox>(Top).Any(t => t.Text == url));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await Http.GetAsync(url)).StatusCode);

        await Press("Kalender löschen");
        await Press("Löschen");
        await Wait(() => !DialogHost.Instance.HasOpenDialog && Ui.Button(w, name) == null);
        await AtServer(anna, s => Cal(s) == null);
    }
}
