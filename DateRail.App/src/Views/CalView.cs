using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DateRail.App.Services;
using DateRail.Core.Model;
using DateRail.Core.Recurrence;
using Peldevio.Ui;

namespace DateRail.App.Views;

/// <summary>Gemeinsame Basis + gemeinsamer Stil der Kalenderansichten: Datumsraum, Farben, Termin-Chips.</summary>
public abstract class CalView : UserControl
{
    protected ICalHost Host { get; }
    public DateTime Anchor { get; private set; } = DateTime.Today;

    protected CalView(ICalHost host) { Host = host; }
    protected static CalendarService Svc => CalendarService.Instance;
    protected static AppSettings Settings => DateRailApp.Settings;

    /// <summary>Datum der Ansicht setzen und sie (neu) aufbauen.</summary>
    public void Show(DateTime anchor) { Anchor = anchor.Date; Render(); }

    /// <summary>Zeitraster auf jetzt scrollen (standardmäßig nichts).</summary>
    public virtual void ScrollToNow() { }

    /// <summary>Untertitel der Zeitleiste (Tag / Woche / Monat) fürs Fenster.</summary>
    public abstract string Title { get; }

    /// <summary>Ein Datum um eine Seite vor / zurück weiterschalten.</summary>
    public abstract DateTime Step(DateTime anchor, int direction);

    /// <summary>Den Raum neu aufbauen (Daten + Optik) - nach Wechsel, Navigation oder Ausgang eines Editor-Fensters.</summary>
    public abstract void Render();

    // ---------------------------------------------------------- gemeinsamer Stil

    /// <summary>Deckender Hintergrund eines Termins in seiner Kalenderfarbe.</summary>
    public static IBrush EventBrush(CalEvent e) => new SolidColorBrush(Format.ParseColor(Svc.ColorOf(e), "#4f8cff"));

    /// <summary>Schwarz auf hellem, weiß auf dunklem Hintergrund.</summary>
    public static IBrush OnColor(CalEvent e) => Palette.Luminance(Format.ParseColor(Svc.ColorOf(e), "#4f8cff")) > 0.42 ? new SolidColorBrush(Color.Parse("#0B1220")) : Brushes.White;

    /// <summary>Hintergrund, Rand/Kontrastfarbe, Akzentfarbe und Dekoration eines Termins: normal voll in der Kalenderfarbe mit
    /// Kontrastfarbe; offen, abgesagt oder nur "beschäftigt" halbtransparent (34 %, abgesagt 16 %) mit aufgehelltem Rand.
    /// Abgesagt: durchgestrichen.</summary>
    public static (IBrush Background, IBrush Border, IBrush TextColor, TextDecorationCollection? Decoration) Style(CalEvent e)
    {
        var c = Format.ParseColor(Svc.ColorOf(e), "#4f8cff");
        var status = Svc.MyStatus(e);
        // Open, declined or busy events get a translucent fill of alpha 16 (declined) or 34 on a 0
        // to 255 scale. The outline is mixed 35 % toward white.
        if (status is "needsAction" or "declined" || e.Access == "busy")
            return (new SolidColorBrush(Palette.WithAlpha(c, status == "declined" ? (byte)16 : (byte)34)), new SolidColorBrush(Palette.Mix(c, Colors.White, 0.35)), new SolidColorBrush(c), status == "declined" ? TextDecorations.Strikethrough : null);
        // Here the second slot holds the contrast colour, which Chip uses as the pill's text
        // colour. The third slot is always the plain calendar colour.
        return (new SolidColorBrush(c), OnColor(e), new SolidColorBrush(c), null);
    }

    /// <summary>Ein Termin als Chip. Ganztägig oder mehrtägig: gefüllte Pille in der Kalenderfarbe mit Text in der Kontrastfarbe.
    /// Eintägig mit Uhrzeit: farbiger Punkt in der Kalenderfarbe + Text (optional mit Zeit) auf transparentem Grund.
    /// Abgesagt: durchgestrichen.</summary>
    public Border Chip(Occurrence o, bool showTime, double height = 20)
    {
        var (bg, border, textBrush, deco) = Style(o.Event);
        // An event counts as timed only if it is neither all-day nor spans several days; both
        // kinds become filled pills.
        bool timed = !o.AllDay && !o.SpansDays;

        Control content = new TextBlock { Text = (showTime && timed ? Format.Time(o.Start) + " " : "") + Label(o.Event), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, TextDecorations = deco };
        if (timed)
        {
            // Punkt in der Kalenderfarbe, Text im festen Textton.
            var text = (TextBlock)content;
            text.Foreground = Palette.Brush("Text");
            var dot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = textBrush, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(dot, Dock.Left); var leading = new DockPanel(); leading.Children.Add(dot); leading.Children.Add(text); content = leading;
        }
        else ((TextBlock)content).Foreground = border;

        var b = new Border
        {
            Height = height,
            Padding = new Thickness(6, 0),
            CornerRadius = new CornerRadius(4),
            Background = timed ? Brushes.Transparent : bg,
            // Rand nur bei gefüllten Pillen mit halbtransparentem Hintergrund (offen, abgesagt, beschäftigt).
            BorderBrush = textBrush,
            BorderThickness = !timed && bg is not SolidColorBrush { Color.A: 255 } ? new Thickness(1) : new Thickness(0),
            Child = content,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(b, Label(o.Event) + "\n" + Format.When(o));
        // The press is swallowed so the surrounding view does not act on it, for example by
        // starting its own click handling. The event opens on release.
        b.PointerPressed += (_, e) => e.Handled = true;
        b.PointerReleased += (_, e) => { e.Handled = true; Host.OpenOccurrence(o); };
        return b;
    }

    /// <summary>Titel oder "(Ohne Titel)".</summary>
    public static string Label(CalEvent e) => string.IsNullOrWhiteSpace(e.Title) ? "(Ohne Titel)" : e.Title;
}

/// <summary>Mini-Monat mit Auswahl und optionalen Blättertasten.
/// Heute gefüllt in der Akzentfarbe, Auswahl hinterlegt, Tage mit Terminen bekommen einen Punkt.</summary>
public sealed class MiniMonth : UserControl
{
    public event EventHandler<DateTime>? DayClicked;
    private readonly bool _navigation;
    private DateTime _month, _selected;
    /// <summary>
    /// Show keeps the previous set when busy is null, so the old marks stay until a new set is
    /// passed.
    /// </summary>
    private HashSet<DateTime> _busy = [];

