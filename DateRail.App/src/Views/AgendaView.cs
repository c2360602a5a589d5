/*
 * Builds a scrollable agenda of occurrences, with one row per day holding a clickable date column
 * and a stack of event buttons. It has two modes. In rolling mode it lists everything from Anchor
 * across the next _days days, fetched from Svc. In fixed mode it shows a caller-supplied list set
 * through SetFixed. Render rebuilds the whole Content each time, and the load-more button widens
 * the window and renders again. Clicks hand off to the host: a date opens ShowDay and an event
 * opens OpenOccurrence.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DateRail.App.Services;
using DateRail.Core.Recurrence;
using Peldevio.Ui;

namespace DateRail.App.Views;

/// <summary>
/// Upcoming events listed day by day — phone-calendar feel, and far kinder
/// to desktop screens than forced 24-hour grids.
/// </summary>
public sealed class AgendaView : CalView
{
    /// <summary>
    /// Length of the rolling window in days. It grows by 60 per "load more" click, and nothing in
    /// this class shrinks it again.
    /// </summary>
    private int _days = 45;

    public AgendaView(ICalHost host) : base(host) { }
    public override string Title => _fixed == null ? "Ab " + Format.DayShort(Anchor) : _fixedTitle;
    /// <summary>
    /// Paging moves the anchor by one week, independent of how many days are currently loaded.
    /// </summary>
    public override DateTime Step(DateTime anchor, int direction) => anchor.AddDays(direction * 7);

    public override void Render()
    {
        // In fixed mode the list is used exactly as given, with no date filtering.
        List<Occurrence> all = _fixed ?? Svc.Occurrences(Anchor, Anchor.AddDays(_days));
        StackPanel list = new() { Spacing = 0, Margin = new Thickness(12, 8, 12, 80), MaxWidth = 900 };

        if (all.Count == 0)
            list.Children.Add(new TextBlock { Text = _fixed != null ? "Nichts gefunden." : "Keine Termine in den nächsten Wochen.",
                Classes = { "dim" }, Margin = new Thickness(8, 30), HorizontalAlignment = HorizontalAlignment.Center });

        // In rolling mode, an occurrence that began before Anchor (for example one running from
        // the previous evening into today) is filed under Anchor's day so it appears at the top.
        // Fixed results group by their real start date. GroupBy keeps first-appearance order, so
        // the day order follows the input list.
        foreach (IGrouping<DateTime, Occurrence> grp in all.GroupBy(o => o.Start.Date < Anchor && _fixed == null ? Anchor : o.Start.Date))
        {
            DateTime day = grp.Key;
            Grid row = new() { ColumnDefinitions = new ColumnDefinitions("78,*"), Margin = new Thickness(0, 6) };

            StackPanel dateCol = new() { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 0, 0) };
            bool isToday = day == DateTime.Today;
            TextBlock dayNum = new() { Text = day.Day.ToString(), FontSize = 22, FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center };
            // The year replaces the weekday only for days outside the current year.
            TextBlock dayText = new() { Text = day.ToString(day.Year == DateTime.Today.Year ? "ddd, MMM" : "MMM yyyy", Format.De),
                FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
            // Binding to the resource observable rather than reading the brush once lets the
            // colours follow a theme switch without re-rendering.
            dayNum.Bind(TextBlock.ForegroundProperty, dayNum.GetResourceObservable(isToday ? "Accent" : "Text"));
            dayText.Bind(TextBlock.ForegroundProperty, dayText.GetResourceObservable(isToday ? "Accent" : "TextDim"));
            dateCol.Children.Add(dayNum);
            dateCol.Children.Add(dayText);

            Button dayBtn = new() { Content = dateCol, Classes = { "tool" }, VerticalAlignment = VerticalAlignment.Top };
            dayBtn.Click += (_, _) => Host.ShowDay(day);
            row.Children.Add(dayBtn);

            StackPanel items = new() { Spacing = 4 };
            foreach (Occurrence o in grp) items.Children.Add(Item(o));
            Grid.SetColumn(items, 1);
            row.Children.Add(items);

            list.Children.Add(row);
            // The 78-pixel indent matches the date column width, so the divider runs only under
            // the event column.
            Border separator = new() { Height = 1, Margin = new Thickness(78, 0, 0, 0) };
            separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("Line"));
            list.Children.Add(separator);
        }

        if (_fixed == null)
        {
            Button more = UiKit.Ghost("Weitere Termine laden", () => { _days += 60; Render(); });
            more.HorizontalAlignment = HorizontalAlignment.Center;
            more.Margin = new Thickness(0, 14);
            list.Children.Add(more);
        }
        // With horizontal scrolling disabled, the list gets the viewport width, so the ellipsis
        // trimming on long titles can take effect.
        base.Content = new ScrollViewer { Content = list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    private Control Item(Occurrence o)
    {
        (_, _, IBrush stripe, TextDecorationCollection? dec) = Style(o.Event);
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        grid.Children.Add(new Border { Width = 4, CornerRadius = new CornerRadius(2), Background = stripe, Margin = new Thickness(0, 0, 10, 0) });

        StackPanel text = new() { Spacing = 1 };
        text.Children.Add(new TextBlock { Text = Label(o.Event), FontSize = 14.5, FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, TextDecorations = dec });

        // The time text has three cases. All-day events get a fixed label. A same-day event, or
        // one ending exactly at the next midnight (e.g. 22:00–00:00), shows the two times only.
        // Anything longer also names the end day.
        string when;
        if (o.AllDay)
            when = "Ganztägig";
        else if (o.Start.Date == o.End.Date || o.End == o.Start.Date.AddDays(1))
            when = Format.Time(o.Start) + " – " + Format.Time(o.End);
        else
            when = $"{Format.Time(o.Start)} – {Format.DayShort(o.End)} {Format.Time(o.End)}";
        // In fixed mode each line is also prefixed with its start day.
        if (_fixed != null) when = Format.DayShort(o.Start) + " · " + when;

        DateRail.Core.Model.Calendar? cal = Svc.CalendarOf(o.Event);
        // Parts are joined with " · ", and an empty location or an unknown calendar is left out
        // rather than leaving a dangling separator.
        string meta = when + (o.Event.Location.Length > 0 ? " · " + o.Event.Location : "")
                           + (cal != null ? " · " + Svc.NameOf(cal) : "");
        if (o.IsPartOfSeries) meta += " · ↻";
        text.Children.Add(new TextBlock { Text = meta, FontSize = 12, Classes = { "dim" }, TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        Button btn = new() { Content = grid, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Classes = { "row" } };
        btn.Click += (_, _) => Host.OpenOccurrence(o);
        return btn;
    }

    // Search/task results can reuse this list control.
    private List<Occurrence>? _fixed;
    /// <summary>
    /// Passing null returns the view to rolling mode. Either way it re-renders immediately.
    /// </summary>
    public void SetFixed(List<Occurrence>? items, string title = "") { _fixed = items; _fixedTitle = title; Render(); }
    private string _fixedTitle = "";
}
