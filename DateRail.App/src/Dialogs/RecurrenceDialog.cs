/*
 * Lets the user edit a recurrence rule string in a dialog, and asks which part of a series an edit
 * applies to. RecurrenceDialog parses the incoming rule, or falls back to weekly on the start's
 * weekday, and builds controls preset from it. Every control change calls one update delegate. It
 * shows only the panel for the chosen unit and rebuilds a candidate rule through the local Build
 * function to refresh the summary and error text. On confirm, Build runs again and "Fertig" is
 * accepted only when it reports no error; the candidate's string form is returned, or null for any
 * other button. SeriesScope offers radio choices and returns the checked EditScope, or null unless
 * OK is chosen.
 */
using DateRail.App.Services;
using DateRail.Core.Recurrence;
using DateRail.Core.Time;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Media;

namespace DateRail.App.Dialogs;

/// <summary>Benutzerdefinierte Wiederholung: Intervall, Einheit, Wochentage, Ende.</summary>
public static class RecurrenceDialog
{
    /// <summary>
    /// Monday-first order; it sets the layout of the weekday chips and the order of ByDay entries
    /// in a built weekly rule.
    /// </summary>
    private static readonly DayOfWeek[] WeekOrder =
        [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday];
    /// <summary>
    /// Same order as the unit combo's items, so unit.SelectedIndex indexes this array directly.
    /// </summary>
    private static readonly Freq[] Units = [Freq.Daily, Freq.Weekly, Freq.Monthly, Freq.Yearly];

