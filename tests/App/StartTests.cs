/*
 * Signs in through the login screen and checks that the window lands in the week time grid with
 * the default calendar's name shown and no sign-in button left.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DateRail.App.Services;
using DateRail.App.Views;

namespace DateRail.Tests.App;

public class StartTests
{
    [AvaloniaFact]
    public async Task SignInLeadsToWeekWithDefaultCalendar()
    {
        var window = await Session.OpenAsync();
        var svc = CalendarService.Instance;
        var cal = svc.Store.DefaultCalendar!;
        await Ui.Until(() => Ui.Text(window, svc.NameOf(cal)));
        Assert.Single(Ui.All<TimeGridView>(window));
        Assert.True(Ui.All<RadioButton>(window).Single(r => r.Content as string == "Woche").IsChecked);
        Assert.Null(Ui.Button(window, "Mit GalvoVel-Konto anmelden"));
    }
}