    public MiniMonth(bool navigation) { _navigation = navigation; _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); _selected = DateTime.Today; }

    public void Show(DateTime month, DateTime selected, HashSet<DateTime>? busy = null)
    { _month = new DateTime(month.Year, month.Month, 1); _selected = selected.Date; if (busy is not null) _busy = busy; Build(); }

    private void Build()
    {
        var st = DateRailApp.Settings;
        var panel = new StackPanel { Spacing = 2 };
        var header = new DockPanel { Margin = new Thickness(4, 0, 0, 4) };
        if (_navigation)
        {
            // Paging recomputes the marks for the new month and keeps the selection, even if it
            // lies outside that month.
            var next = UiKit.Tool(Material.Icons.MaterialIconKind.ChevronRight, "Nächster Monat", () => Show(_month.AddMonths(1), _selected, BusyFor(_month.AddMonths(1))));
            var prev = UiKit.Tool(Material.Icons.MaterialIconKind.ChevronLeft, "Vorheriger Monat", () => Show(_month.AddMonths(-1), _selected, BusyFor(_month.AddMonths(-1))));
            DockPanel.SetDock(next, Dock.Right); DockPanel.SetDock(prev, Dock.Right);
            header.Children.Add(next); header.Children.Add(prev);
        }
        header.Children.Add(new TextBlock { Text = _navigation ? Format.MonthYear(_month) : Format.MonthName(_month.Month), FontWeight = FontWeight.SemiBold, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(header);

        var grid = new UniformGrid { Columns = 7 };
        var start = Format.StartOfWeek(_month, st.WeekStart);
        for (var i = 0; i < 7; i++) grid.Children.Add(new TextBlock { Text = Format.WeekdayShort(start.AddDays(i).DayOfWeek)[..1], Classes = { "mute" }, FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center });
        // The grid has at most 42 cells, which is six week rows starting at the week that contains
        // the 1st.
        for (var i = 0; i < 42; i++)
        {
            var day = start.AddDays(i);
            // If the sixth row starts in the next month, the whole row belongs to it and is
            // dropped, leaving five rows.
            if (i == 35 && day.Month != _month.Month) break;
            var inMonth = day.Month == _month.Month;
            var isToday = day == DateTime.Today;
            var isSelected = day == _selected;
            var label = new TextBlock { Text = day.Day.ToString(), FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var dot = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Child = label, HorizontalAlignment = HorizontalAlignment.Center };
            if (isToday) { dot.Bind(Border.BackgroundProperty, dot.GetResourceObservable("Accent")); label.Bind(TextBlock.ForegroundProperty, dot.GetResourceObservable("OnAccent")); label.FontWeight = FontWeight.Bold; }
            else
            {
                if (isSelected) dot.Bind(Border.BackgroundProperty, dot.GetResourceObservable("AccentSoft"));
                label.Bind(TextBlock.ForegroundProperty, dot.GetResourceObservable(inMonth ? "Text" : "TextMute"));
            }
            var cell = new Grid();
            cell.Children.Add(dot);
            // Today is already filled with the accent colour, so it never gets the event mark.
            if (_busy.Contains(day) && !isToday)
            {
                var mark = new Border { Width = 4, Height = 4, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 1) };
                mark.Bind(Border.BackgroundProperty, mark.GetResourceObservable("Accent2"));
                cell.Children.Add(mark);
            }
            var button = new Button { Content = cell, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Center };
            ToolTip.SetTip(button, Format.DayLong(day));
            var dayKey = day;
            button.Click += (_, _) => DayClicked?.Invoke(this, dayKey);
            grid.Children.Add(button);
        }
        panel.Children.Add(grid);
        Content = panel;
    }

    /// <summary>Die 42 Tage des Monats-Rahmens mit Terminen (ohne Feier-Quelle).</summary>
    public static HashSet<DateTime> BusyFor(DateTime month)
    {
        var first = Format.StartOfWeek(new DateTime(month.Year, month.Month, 1), DateRailApp.Settings.WeekStart);
        // The range matches Build's grid: 42 days from the week start. The end is exclusive.
        return BusyDays(first, first.AddDays(42));
    }

    /// <summary>Alle Tage eines Zeitraums mit Terminen (ohne Feier-Quelle).</summary>
    public static HashSet<DateTime> BusyDays(DateTime from, DateTime to)
    {
        var set = new HashSet<DateTime>();
        foreach (var o in CalendarService.Instance.Occurrences(from, to))
        {
            // Occurrences from the holiday calendar are skipped, so they never mark a day.
            if (o.Event.CalendarId == CalendarService.HolidayCalendarId) continue;
            var day = o.FirstDay.ToDateTime(TimeOnly.MinValue);
            // Every day from FirstDay through LastDay is marked, cut off before `to`. For example,
            // a Mon to Wed event with `to` on Tue marks only Monday.
            while (day <= o.LastDay.ToDateTime(TimeOnly.MinValue) && day < to) { set.Add(day); day = day.AddDays(1); }
        }
        return set;
    }
}