    public static async Task<string?> ShowAsync(string? rrule, DateTime start, bool allDay)
    {
        // When parsing fails, the default rule puts the start's weekday in ByDay so the dialog
        // still opens with a usable preset.
        if (!RRule.TryParse(rrule, out var rule))
        {
            // Standard „jede Woche, am gleichen Tag".
            rule = new RRule { Freq = Freq.Weekly, ByDay = { new(0, start.DayOfWeek) } };
        }

        // Placeholder so handlers created below can capture the variable; they invoke the real
        // delegate assigned later, since lambdas read the variable at call time.
        Action update = () => { };

        // ── Satz: „Wiederholen alle <N> <Einheit>" ──
        var interval = new TextBox
        {
            Text = rule.Interval.ToString(), Width = 72, MaxLength = 3,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        TextInputOptions.SetContentType(interval, TextInputContentType.Number);
        // IndexOf gives -1 for a frequency not listed in Units, and Math.Max turns that into index
        // 0 (days).
        var unit = DialogKit.Combo(["Tag(e)", "Woche(n)", "Monat(e)", "Jahr(e)"],
            Math.Max(0, Array.IndexOf(Units, rule.Freq)), _ => update());
        unit.MinWidth = 130;
        unit.HorizontalAlignment = HorizontalAlignment.Left;

        // ── Wochentage: die aus der Regel vorausgewählt ──
        var days = WeekOrder.ToDictionary(d => d, d => new ToggleButton
        {
            Content = Format.WeekdayShort(d),
            IsChecked = rule.Freq == Freq.Weekly && rule.ByDay.Count > 0
                ? rule.ByDay.Any(b => b.Day == d)
                : d == start.DayOfWeek,
        });
        var weekly = new WrapPanel();
        foreach (var b in days.Values)
        {
            b.Classes.Add("chip");
            b.Click += (_, _) => update();
            weekly.Children.Add(b);
        }

        // Monatliche Auswahl: Tag im Monat ODER Wochenfolge (2. Mi. / letzter Mo.).
        var week = (start.Day - 1) / 7 + 1;
        // True when no later same weekday fits in the month; day 25 of a 31-day month gives 32 >
        // 31, so week 4 is also offered as "last".
        bool lastWeek = start.Day + 7 > DateTime.DaysInMonth(start.Year, start.Month);
        var monthOptions = new List<(string Text, int Ordinal)>
        {
            ($"Am {start.Day}. des Monats", 0),
        };
        // A fifth occurrence is always the last one, so week 5 is offered only as ordinal -1.
        monthOptions.Add(week == 5
            ? ("Am letzten " + Format.WeekdayLong(start.DayOfWeek), -1)
            : ($"Am {week}. {Format.WeekdayLong(start.DayOfWeek)}", week));
        if (lastWeek && week != 5)
            monthOptions.Add(("Am letzten " + Format.WeekdayLong(start.DayOfWeek), -1));

        // Only a rule with exactly one ByDay entry can preselect a weekday-ordinal option;
        // otherwise ordinal 0 selects the day-of-month option.
        int ruleOrdinal = rule.ByDay.Count == 1 ? rule.ByDay[0].Ordinal : 0;
        var monthly = new StackPanel { Spacing = 2 };
        var monthRadios = monthOptions.Select(o => new RadioButton
        {
            Content = o.Text, GroupName = "month", IsChecked = o.Ordinal == ruleOrdinal,
        }).ToList();
        // Guarantees one checked option when the rule's ordinal matches none offered for this
        // start date.
        if (monthRadios.All(r => r.IsChecked != true)) monthRadios[0].IsChecked = true;
        foreach (var r in monthRadios)
        {
            r.IsCheckedChanged += (_, _) => update();
            monthly.Children.Add(r);
        }

        // Jährlich: am selben Monatstag im Abstand von N Jahren.
        var yearly = new TextBlock { Text = "Am " + start.ToString("d. MMMM", Format.De) };
        yearly.Classes.Add("dim");

        // ── Ende ──
        var keepGoing = new RadioButton { Content = "Nie", GroupName = "end", IsChecked = !rule.HasEnd };
        var onDate = new RadioButton
        {
            Content = "Am", GroupName = "end",
            IsChecked = rule.UntilDate is not null || rule.UntilUtc is not null,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Default end date, one month after the start, used when the rule has no UNTIL.
        var until = start.Date.AddMonths(1);
        // An all-day UNTIL is used as is; a UTC UNTIL is shown as its date in the display time
        // zone.
        if (rule.UntilDate is { } ud) until = ud.ToDateTime(TimeOnly.MinValue);
        else if (rule.UntilUtc is { } uu) until = Tz.ToDisplay(uu).Date;

        // Picking a date also switches the end choice to "Am".
        var untilPicker = DialogKit.DatePicker(until, _ => { onDate.IsChecked = true; update(); });
        untilPicker.Width = 150;

        // Shows 10 as the default count when the rule has none.
        var count = new TextBox
        {
            Text = (rule.Count ?? 10).ToString(), Width = 72, MaxLength = 3,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        TextInputOptions.SetContentType(count, TextInputContentType.Number);
        var afterN = new RadioButton
        {
            Content = "Nach", GroupName = "end", IsChecked = rule.Count is not null,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // TextChanged comes posted, so the initial text arrives here too; only typing selects "Nach".
        count.TextChanged += (_, _) => { if (count.IsFocused) afterN.IsChecked = true; update(); };

        foreach (var r in new[] { keepGoing, onDate, afterN })
            r.IsCheckedChanged += (_, _) => update();
        interval.TextChanged += (_, _) => update();

        var summary = new TextBlock { Classes = { "accent" }, TextWrapping = TextWrapping.Wrap };
        var error = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        // Binds the colour to the "Danger" resource instead of setting it once.
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Danger"));

        // Assigned only by the confirm check, which runs Build with this variable as output.
        RRule? result = null;

        // Returns an error message, or null with built set to the new rule; it reads only current
        // control state and serves both the live preview and the final confirm.
        string? Build(out RRule? built)
        {
            built = null;
            if (!int.TryParse(interval.Text, out var every) || every is < 1 or > 999)
                return "Das Intervall muss zwischen 1 und 999 liegen.";
            var candidate = new RRule
            {
                Freq = Units[unit.SelectedIndex], Interval = every,
                WeekStart = rule.WeekStart, // Wochenbeginn der bisherigen Regel beibehalten
            };
            // Daily and yearly rules get no BY parts, so a yearly rule repeats on the start date.
            switch (candidate.Freq)
            {
                case Freq.Weekly:
                    candidate.ByDay = WeekOrder.Where(d => days[d].IsChecked == true)
                                               .Select(d => new WeekdayNum(0, d)).ToList();
                    if (candidate.ByDay.Count == 0) return "Wähle mindestens einen Wochentag.";
                    break;
                case Freq.Monthly:
                    // FindIndex returns -1 when nothing is checked; that is clamped to the first
                    // option.
                    int ord = monthOptions[Math.Max(0, monthRadios.FindIndex(x => x.IsChecked == true))].Ordinal;
                    // Ordinal 0 repeats on the start's day number; otherwise it repeats on that
                    // occurrence of the start weekday, e.g. 2 for the second, -1 for the last.
                    if (ord == 0) candidate.ByMonthDay.Add(start.Day);
                    else candidate.ByDay.Add(new WeekdayNum(ord, start.DayOfWeek));
                    break;
            }
            // The end choices are exclusive; with "Nie" neither UNTIL nor COUNT is set.
            if (onDate.IsChecked == true)
            {
                var end = untilPicker.SelectedDate ?? until;
                if (end.Date < start.Date) return "Das Enddatum liegt vor dem Beginn des Termins.";
                // All-day series end on the chosen date; timed series end at 23:59:59 of that day
                // in the display zone, stored in UTC.
                if (allDay) candidate.UntilDate = DateOnly.FromDateTime(end.Date);
                else candidate.UntilUtc = Tz.ToInstant(end.Date.AddDays(1).AddSeconds(-1), Tz.Display).UtcDateTime;
            }
            else if (afterN.IsChecked == true)
            {
                if (!int.TryParse(count.Text, out var n) || n is < 1 or > 999)
                    return "Die Anzahl muss zwischen 1 und 999 liegen.";
                candidate.Count = n;
            }
            built = candidate;
            return null;
        }

        update = () =>
        {
            // Guards against indexing Units with -1 while the combo has no selection.
            if (unit.SelectedIndex < 0) return;
            weekly.IsVisible = Units[unit.SelectedIndex] == Freq.Weekly;
            monthly.IsVisible = Units[unit.SelectedIndex] == Freq.Monthly;
            yearly.IsVisible = Units[unit.SelectedIndex] == Freq.Yearly;
            var err = Build(out var built);
            // The summary is formatted from the rule's string form and cleared while the input is
            // invalid.
            summary.Text = built is not null ? Format.Recurrence(built.ToString(), start) : "";
            error.Text = err ?? "";
            error.IsVisible = err is not null;
        };

        var intervalRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var endRows = new StackPanel { Spacing = 2 };
        var onRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var afterRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        intervalRow.Children.Add(new TextBlock { Text = "Wiederholen alle", VerticalAlignment = VerticalAlignment.Center });
        intervalRow.Children.Add(interval);
        intervalRow.Children.Add(unit);
        onRow.Children.Add(onDate);
        onRow.Children.Add(untilPicker);
        afterRow.Children.Add(afterN);
        afterRow.Children.Add(count);
        afterRow.Children.Add(new TextBlock { Text = "Terminen", VerticalAlignment = VerticalAlignment.Center });
        var body = new StackPanel { Spacing = 14 };
        body.Children.Add(intervalRow);
        body.Children.Add(weekly);
        body.Children.Add(monthly);
        body.Children.Add(yearly);
        endRows.Children.Add(new TextBlock { Text = "Endet", Classes = { "label" }, Margin = new Thickness(0, 0, 0, 4) });
        endRows.Children.Add(keepGoing);
        endRows.Children.Add(onRow);
        endRows.Children.Add(afterRow);
        body.Children.Add(endRows);
        body.Children.Add(summary);
        body.Children.Add(error);

        // Runs once before showing, so panel visibility, summary and error match the preset
        // values.
        update();
        // Any button other than "Fertig" closes at once; "Fertig" closes only when Build succeeds,
        // which stores the rule in result.
        return await DialogKit.Host.ShowAsync("Benutzerdefinierte Wiederholung", body,
            ["Fertig", "Abbrechen"], primary: 0, canConfirm: i => i != 0 || Build(out result) is null,
            width: 520) == 0
            ? result?.ToString() : null;
    }
}

/// <summary>Bei Termin-Serien: nur dieser, dieser und alle folgenden oder die ganze Serie.
/// `null` = abgebrochen.</summary>
public static class SeriesScope
{
    /// <summary>
    /// With allowFollowing false, the "following" choice is left out and only This and All remain.
    /// </summary>
    public static async Task<EditScope?> AskAsync(string title, bool allowFollowing = true)
    {
        var options = new List<(EditScope Scope, string Text)> { (EditScope.This, "Nur diesen Termin") };
        if (allowFollowing) options.Add((EditScope.Following, "Diesen und alle folgenden"));
        options.Add((EditScope.All, "Alle Termine"));

        var body = new StackPanel { Spacing = 4 };
        // The first option (this occurrence) is preselected, so a plain OK edits only this
        // occurrence.
        var radios = options.Select((o, i) => new RadioButton { Content = o.Text, GroupName = "scope", IsChecked = i == 0 }).ToList();
        foreach (var r in radios) body.Children.Add(r);

        // Radios were created in the same order as options, so the checked radio's index selects
        // its scope.
        return await DialogKit.Host.ShowAsync(title, body, ["OK", "Abbrechen"], primary: 0, width: 400) != 0
            ? null
            : options[radios.FindIndex(r => r.IsChecked == true)].Scope;
    }
}
