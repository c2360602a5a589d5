/*
 * Shows one or more consecutive days as a scrollable time grid: a header of clickable day buttons,
 * an all-day strip where long items are packed into rows, and a 24-hour body built from three
 * layers (hour labels, drawn grid lines with a now marker, and a canvas of event blocks). Render
 * works out the visible days from the anchor and settings, fetches occurrences once and splits
 * them between the strip and the canvas by duration. The nested controls read DayList and
 * HourHeight back from the view, so Render must set _dayList before they measure or draw. Pointer
 * input on the canvas opens, moves, resizes or creates items through the host.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DateRail.App.Services;
using DateRail.Core.Recurrence;
using Peldevio.Ui;

namespace DateRail.App.Views;

/// <summary>
/// Tages-, Mehrtages- und Wochen-Zeitraster. Ganztags-Leiste oben, 24h-Spalten
/// unten, gemeinsamer Scroll. Anlegen und Verschieben per Ziehen,
/// Ctrl+Rad zoomt.
/// </summary>
public sealed class TimeGridView : CalView
{
    /// <summary>
    /// Width in pixels of the hour-label column; the header and all-day grids reuse it as their
    /// first column so their day columns line up with the body.
    /// </summary>
    private const double Gutter = 56;
    /// <summary>
    /// Requested day count; the value 7 switches on week-start alignment, weekend filtering and the
    /// week-number label.
    /// </summary>
    private readonly int _days;
    /// <summary>
    /// Rows are header, all-day strip, then the scroller, which takes the remaining height.
    /// </summary>
    private readonly Grid _root = new() { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
    private readonly Grid _header = new(), _allDay = new() { MinHeight = 6 };
    private readonly ScrollViewer _scroll = new()
    { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    private readonly DayCanvas _canvas;
    private readonly GridLines _lines;
    private readonly HourLabels _hours;
    /// <summary>
    /// Repaints only the grid-line layer once a minute so the now marker moves; it runs only while
    /// the view is attached.
    /// </summary>
    private readonly DispatcherTimer _clock;
    private DateTime _first;
    /// <summary>
    /// Visible days, fewer than _days when weekends are hidden in week mode; the nested controls
    /// index columns by this list.
    /// </summary>
    private List<DateTime> _dayList = [];
    /// <summary>
    /// Makes the automatic scroll to the current time happen only on the first Render, so later
    /// navigation or zoom keeps the user's scroll position.
    /// </summary>
    private bool _scrolledOnce;

    public TimeGridView(ICalHost host, int days) : base(host)
    {
        _days = days;
        _canvas = new DayCanvas(this);
        _lines = new GridLines(this);

        _hours = new HourLabels(this) { Width = Gutter };
        // The lines and the canvas share column 1 and overlap; the canvas is added last, so it
        // sits above the lines and gets the pointer.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions($"{Gutter},*") };
        body.Children.Add(_hours);
        Grid.SetColumn(_lines, 1); body.Children.Add(_lines);
        Grid.SetColumn(_canvas, 1); body.Children.Add(_canvas);
        _scroll.Content = body;

        _root.Children.Add(_header);
        var allDayBorder = new Border
        {
            Child = _allDay,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 2, 0, 4)
        };
        // Bound to the "Line" resource rather than set once, so the separator follows theme
        // changes.
        allDayBorder.Bind(Border.BorderBrushProperty,
            allDayBorder.GetResourceObservable("Line"));
        Grid.SetRow(allDayBorder, 1); _root.Children.Add(allDayBorder);
        Grid.SetRow(_scroll, 2); _root.Children.Add(_scroll);
        Content = _root;

        _clock = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _clock.Tick += (_, _) => _lines.InvalidateVisual();
        AttachedToVisualTree += (_, _) => _clock.Start();
        DetachedFromVisualTree += (_, _) => _clock.Stop();

        // Tunnel routing lets this handler see the wheel before the ScrollViewer does; with Ctrl
        // held it zooms and marks the event handled so nothing scrolls. Each wheel unit changes
        // the hour height by 6 px, clamped to 28..140, e.g. 48 + 1·6 = 54, and the value is saved
        // before redrawing.
        _scroll.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            if ((e.KeyModifiers & KeyModifiers.Control) == 0) return;
            Settings.HourHeight = Math.Clamp(Settings.HourHeight + e.Delta.Y * 6, 28, 140);
            Settings.Save();
            Render();
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    internal double HourHeight => Settings.HourHeight;
    internal IReadOnlyList<DateTime> DayList => _dayList;

    public override string Title
    {
        get
        {
            // Before the first Render there are no days, so the title is empty.
            if (_dayList.Count == 0) return "";
            var a = _dayList[0]; var b = _dayList[^1];
            if (_days == 1) return Format.DayLong(a);
            // Within one month the month and year are shown; across months in one year e.g. "Okt –
            // Nov 2025"; across years both ends carry their year.
            if (a.Month == b.Month) return Format.MonthYear(a);
            return a.Year == b.Year
                ? a.ToString("MMM", Format.De) + " – " + b.ToString("MMM yyyy", Format.De)
                : a.ToString("MMM yyyy", Format.De) + " – " + b.ToString("MMM yyyy", Format.De);
        }
    }

    /// <summary>Um die Zahl der angezeigten Tage vorwärts/rückwärts, in der Wochenansicht um sieben Tage.</summary>
    public override DateTime Step(DateTime anchor, int direction)
        => anchor.AddDays(_days == 7 ? 7 * direction : _days * direction);

    public override void Render()
    {
        // Week mode starts at the configured first weekday; other day counts start directly at the
        // anchor.
        _first = _days == 7 ? Format.StartOfWeek(Anchor, Settings.WeekStart) : Anchor;
        // The weekend filter applies only in week mode, so day views and multi-day views always
        // show every day.
        _dayList = Enumerable.Range(0, _days).Select(i => _first.AddDays(i))
            .Where(d => _days != 7 || Settings.ShowWeekends ||
                        (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday))
            .ToList();
        // The query runs from the first visible day to the day after the last, so the whole last
        // day is covered.
        var items = Svc.Occurrences(_dayList[0], _dayList[^1].AddDays(1));
        BuildHeader();
        // The two filters are complementary, so each occurrence lands in exactly one place:
        // all-day items and anything lasting 24 h or more go to the strip. For example, Mon 10:00
        // to Tue 10:00 is in the strip, while Mon 10:00 to Tue 09:59 goes to the canvas and is
        // split per day there.
        BuildAllDay(items.Where(o => o.AllDay || o.End - o.Start >= TimeSpan.FromHours(24)).ToList());
        _canvas.SetItems(items.Where(o => !o.AllDay && o.End - o.Start < TimeSpan.FromHours(24)).ToList());
        _lines.InvalidateMeasure();
        _lines.InvalidateVisual();
        // The hour column is measured from HourHeight too: without this it keeps its first height after a zoom.
        _hours.InvalidateMeasure();
        // Posted at Loaded priority so the scroll content has been measured before the offset is
        // set.
        if (!_scrolledOnce) { _scrolledOnce = true; Dispatcher.UIThread.Post(ScrollToNow, DispatcherPriority.Loaded); }
    }

    public override void ScrollToNow()
    {
        // With today visible, the top edge is two hours before now, floored at 0; otherwise 07:30.
        // At 09:30 the target is 7.5 h, i.e. an offset of 7.5 × HourHeight.
        var target = _dayList.Any(d => d == DateTime.Today)
            ? Math.Max(0, DateTime.Now.TimeOfDay.TotalHours - 2)
            : 7.5;
        _scroll.Offset = new Vector(0, target * HourHeight);
    }

    /// <summary>
    /// One gutter column plus one star column per visible day, e.g. five days give "56,*,*,*,*,*".
    /// </summary>
    private ColumnDefinitions DayColumns()
        => new($"{Gutter}" + string.Concat(Enumerable.Repeat(",*", _dayList.Count)));

    private void BuildHeader()
    {
        _header.Children.Clear();
        _header.ColumnDefinitions = DayColumns();
        // The week label uses the first visible day and sits in the gutter column.
        if (Settings.ShowWeekNumbers)
        {
            _header.Children.Add(new TextBlock
            {
                Text = "KW " + Format.IsoWeek(_dayList[0]),
                Classes = { "mute" }, FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
        for (var i = 0; i < _dayList.Count; i++)
        {
            var d = _dayList[i];
            var isToday = d == DateTime.Today;
            var num = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = d.Day.ToString(), FontSize = 19, FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // Today's date number gets an accent circle and matching text colour, both bound to
            // theme resources.
            if (isToday)
            {
                num.Bind(Border.BackgroundProperty, num.GetResourceObservable("Accent"));
                var t = (TextBlock)num.Child!;
                t.Bind(TextBlock.ForegroundProperty, num.GetResourceObservable("OnAccent"));
            }
            var weekday = new TextBlock
            {
                Text = Format.WeekdayShort(d.DayOfWeek).ToUpperInvariant(),
                FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center
            };
            weekday.Bind(TextBlock.ForegroundProperty,
                weekday.GetResourceObservable(isToday ? "Accent" : "TextDim"));
            var sp = new StackPanel
            {
                Spacing = 2, Margin = new Thickness(0, 6, 0, 6),
                Children =
                {
                    weekday,
                    num
                }
            };
            var b = new Button
            {
                Content = sp, Classes = { "tool" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            ToolTip.SetTip(b, Format.DayLong(d));
            var day = d;
            b.Click += (_, _) => Host.ShowDay(day);
            // Offset by one because column 0 is the gutter.
            Grid.SetColumn(b, i + 1);
            _header.Children.Add(b);
        }
    }

    /// <summary>
    /// Packs all-day items into rows greedily: each chip takes the first row whose cells are free
    /// across its span of visible days, otherwise a new row is opened.
    /// </summary>
    private void BuildAllDay(List<Occurrence> items)
    {
        _allDay.Children.Clear();
        _allDay.ColumnDefinitions = DayColumns();
        var rows = new List<bool[]>();
        var n = _dayList.Count;
        // Sorted by start, and longer first among equal starts, so longer spans claim the upper
        // rows.
        foreach (var o in items.OrderBy(o => o.Start).ThenByDescending(o => o.End - o.Start))
        {
            // s is the first visible day on or after the item's first day, clamped to 0 when the
            // item starts before the range; e is the last visible day on or before its last day.
            // If every day of an item is hidden or out of range, s < 0 or e < s and the item is
            // skipped.
            var s = _dayList.FindIndex(d => d >= o.FirstDay.ToDateTime(TimeOnly.MinValue));
            if (o.FirstDay.ToDateTime(TimeOnly.MinValue) < _dayList[0]) s = 0;
            var e = _dayList.FindLastIndex(d => d <= o.LastDay.ToDateTime(TimeOnly.MinValue));
            if (s < 0 || e < s) continue;
            // Example: Mon–Wed takes row 0, then a Tuesday item finds row 0 busy and opens row 1,
            // and a Thursday item fits back into row 0.
            var row = rows.FindIndex(l => Enumerable.Range(s, e - s + 1).All(i => !l[i]));
            if (row < 0) { rows.Add(new bool[n]); row = rows.Count - 1; }
            for (var i = s; i <= e; i++) rows[row][i] = true;
            var chip = Chip(o, false, 22);
            chip.Margin = new Thickness(2, 1, 4, 1);
            Grid.SetColumn(chip, s + 1);
            Grid.SetColumnSpan(chip, e - s + 1);
            Grid.SetRow(chip, row);
            _allDay.Children.Add(chip);
        }
        // At least one Auto row, so the click backgrounds and the label have a row even with no
        // items.
        _allDay.RowDefinitions = new RowDefinitions(
            string.Join(",", Enumerable.Repeat("Auto", Math.Max(1, rows.Count))));
        // Hintergrund über alle Reihen — ein Klick legt einen Ganztags-
        // Termin an. Vor den Chips im Kindbaum, also hinter ihnen.
        for (var i = 0; i < n; i++)
        {
            var bg = new Border { Background = Brushes.Transparent, MinHeight = 18 };
            var day = _dayList[i];
            bg.PointerReleased += (_, e) =>
            {
                // Skips releases that an element above has already marked handled, so only clicks
                // on free space create an all-day item.
                if (e.Handled) return;
                Host.CreateAt(day, true, null);
            };
            Grid.SetColumn(bg, i + 1);
            Grid.SetRowSpan(bg, Math.Max(1, rows.Count));
            _allDay.Children.Insert(0, bg);
        }
        var lbl = new TextBlock
        {
            Text = "ganzt.", Classes = { "mute" }, FontSize = 10.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // With no column or row set, the label lands in the gutter's first row.
        _allDay.Children.Add(lbl);
    }

    /// <summary>
    /// Thin forwarders that let the nested canvas reach the host; Move always passes false as the
    /// last argument.
    /// </summary>
    internal void Open(Occurrence o) => Host.OpenOccurrence(o);
    internal void Create(DateTime start, DateTime? end) => Host.CreateAt(start, false, end);
    internal void Move(Occurrence o, DateTime s, DateTime e) => Host.MoveOccurrence(o, s, e, false);

    // ── Stunden-Spalte ───────────────────────────────────────────

    private sealed class HourLabels(TimeGridView view) : Control
    {
        /// <summary>
        /// Height is 24 hours at the current hour height, so after a zoom the column grows with the
        /// grid.
        /// </summary>
        protected override Size MeasureOverride(Size _) => new(Gutter, 24 * view.HourHeight);
        public override void Render(DrawingContext ctx)
        {
            var ft = Palette.Brush("TextMute");
            // Draws 01:00 to 23:00, each right-aligned 8 px from the gutter edge and centred
            // vertically on its hour line.
            for (var h = 1; h < 24; h++)
            {
                var t = new FormattedText($"{h:00}:00", Format.De, FlowDirection.LeftToRight,
                    Typeface.Default, 11, ft);
                ctx.DrawText(t, new Point(Gutter - t.Width - 8, h * view.HourHeight - t.Height / 2));
            }
        }
    }

    // ── Linien und Jetzt-Marke ───────────────────────────────────

    private sealed class GridLines : Control
    {
        private readonly TimeGridView _view;
        public GridLines(TimeGridView view)
        {
            _view = view;
            // Drawing only; this layer never takes pointer input.
            IsHitTestVisible = false;
        }
        public override void Render(DrawingContext ctx)
        {
            var line = new Pen(Palette.Brush("Line"), 1);
            // The half-hour pen uses the line colour at reduced alpha and is dashed.
            var half = new Pen(new SolidColorBrush(Palette.WithAlpha(((ISolidColorBrush)Palette.Brush("Line")).Color, 0x70)),
                1, DashStyle.Dash);
            var w = Bounds.Width;
            var hh = _view.HourHeight;
            var cw = ColWidth;
            var days = _view.DayList;
            // Heute-Spalte hervorheben, Wochenende dezent.
            for (var i = 0; i < days.Count; i++)
            {
                // Today's column gets the accent fill; weekend columns a faint translucent fill.
                if (days[i] == DateTime.Today)
                    ctx.FillRectangle(Palette.Brush("AccentFaint"),
                        new Rect(i * cw, 0, cw, 24 * hh));
                else if (days[i].DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
                    ctx.FillRectangle(new SolidColorBrush(Color.FromArgb(0x0C, 0xFF, 0xFF, 0xFF)),
                        new Rect(i * cw, 0, cw, 24 * hh));
            }
            for (var h = 0; h < 24; h++)
            {
                // The .5 offsets centre 1 px lines on device pixels so they stay sharp. Half-hour
                // lines are only drawn when an hour is at least 40 px tall.
                ctx.DrawLine(line, new Point(0, h * hh + .5), new Point(w, h * hh + .5));
                if (hh >= 40) ctx.DrawLine(half, new Point(0, h * hh + hh / 2 + .5), new Point(w, h * hh + hh / 2 + .5));
            }
            // Count + 1 vertical lines, so both outer edges are drawn.
            for (var c = 0; c <= days.Count; c++)
                ctx.DrawLine(line, new Point(c * cw + .5, 0), new Point(c * cw + .5, 24 * hh));

            // The now marker exists only when today is visible; its y is hours × hour height, e.g.
            // 14:30 at 48 px gives 14.5 × 48 = 696.
            var ix = days.ToList().IndexOf(DateTime.Today);
            if (ix < 0) return;
            var now = DateTime.Now.TimeOfDay.TotalHours * hh;
            var accent = Palette.Brush("Accent3");
            ctx.DrawLine(new Pen(accent, 2), new Point(ix * cw, now), new Point((ix + 1) * cw, now));
            ctx.DrawEllipse(accent, null, new Point(ix * cw + 1, now), 5, 5);
        }
        /// <summary>
        /// Math.Max keeps the division defined when the list is empty.
        /// </summary>
        private double ColWidth => Bounds.Width / Math.Max(1, _view.DayList.Count);
    }

    // ── Canvas: ein Block pro Termin und Spalte ──────────────────

    private sealed class DayCanvas : Canvas
    {
        /// <summary>
        /// Drag state: _dragBlock and _dragOcc are set when a block is pressed and cleared on
        /// release; _ghost is non-null only while a new item is being drawn.
        /// </summary>
        private readonly TimeGridView _view;
        private List<Occurrence> _items = [];
        private Border? _dragBlock;
        private Occurrence? _dragOcc;
        private Point _dragStart;
        private bool _dragging;
        private bool _resize;
        private double _origTop, _origLeft, _origHeight;
        private Border? _ghost;
        private DateTime _ghostStart;

        /// <summary>
        /// One day's slice of an occurrence, with the start and end clipped to that day.
        /// </summary>
        private record Seg(Occurrence O, int Day, DateTime S, DateTime E);

        public DayCanvas(TimeGridView view)
        {
            _view = view;
            // A transparent background makes empty areas receive pointer events, which creation
            // needs.
            Background = Brushes.Transparent;
            ClipToBounds = true;
            PointerPressed += OnEmptyPressed;
            PointerMoved += OnMoved;
            PointerReleased += OnReleased;
            // Block positions depend on Bounds.Width, so each size change rebuilds them.
            SizeChanged += (_, _) => Layout();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            base.MeasureOverride(availableSize);
            // Höhe fest aus den Stunden — ein Canvas bliebe sonst 0 hoch.
            var w = double.IsInfinity(availableSize.Width) ? 400 : availableSize.Width;
            return new Size(w, 24 * _view.HourHeight);
        }

        private double ColWidth => Bounds.Width / Math.Max(1, _view.DayList.Count);

        /// <summary>
        /// Layout returns early while the width is 0; the first SizeChanged then places the items.
        /// </summary>
        public void SetItems(List<Occurrence> items) { _items = items; InvalidateMeasure(); Layout(); }

        private void Layout()
        {
            // Children are rebuilt from scratch on every pass.
            Children.Clear();
            if (Bounds.Width <= 0) return;
            var days = _view.DayList;
            var segs = new List<Seg>();
            foreach (var o in _items)
                for (var i = 0; i < days.Count; i++)
                {
                    // A slice is kept when the item starts before the day ends and ends after it
                    // starts. Mon 22:00 to Tue 02:00 yields Mon 22:00–24:00 and Tue 00:00–02:00. A
                    // zero-length item exactly at Tue 00:00 would fail the end test for Tuesday,
                    // so the extra clause keeps it there.
                    var d0 = days[i]; var d1 = d0.AddDays(1);
                    if (o.Start >= d1) continue;
                    if (o.End <= d0 && !(o.End == o.Start && o.Start >= d0)) continue;
                    segs.Add(new Seg(o, i, o.Start < d0 ? d0 : o.Start, o.End > d1 ? d1 : o.End));
                }
            var cw = ColWidth; var hh = _view.HourHeight;
            // Überlappende Termine pro Tag nebeneinander; das greedy-
            // Interval-Coloring behandelt beliebig viele Cluster
            // hintereinander.
            foreach (var byDay in segs.GroupBy(s => s.Day))
            {
                // Start order, longer first, so the greedy pass gives long items the leftmost
                // columns.
                var list = byDay.OrderBy(s => s.S).ThenByDescending(s => s.E - s.S).ToList();
                var cluster = new List<Seg>();
                // Within a cluster, each slice takes the first column whose last end is at or
                // before its start, otherwise a new column; every block in the cluster is then
                // sized for the cluster's column count. Example: A 9–10 gets col 0, B 9:30–11 gets
                // col 1, C 10–10:30 reuses col 0, giving two columns.
                void Flush()
                {
                    if (cluster.Count == 0) return;
                    var ends = new List<DateTime>();
                    var col = new Dictionary<Seg, int>();
                    foreach (var s in cluster)
                    {
                        var end = MinEnd(s);
                        var c = ends.FindIndex(e => e <= s.S);
                        if (c < 0) { ends.Add(end); c = ends.Count - 1; }
                        else ends[c] = end;
                        col[s] = c;
                    }
                    foreach (var s in cluster) Place(s, col[s], ends.Count, cw, hh);
                    cluster.Clear();
                }
                // A cluster closes when a slice starts at or after the latest end seen so far, so
                // items that don't overlap get the full width. Ends are taken from MinEnd so short
                // items count with their drawn height.
                var clusterEnd = DateTime.MinValue;
                foreach (var s in list)
                {
                    if (s.S >= clusterEnd) Flush();
                    cluster.Add(s);
                    var e = MinEnd(s);
                    if (e > clusterEnd) clusterEnd = e;
                }
                Flush();
            }
        }

        /// <summary>
        /// Short items are treated as 25 minutes long, e.g. 9:00–9:10 counts as ending 9:25,
        /// matching the minimum block height.
        /// </summary>
        private DateTime MinEnd(Seg s)
            => s.E - s.S < TimeSpan.FromMinutes(25) ? s.S.AddMinutes(25) : s.E;

        private void Place(Seg s, int col, int cols, double cw, double hh)
        {
            var (fill, fg, border, decos) = CalView.Style(s.O.Event);
            // Top comes from the slice's time of day; height is at least 25 minutes' worth, minus
            // 2 px of gap. At 48 px per hour, 09:30–10:30 gives top 456 and height 46.
            var top = (s.S - s.S.Date).TotalHours * hh;
            var end = MinEnd(s);
            var height = Math.Max(hh * 25 / 60, (end - s.S).TotalHours * hh) - 2;
            // The cluster columns share the day width minus 6 px, so part of each day column stays
            // uncovered.
            var w = (cw - 6) / cols;
            var left = s.Day * cw + col * w + 1;
            var tb = new TextBlock
            {
                Text = CalView.Label(s.O.Event), FontSize = 12, FontWeight = FontWeight.SemiBold,
                Foreground = fg, TextTrimming = TextTrimming.CharacterEllipsis,
                TextDecorations = decos,
                TextWrapping = height > 34 ? TextWrapping.Wrap : TextWrapping.NoWrap
            };
            var stack = new StackPanel { Children = { tb } };
            // Blocks taller than 30 px get a time line, with the location added above 48 px;
            // shorter ones append the start time to the title. The times are the whole
            // occurrence's, not the slice's.
            if (height > 30)
            {
                var time = Format.Time(s.O.Start) + " – " + Format.Time(s.O.End);
                if (s.O.Event.Location.Length > 0 && height > 48) time += "\n" + s.O.Event.Location;
                stack.Children.Add(new TextBlock
                {
                    Text = time, FontSize = 11, Foreground = fg, Opacity = .85,
                    TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap
                });
            }
            else tb.Text = CalView.Label(s.O.Event) + ", " + Format.Time(s.O.Start);
            var block = new Border
            {
                Width = Math.Max(8, w - 2), Height = height,
                Background = fill, BorderBrush = border, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5), Padding = new Thickness(5, 2),
                Child = stack, ClipToBounds = true, Tag = s.O,
                BoxShadow = col > 0 ? BoxShadows.Parse("-1 0 0 1 #50000000") : default
            };
            ToolTip.SetTip(block, CalView.Label(s.O.Event) + "\n" + Format.When(s.O));
            Canvas.SetLeft(block, left);
            Canvas.SetTop(block, top + 1);
            // OnBlockPressed marks the event handled, so the canvas's own press handler ignores
            // it.
            block.PointerPressed += (_, e) => OnBlockPressed(block, s.O, e);
            Children.Add(block);
        }

        // ── Ziehen, Anlegen, Größe — wie im Monatsraster ─────────

        private bool CanDrag(Occurrence o)
        {
            var cal = CalView.Svc.CalendarOf(o.Event);
            // Moving needs an editable calendar and "write" or "owner" access on the event.
            return cal is { CanEdit: true } && o.Event.Access is "write" or "owner";
        }

        private void OnBlockPressed(Border block, Occurrence o, PointerPressedEventArgs e)
        {
            e.Handled = true;
            // Non-left presses are still swallowed but start nothing.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            _dragBlock = block; _dragOcc = o; _dragStart = e.GetPosition(this); _dragging = false;
            _origTop = Canvas.GetTop(block); _origLeft = Canvas.GetLeft(block);
            _origHeight = block.Height;
            // A mouse press in the bottom 8 px of a block resizes instead of moving.
            _resize = e.GetPosition(block).Y > block.Height - 8 && e.Pointer.Type == PointerType.Mouse;
            // Capture keeps moves and the release on this canvas even when the pointer leaves the
            // block.
            e.Pointer.Capture(this);
        }

        private DateTime TimeAt(Point p)
        {
            // The column and minute are clamped to the grid, and minutes are floored to a quarter
            // hour capped at 23:45. At 48 px per hour, y = 500 gives 625 min, floored to 615, i.e.
            // 10:15.
            var col = Math.Clamp((int)(p.X / ColWidth), 0, _view.DayList.Count - 1);
            var t = Math.Clamp(p.Y / _view.HourHeight * 60, 0, 24 * 60 - 15);
            return _view.DayList[col].AddMinutes(Math.Floor(t / 15) * 15);
        }

        private void OnEmptyPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left mouse press on free space while no dialog is open starts a drawn
            // creation; touch creation is handled on release.
            if (e.Handled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            if (e.Pointer.Type != PointerType.Mouse || DialogHost.Instance.HasOpenDialog) return;
            var p = TimeAt(e.GetPosition(this));
            // The start is snapped down to the half hour, e.g. 10:15 becomes 10:00, with an
            // initial span of 30 minutes.
            _ghostStart = p.AddMinutes(-(p.Minute % 30));
            _dragStart = e.GetPosition(this);
            _ghost = new Border
            {
                CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1),
                Opacity = .75, IsHitTestVisible = false
            };
            _ghost.Bind(Border.BackgroundProperty, _ghost.GetResourceObservable("AccentSoft"));
            _ghost.Bind(Border.BorderBrushProperty, _ghost.GetResourceObservable("Accent"));
            UpdateGhost(_ghostStart.AddMinutes(30));
            Children.Add(_ghost);
            e.Pointer.Capture(this);
        }

        private void UpdateGhost(DateTime end)
        {
            if (_ghost == null) return;
            // The ghost sits in the column of its start day.
            var col = _view.DayList.ToList().FindIndex(d => d == _ghostStart.Date);
            _ghost.Width = ColWidth - 8;
            Canvas.SetLeft(_ghost, col * ColWidth + 1);
            Canvas.SetTop(_ghost, (_ghostStart - _ghostStart.Date).TotalHours * _view.HourHeight);
            // The height is at least a quarter hour; Tag keeps the current end for the release
            // handler.
            _ghost.Height = Math.Max(_view.HourHeight / 4, (end - _ghostStart).TotalHours * _view.HourHeight);
            _ghost.Tag = end;
        }

        private void OnMoved(object? sender, PointerEventArgs e)
        {
            var p = e.GetPosition(this);
            if (_ghost != null)
            {
                // The end is the quarter hour under the pointer plus 15 minutes; dragging into
                // another day caps it at midnight after the start day, and it never ends before
                // start plus 15.
                var end = TimeAt(p).AddMinutes(15);
                if (end.Date != _ghostStart.Date) end = _ghostStart.Date.AddDays(1);
                UpdateGhost(end > _ghostStart ? end : _ghostStart.AddMinutes(15));
                return;
            }
            if (_dragBlock == null || _dragOcc == null) return;
            var d = p - _dragStart;
            if (!_dragging)
            {
                // A 5 px dead zone separates a click from a drag; if the item can't be dragged or
                // the input is touch, the block stays put and the release opens it instead.
                if (Math.Abs(d.X) < 5 && Math.Abs(d.Y) < 5) return;
                if (!CanDrag(_dragOcc) || e.Pointer.Type != PointerType.Mouse) return;
                _dragging = true;
                _dragBlock.Opacity = .8;
                _dragBlock.ZIndex = 10;
            }
            var step = _view.HourHeight / 4;
            // Vertical movement snaps to quarter-hour pixel steps; resizing changes only the
            // height, never below one step.
            var dt = Math.Round(d.Y / step) * step;
            if (_resize) { _dragBlock.Height = Math.Max(step, _origHeight + dt); return; }
            // Horizontal movement snaps to whole day columns.
            var dCol = (int)Math.Round(d.X / ColWidth);
            Canvas.SetTop(_dragBlock, _origTop + dt);
            Canvas.SetLeft(_dragBlock, _origLeft + dCol * ColWidth);
        }

        private void OnReleased(object? sender, PointerReleasedEventArgs e)
        {
            e.Pointer.Capture(null);
            if (_ghost != null)
            {
                var end = _ghost.Tag is DateTime t ? t : _ghostStart.AddMinutes(30);
                // More than 6 px of vertical travel counts as a drawn span; otherwise null is
                // passed as the end.
                var drag = Math.Abs(e.GetPosition(this).Y - _dragStart.Y) > 6;
                Children.Remove(_ghost);
                _ghost = null;
                _view.Create(_ghostStart, drag ? end : null);
                return;
            }
            var o = _dragOcc; var block = _dragBlock;
            _dragOcc = null; _dragBlock = null;
            if (o == null || block == null)
            {
                // A touch tap on free space creates an item at the half hour below the tap point.
                if (!e.Handled && e.Pointer.Type != PointerType.Mouse && e.InitialPressMouseButton == MouseButton.Left)
                {
                    var p = TimeAt(e.GetPosition(this));
                    _view.Create(p.AddMinutes(-(p.Minute % 30)), null);
                }
                return;
            }
            e.Handled = true;
            // A press and release without dragging opens the item.
            if (!_dragging) { _view.Open(o); return; }
            _dragging = false;
            const double stepMin = 15;
            var d = e.GetPosition(this) - _dragStart;
            // Pixel travel becomes minutes rounded to 15: at 48 px per hour, 40 px gives 50 min →
            // 3.33 steps → 45 min.
            var dMin = Math.Round(d.Y / _view.HourHeight * 60 / stepMin) * stepMin;
            if (_resize)
            {
                var end = o.End.AddMinutes(dMin);
                // A resize that would end at or before the start keeps a 15-minute minimum.
                if (end <= o.Start) end = o.Start.AddMinutes(stepMin);
                _view.Move(o, o.Start, end);
                return;
            }
            var dDays = (int)Math.Round(d.X / ColWidth);
            var delta = TimeSpan.FromDays(dDays) + TimeSpan.FromMinutes(dMin);
            // Without a change no Move call follows, so Layout rebuilds the blocks to undo the
            // visual drag offset and opacity.
            if (delta == TimeSpan.Zero) Layout();
            else _view.Move(o, o.Start + delta, o.End + delta);
        }
    }
}
