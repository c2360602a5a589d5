using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using DateRail.App;
using DateRail.App.Services;
using DateRail.App.Views;
using DateRail.Core.Model;
using DateRail.Core.Recurrence;
using DateRail.Core.Sync;
using DateRail.Core.Time;
using Peldevio.Ui;

namespace DateRail.Tests.App;

public class JobsCTests
{
    static CalendarService Svc => CalendarService.Instance;
    static (ApiClient Api, CalendarStore Store)? _anna;

    /// <summary>Anna's events as the server has them, once one matches.</summary>
    static async Task<CalEvent> AtServer(Func<CalEvent, bool> match)
    {
        var (api, store) = _anna ??= await Session.DeviceAsync("anna");
        for (var end = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(100))
        {
            Ui.Pump();
            await store.SyncAsync(api);
            if (store.Events.FirstOrDefault(match) is { } e) return e;
            if (DateTime.UtcNow > end) throw new TimeoutException("Nicht am Server.");
        }
    }

    static Point At(Visual c, double x, double y, Visual w) => c.TranslatePoint(new Point(x, y), w)!.Value;

    static CalEvent NewEvent(string title, DateTime start, string rrule = "")
    {
        var e = new CalEvent { Id = CalEvent.NewId(), CalendarId = Svc.Store.DefaultCalendar!.Id, Title = title, Access = "write", Rrule = rrule };
        e.SetTimed(start, start.AddHours(1), Tz.LocalId);
        Svc.SaveEvent(e);
        return e;
    }

    static Task<Border> Block(Window w, string id, DateTime day) => Ui.Until(() => Ui.All<Border>(w)
        .FirstOrDefault(b => b.Tag is Occurrence o && o.Event.Id == id && o.Start.Date == day));

    /// <summary>Presses at (x, y) in the block, drags by (dx, dy) and lets go.</summary>
    static void Drag(Window w, Border b, double x, double y, double dx, double dy)
    {
        ToolTip.SetServiceEnabled(w, false);
        Ui.Pump();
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
        var dir = grid.DayList[^1] == today ? -1 : 1;
        var block = await Block(w, one.Id, today);
        var cw = ((Control)block.Parent!).Bounds.Width / grid.DayList.Count;

        Drag(w, block, block.Width / 2, 10, dir * cw, 3 * hh);
        var to = today.AddDays(dir).AddHours(13);
        await AtServer(e => e.Id == one.Id && Tz.ToDisplay(e.Start) == to && Tz.ToDisplay(e.End) == to.AddHours(1));

        block = await Block(w, one.Id, to.Date);
        Drag(w, block, block.Width / 2, block.Height - 3, 0, hh / 2);
        Assert.Equal(to.AddMinutes(90), Tz.ToDisplay(Svc.Store.Events.Single(e => e.Id == one.Id).End));
        await AtServer(e => e.Id == one.Id && Tz.ToDisplay(e.Start) == to && Tz.ToDisplay(e.End) == to.AddMinutes(90));

        block = await Block(w, series.Id, today);
        Drag(w, block, block.Width / 2, 10, 0, hh);
        var host = DialogHost.Instance;
        await Ui.Until(() => Ui.Text(host, "Wiederkehrenden Termin verschieben"));
        Ui.Click(Ui.Button(host, "OK")!);
        var moved = await AtServer(e => e.RecurringEventId == series.Id);
        Assert.Equal(today.AddHours(16), Tz.ToDisplay(moved.Start));
        Assert.Equal(today.AddDays(-7).AddHours(15), Tz.ToDisplay(Svc.Store.Events.Single(e => e.Id == series.Id).Start));
    }
}
