/*
 * Draws one calendar month as a stack of week rows. Render finds the first shown day (the week
 * start on or before the 1st) and works out how many weeks cover the month. It builds a weekday
 * header and an optional week-number column, then fetches occurrences once for the whole visible
 * range and gives each WeekRow only those touching its seven days. A WeekRow lays out its content
 * only after layout has given it a size: day cells first, then event chips packed into lanes, then
 * a per-day "+n" button for chips that do not fit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DateRail.App.Services;
using DateRail.Core.Recurrence;

namespace DateRail.App.Views;

public sealed class MonthView : CalView
{
    private const double DayHeader = 24, ChipHeight = 19, ChipGap = 2;
    private DateTime _first;
    private readonly Grid _root = new() { RowDefinitions = new("Auto,*") };
    private readonly Grid _head = new(), _weeks = new();

    public MonthView(ICalHost host) : base(host)
    {
        _root.Children.Add(_head);
        Grid.SetRow(_weeks, 1);
        _root.Children.Add(_weeks);
        Content = _root;
    }

    public override string Title => Format.MonthYear(Anchor);

    /// <summary>
    /// Moving to the 1st before adding months stops the day from drifting, e.g. Jan 31 plus one
    /// month would otherwise clamp to Feb 28 and then stay on the 28th.
    /// </summary>
    public override DateTime Step(DateTime anchor, int direction)
        => new DateTime(anchor.Year, anchor.Month, 1).AddMonths(direction);

    private bool ShowWeekNumbers => Settings.ShowWeekNumbers;

    public override void Render()
    {
        var first = new DateTime(Anchor.Year, Anchor.Month, 1);
        _first = Format.StartOfWeek(first, Settings.WeekStart);
        // Worked example: a 31-day month starting on a Wednesday, with weeks starting on Monday,
        // has _first two days earlier, so the span is 33 days, 33/7 = 4.71, which rounds up to 5
        // rows.
        int weeks = (int)Math.Ceiling((first.AddMonths(1) - _first).TotalDays / 7.0);
        // The header and each row both add the same 28-pixel column, so the seven day columns stay
        // aligned whether or not week numbers are shown.
        string wk = ShowWeekNumbers ? "28," : "";
        string cols = wk + string.Join(",", Enumerable.Repeat("*", 7));

        _head.Children.Clear();
        _head.ColumnDefinitions = new(cols);
        int off = ShowWeekNumbers ? 1 : 0; // Column shift: header gets a spacer cell
        for (int d = 0; d < 7; d++)
        {
            var t = new TextBlock { Text = Format.WeekdayShort(_first.AddDays(d).DayOfWeek).ToUpperInvariant(),
                FontSize = 11, Classes = { "dim" }, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6) };
            Grid.SetColumn(t, d + off);
            _head.Children.Add(t);
        }

        _weeks.Children.Clear();
        _weeks.RowDefinitions = new(string.Join(",", Enumerable.Repeat("*", weeks)));
        // The range end is _first plus whole weeks, so the query also covers the trailing days of
        // the next month.
        var all = Svc.Occurrences(_first, _first.AddDays(weeks * 7));
        for (int w = 0; w < weeks; w++)
        {
            var start = _first.AddDays(w * 7);
            var row = new Grid { ColumnDefinitions = new(ShowWeekNumbers ? "28,*" : "*") };
            if (ShowWeekNumbers)
            {
                var wn = new TextBlock { Text = Format.IsoWeek(start).ToString(),
                    FontSize = 10.5, Classes = { "mute" }, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 6, 0, 0) };
                row.Children.Add(wn);
            }
            // An occurrence is kept if it starts before the week ends and either ends after the
            // week starts or has zero length and starts inside the week; without the second case,
            // a zero-length item at the week's first midnight would fail End > start and be
            // dropped.
            var cells = new WeekRow(this, start, first.Month,
                all.Where(o => o.Start < start.AddDays(7) && (o.End > start || (o.End == o.Start && o.Start >= start))).ToList());
            Grid.SetColumn(cells, ShowWeekNumbers ? 1 : 0);
            row.Children.Add(cells);
            Grid.SetRow(row, w);
            _weeks.Children.Add(row);
        }
    }

    /// <summary>One week: 7 day cells + multi-day lanes + "+n" buttons for days with overflow.</summary>
    private sealed class WeekRow : Canvas
    {
        private readonly MonthView _view;
        private readonly DateTime _start;
        private readonly int _month;
        private readonly List<Occurrence> _items;
        private Size _built;

        public WeekRow(MonthView view, DateTime start, int month, List<Occurrence> items)
        {
            _view = view; _start = start; _month = month; _items = items;
            ClipToBounds = true;
            Background = Brushes.Transparent;
            // Week rows only know their real size after layout — rebuild then.
            SizeChanged += (_, e) => { if (Math.Abs(e.NewSize.Height - _built.Height) > 0.5 || Math.Abs(e.NewSize.Width - _built.Width) > 0.5) Build(); };
        }

        private void Build()
        {
            // The size is recorded before the early return, so a zero size is not rebuilt again
            // until the size really changes.
            _built = Bounds.Size;
            Children.Clear();
            double cw = Bounds.Width / 7, h = Bounds.Height;
            if (cw <= 0 || h <= 0) return;
            // Capacity adapts to the actual (proportionally divided) week height.
            int maxLanes = Math.Max(0, (int)((h - DayHeader - ChipGap) / (ChipHeight + ChipGap)));
            for (int i = 0; i < 7; i++) AddCell(i, cw, h);

            var lanes = new List<bool[]>();
            var overflow = new int[7];
            // Multi-day items come first, then earlier starts, then longer durations, so wide bars
            // claim the top lanes before single-day chips.
            foreach (var o in _items.OrderByDescending(o => o.SpansDays).ThenBy(o => o.Start).ThenByDescending(o => o.End - o.Start))
            {
                // Day indices are clipped to 0..6, so an occurrence crossing the week edge is
                // drawn only across its part in this week.
                int s = Math.Max(0, (o.FirstDay.ToDateTime(TimeOnly.MinValue) - _start).Days);
                int e = Math.Min(6, (o.LastDay.ToDateTime(TimeOnly.MinValue) - _start).Days);
                if (e < s) continue;
                // First fit: the first lane whose days s..e are all free. A lane is marked even
                // when its chip is hidden, so later items still stack below it.
                int lane = lanes.FindIndex(l => Enumerable.Range(s, e - s + 1).All(i => !l[i]));
                if (lane < 0) { lanes.Add(new bool[7]); lane = lanes.Count - 1; }
                for (int i = s; i <= e; i++) lanes[lane][i] = true;
                // The last visible lane is kept for the "+n" button. A chip there is shown only if
                // no other overlapping item sorts after it; lanes at or past maxLanes always count
                // as overflow. With maxLanes 3, lanes 0 and 1 always show.
                if (lane >= maxLanes - 1 && _items.Count > 0 &&
                    !(lane < maxLanes && !_items.Any(x => !ReferenceEquals(x, o) && Overlap(x, s, e) && Later(x, o))))
                { for (int i = s; i <= e; i++) overflow[i]++; continue; }

                var chip = _view.Chip(o, showTime: true, ChipHeight);
                // Width spans the covered columns, less 4, and the left offset of 2 leaves a
                // 2-pixel gap on each side.
                chip.Width = (e - s + 1) * cw - 4;
                SetLeft(chip, s * cw + 2);
                SetTop(chip, DayHeader + lane * (ChipHeight + ChipGap));
                Children.Add(chip);
            }

            for (int i = 0; i < 7; i++)
                if (overflow[i] > 0)
                {
                    var day = _start.AddDays(i);
                    var more = new Button { Content = $"+{overflow[i]} weitere", FontSize = 11.5,
                        Padding = new Thickness(6, 0), Height = ChipHeight, Classes = { "tool" } };
                    more.Click += (_, _) => _view.Host.ShowDay(day);
                    SetLeft(more, i * cw + 2);
                    // The button takes the slot of the reserved last lane; when maxLanes is 0 it
                    // sits directly under the day header.
                    SetTop(more, DayHeader + Math.Max(0, maxLanes - 1) * (ChipHeight + ChipGap));
                    Children.Add(more);
                }
        }

        private bool Overlap(Occurrence x, int s, int e)
        {
            // Clipping matches Build, so the inclusive day ranges are compared on the same 0..6
            // scale.
            int xs = Math.Max(0, (x.FirstDay.ToDateTime(TimeOnly.MinValue) - _start).Days);
            int xe = Math.Min(6, (x.LastDay.ToDateTime(TimeOnly.MinValue) - _start).Days);
            return xs <= e && xe >= s;
        }

        private bool Later(Occurrence x, Occurrence o)
        {
            // Matches the sort order in Build: single-day items come after multi-day ones, then
            // later starts, then shorter durations; identical keys count as not later.
            if (x.SpansDays != o.SpansDays) return !x.SpansDays;
            int c = x.Start.CompareTo(o.Start);
            return c > 0 || (c == 0 && x.End - x.Start < o.End - o.Start);
        }

        private void AddCell(int i, double cw, double h)
        {
            var day = _start.AddDays(i);
            bool today = day == DateTime.Today;
            // The first column has no left border and every cell has a top border. Days outside
            // the displayed month get a faint dark tint.
            var cell = new Border { Width = cw, Height = h,
                BorderThickness = new Thickness(i == 0 ? 0 : 1, 1, 0, 0),
                Background = day.Month == _month ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(16, 0, 0, 0)) };
            cell.Bind(Border.BorderBrushProperty, cell.GetResourceObservable("Line"));
            var num = new Border { Height = 20, MinWidth = 20, CornerRadius = new CornerRadius(10),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0), Padding = new Thickness(5, 0), Child = new TextBlock
                {
                    Text = day.Day == 1 ? day.ToString("d. MMM", Format.De) : day.Day.ToString(),
                    FontSize = 12, FontWeight = today ? FontWeight.Bold : FontWeight.Normal,
                    VerticalAlignment = VerticalAlignment.Center
                }, Cursor = new Cursor(StandardCursorType.Hand) };
            var numText = (TextBlock)num.Child!;
            if (today)
            {
                num.Bind(Border.BackgroundProperty, num.GetResourceObservable("Accent"));
                numText.Bind(TextBlock.ForegroundProperty, num.GetResourceObservable("OnAccent"));
            }
            else
            {
                numText.Bind(TextBlock.ForegroundProperty, num.GetResourceObservable(day.Month == _month ? "Text" : "TextMute"));
            }
            // Marking the event handled makes the cell handler below return early, so clicking the
            // number never also creates an entry.
            num.PointerReleased += (_, e) => { e.Handled = true; _view.Host.ShowDay(day); }; // day number switches, never creates
            cell.Child = num; // accent drawn first (clicks stay in the row), chips later (always on top)
            // Only a left-button release that nothing has handled creates an all-day entry for
            // that day.
            cell.PointerReleased += (_, e) =>
            { if (e.Handled || e.InitialPressMouseButton != MouseButton.Left) return;
              _view.Host.CreateAt(day, allDay: true); };
            SetLeft(cell, i * cw);
            Children.Add(cell);
        }
    }
}
