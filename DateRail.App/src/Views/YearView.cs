/*
 * Shows the anchor year as twelve mini-month calendars in a centred wrap panel, all sharing one
 * busy-day set computed once per render. Clicking any day asks the host to show that day.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using DateRail.Core.Recurrence;

namespace DateRail.App.Views;

/// <summary>Whole year: twelve mini months with load markers — big-calendar overview.</summary>
public sealed class YearView : CalView
{
    public YearView(ICalHost host) : base(host) { }

    public override string Title => Anchor.Year.ToString();
    public override DateTime Step(DateTime anchor, int direction) => anchor.AddYears(direction);

    public override void Render()
    {
        int y = Anchor.Year;
        // One query covers the whole year, from seven days before 1 January to fourteen days after
        // the year ends, and the resulting set is shared by all twelve months.
        HashSet<DateTime> busy = MiniMonth.BusyDays(new DateTime(y, 1, 1).AddDays(-7), new DateTime(y + 1, 1, 1).AddDays(14));
        WrapPanel wrap = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8) };
        for (int m = 1; m <= 12; m++)
        {
            MiniMonth mini = new(navigation: false) { Width = 210, Margin = new Thickness(14, 10) };
            mini.Show(new DateTime(y, m, 1), Anchor, busy);
            // Each mini month forwards its clicked date straight to the host's day view.
            mini.DayClicked += (_, d) => Host.ShowDay(d);
            wrap.Children.Add(mini);
        }
        base.Content = new ScrollViewer { Content = wrap, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }
}
