/*
 * Runs a modal dialog for creating or editing a calendar event. ShowAsync checks that the user has
 * at least one editable calendar, then hands a clone of the draft to Form. Form copies the event's
 * times, rule, reminders and guests into fields, builds the controls and keeps the two in step.
 * Sync and RefreshRecurrence set _sync while they change controls, so the change handlers skip
 * those updates. On save, Build writes the fields back into the event, and the result goes either
 * through a series scope prompt or straight to SaveEvent.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Media;
using DateRail.App.Services;
using DateRail.Core.Model;
using DateRail.Core.Recurrence;
using DateRail.Core.Time;
using Material.Icons;
using Peldevio.Ui;
using Calendar = DateRail.Core.Model.Calendar;

namespace DateRail.App.Dialogs;

/// <summary>Termin anlegen oder ändern – einspaltig schmal, zweispaltig breit.</summary>
public static partial class EventEditor
{
    /// <summary>
    /// Reminder choices in minutes before the event, offered in this order; AddReminderAsync hides
    /// the ones the event already has.
    /// </summary>
    static readonly int[] ReminderPresets = [0, 5, 10, 15, 30, 60, 120, 1440, 2880, 10080];

    /// <summary>
    /// Combobox positions match this declaration order, because Kinds lists the values with
    /// Enum.GetValues and indexes are mapped back through that list.
    /// </summary>
    enum Rec { None, Daily, Weekly, MonthlyNth, MonthlyDay, Yearly, Weekdays, Custom }

    /// <summary>Zeitfeld im 15-Minuten-Raster.</summary>
    sealed class TimeBox : ComboBox
    {
        /// <summary>
        /// Uses the stock ComboBox style, since a subclass would otherwise not match its theme.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(ComboBox);
        /// <summary>
        /// 96 entries, 00:00 to 23:45, in 15-minute steps; the fixed hh:mm width makes ordinal
        /// string order the same as time order.
        /// </summary>
        readonly ObservableCollection<string> _items =
        [
            ..Enumerable.Range(0, 96).Select(i => TimeSpan.FromMinutes(i * 15).ToString(@"hh\:mm"))
        ];

        public TimeBox()
        {
            ItemsSource = _items;
            Width = 104;
        }

        public TimeSpan Value
        {
            // Returns zero when nothing is selected or the text does not parse, so callers check
            // SelectedItem first.
            get => TimeSpan.TryParse(SelectedItem as string, out var t) ? t : TimeSpan.Zero;
            set
            {
                var text = value.ToString(@"hh\:mm");
                // A time off the 15-minute grid is inserted in sorted position: 09:10 goes after
                // 09:00 and before 09:15, because "09:10" compares above "09:00".
                if (!_items.Contains(text))
                {
                    var i = 0;
                    while (i < _items.Count && string.CompareOrdinal(_items[i], text) < 0) i++;
                    _items.Insert(i, text);
                }
                SelectedItem = text;
            }
        }
    }

    public static async Task<bool> ShowAsync(CalEvent draft, Occurrence? occ = null)
    {
        // Only calendars the user may edit can be chosen, and the form relies on this list having
        // at least one entry.
        var calendars = DialogKit.Service.Store.Calendars.Where(c => c.CanEdit).ToList();
        if (calendars.Count == 0)
        {
            await DialogKit.Host.MessageAsync("Termin", "Du hast keinen Kalender, in dem du Termine anlegen darfst.",
                DialogKind.Warning);
            return false;
        }
        // The form edits draft.Clone() rather than the draft itself, and Build returns that same
        // object.
        return await new Form(draft.Clone(), occ, calendars).RunAsync();
    }

    sealed partial class Form
    {
        readonly CalEvent _event;
        readonly Occurrence? _occ;
        readonly List<Calendar> _calendars;
        readonly bool _isNew;

        /// <summary>
        /// For all-day events both hold dates at midnight and _end is the last included day; for
        /// timed events they are display-zone local times.
        /// </summary>
        DateTime _start, _end;
        /// <summary>
        /// _sync is true while code is pushing values into controls, so the SelectionChanged and
        /// picker callbacks ignore those echoes.
        /// </summary>
        bool _allDay, _sync;
        /// <summary>
        /// RRULE text; empty means no repetition.
        /// </summary>
        string _rule;
        /// <summary>
        /// Preset that _rule matches, or Custom when it fits none.
        /// </summary>
        Rec _kind;
        string _color;
        readonly List<int> _reminders;
        readonly List<Attendee> _guests;

        readonly TextBox _title, _location, _description;
        readonly CalendarDatePicker _startDate, _endDate;
        readonly TimeBox _startTime, _endTime;
        readonly Control _startTimeRow, _endTimeRow;
        readonly ComboBox _recurrence;
        readonly Button _editRule;
        readonly ComboBox _calendarBox;
        readonly StackPanel _reminderList;
        readonly StackPanel _guestList;
        readonly TextBox _guestInput;
        readonly Button _guestAdd;
        readonly ComboBox _visibility, _busy;

        readonly Control _content;
        /// <summary>
        /// Passed by ref to DialogKit.Mount each time the dialog is shown, so one content tree can
        /// be reused across loop passes in RunAsync.
        /// </summary>
        Border? _holder;

        public Form(CalEvent e, Occurrence? occ, List<Calendar> calendars)
        {
            _event = e;
            _occ = occ;
            _calendars = calendars;
            // Only an existing event comes with its occurrence; an event saved but not yet synced
            // still has version 0.
            _isNew = occ == null;
            _allDay = e.AllDay;
            if (_allDay)
            {
                _start = EventTime.StartDate(e).ToDateTime(TimeOnly.MinValue);
                // Turns the exclusive end date into an inclusive one: a one-day event on 3 May has
                // exclusive end 4 May, so _end becomes 3 May.
                _end = EventTime.EndDateExclusive(e).AddDays(-1).ToDateTime(TimeOnly.MinValue);
            }
            else
            {
                _start = Tz.ToDisplay(EventTime.StartInstant(e));
                _end = Tz.ToDisplay(EventTime.EndInstant(e));
            }
            // Takes the event's own rule first, then the rule of the series its occurrence belongs
            // to, else none.
            _rule = e.Rrule.Length > 0 ? e.Rrule : occ?.Series?.Rrule ?? "";
            _kind = Detect();
            _color = e.Color;
            // Removes duplicates and sorts, so remove-by-value in RenderReminders drops only one
            // row.
            _reminders = e.Reminders.Distinct().OrderBy(m => m).ToList();
            if (_isNew && _reminders.Count == 0)
            {
                var def = e.AllDay ? DialogKit.Settings.DefaultAllDayReminder : DialogKit.Settings.DefaultReminder;
                // A negative default setting means no reminder is added.
                if (def >= 0) _reminders.Add(def);
            }
            _guests = [.. e.Attendees];

            _title = new TextBox { Watermark = "Titel hinzufügen", MaxLength = 300, FontSize = 18 };
            _location = new TextBox { Watermark = "Ort hinzufügen", MaxLength = 500 };
            _description = new TextBox { Watermark = "Beschreibung hinzufügen", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MaxHeight = 220, MaxLength = 20000 };
            _title.Text = e.Title;
            _location.Text = e.Location;
            _description.Text = e.Description;

            // Changing the start date keeps the time of day and passes dateChanged true, because
            // the preset rules depend on the date.
            _startDate = DialogKit.DatePicker(_start, d => { if (!_sync) SetStart(d + _start.TimeOfDay, true); });
            _endDate = DialogKit.DatePicker(_end, d => { if (!_sync) SetEnd(d + _end.TimeOfDay); });
            _startTime = new TimeBox();
            _endTime = new TimeBox();
            // The null check skips the moment when the selection is cleared.
            _startTime.SelectionChanged += (_, _) => { if (!_sync && _startTime.SelectedItem != null) SetStart(_start.Date + _startTime.Value, false); };
            _endTime.SelectionChanged += (_, _) => { if (!_sync && _endTime.SelectedItem != null) SetEnd(_end.Date + _endTime.Value); };
            _startTimeRow = TimeRow(_startDate, _startTime);
            _endTimeRow = TimeRow(_endDate, _endTime);

            _recurrence = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            _recurrence.SelectionChanged += (_, _) => _ = RecurrenceChangedAsync();
            _editRule = UiKit.Tool(MaterialIconKind.Edit, "Wiederholung ändern", () => _ = EditRuleAsync());

            _calendarBox = new ComboBox
            {
                ItemsSource = _calendars,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Calendar>((c, _) => DialogKit.DotLabel(c.Color, DialogKit.CalendarLabel(c)), false)
            };
            // Prefers the event's own calendar, then the default one, then the first; the first
            // exists because ShowAsync returned early on an empty list.
            _calendarBox.SelectedItem = _calendars.FirstOrDefault(c => c.Id == e.CalendarId)
                                        ?? _calendars.FirstOrDefault(c => c.IsDefault) ?? _calendars[0];

            _reminderList = new StackPanel { Spacing = 4 };
            _guestList = new StackPanel { Spacing = 4 };

            _guestAdd = UiKit.Primary("Hinzufügen", () => _ = AddGuestAsync());
            _guestInput = new TextBox { Watermark = "Benutzername oder E-Mail" };
            DialogKit.OnEnter(_guestInput, () => _ = AddGuestAsync());

            // These combos need no callback; Build reads their SelectedIndex directly.
            _visibility = DialogKit.Combo(["Standard", "Privat"], e.IsPrivate ? 1 : 0, _ => { });
            _busy = DialogKit.Combo(["Beschäftigt", "Verfügbar"], e.Busy ? 0 : 1, _ => { });

            _content = Layout();
            // Runs after Layout so the pickers and time boxes show _start and _end; keepRule true
            // leaves the loaded rule as it is.
            Sync();
            RefreshRecurrence(keepRule: true);
            RenderReminders();
            RenderGuests();
        }

        static Control TimeRow(Control date, Control time)
        {
            var g = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 8 };
            g.Children.Add(date);
            Grid.SetColumn(time, 1);
            g.Children.Add(time);
            return g;
        }

        Control Layout()
        {
            var allDay = DialogKit.Switch("Ganztägig", _allDay, SetAllDay);

            var when = new StackPanel { Spacing = 10 };
            when.Children.Add(allDay);
            when.Children.Add(DialogKit.Field("Beginn", _startTimeRow));
            when.Children.Add(DialogKit.Field("Ende", _endTimeRow));
            when.Children.Add(new TextBlock { Text = "Zeitzone: " + _event.Timezone }.Apply(t => { t.Classes.Add("mute"); t.Classes.Add("small"); }));

            var repeat = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 4 };
            repeat.Children.Add(_recurrence);
            Grid.SetColumn(_editRule, 1);
            repeat.Children.Add(_editRule);

            var guestRow = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 8 };
            guestRow.Children.Add(_guestInput);
            Grid.SetColumn(_guestAdd, 1);
            guestRow.Children.Add(_guestAdd);
            var guests = new StackPanel { Spacing = 8 };
            guests.Children.Add(_guestList);
            guests.Children.Add(guestRow);

            var vis = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 10 };
            vis.Children.Add(DialogKit.Field("Sichtbarkeit", _visibility));
            var busy = DialogKit.Field("Anzeigen als", _busy);
            Grid.SetColumn(busy, 1);
            vis.Children.Add(busy);

            var leftFields = new List<Control>
            {
                _title,
                when,
                DialogKit.Field("Wiederholung", repeat),
                DialogKit.Field("Kalender", _calendarBox),
                DialogKit.Field("Farbe", DialogKit.ColorRow(_color, c => _color = c, "Kalenderfarbe"))
            };
            var rightFields = new List<Control>
            {
                DialogKit.Field("Ort", _location),
                DialogKit.Field("Beschreibung", _description),
                DialogKit.Field("Erinnerungen", _reminderList),
                DialogKit.Field("Gäste", guests),
                vis
            };

            // Schmales Fenster → einspaltig.
            if (DialogKit.Host.IsNarrow)
            {
                var single = new StackPanel { Spacing = 14 };
                foreach (var c in leftFields.Concat(rightFields)) single.Children.Add(c);
                return single;
            }
            var two = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 24 };
            var left = new StackPanel { Spacing = 14 };
            var right = new StackPanel { Spacing = 14 };
            foreach (var c in leftFields) left.Children.Add(c);
            foreach (var c in rightFields) right.Children.Add(c);
            Grid.SetColumn(right, 1);
            two.Children.Add(left);
            two.Children.Add(right);
            return two;
        }

        public async Task<bool> RunAsync()
        {
            while (true)
            {
            var narrow = DialogKit.Host.IsNarrow;
            // Button 0 is Speichern; any other result, including cancel, leaves without saving.
            if (await DialogKit.Host.ShowAsync(_isNew ? "Neuer Termin" : "Termin bearbeiten", DialogKit.Mount(ref _holder, _content),
                    ["Speichern", "Abbrechen"], 0, 1, null, MaterialIconKind.CalendarPlus, width: 920, centerVertically: !narrow) != 0)
                return false;

            var edited = Build();
            if (_occ?.Series != null)
            {
                // Cancelling the scope question loops back and shows the same form again with its
                // edits intact.
                if (await SeriesScope.AskAsync("Serientermin ändern") is not { } scope) continue;
                // Series edits go through SeriesEdit with the chosen scope and the server's copy
                // of the events, and the resulting change set is applied.
                DialogKit.Service.Apply(SeriesEdit.ApplyEdit(_occ, edited, scope, DialogKit.Service.Store.ServerEvents));
            }
            else
            {
                DialogKit.Service.SaveEvent(edited);
            }
            return true;
            }
        }

        /// <summary>Felder → Termin.</summary>
        CalEvent Build()
        {
            // Writes into the cloned event held by the form, so Build mutates it in place and
            // returns it.
            var e = _event;
            e.Title = string.IsNullOrWhiteSpace(_title.Text) ? "(Ohne Titel)" : _title.Text.Trim();
            e.Location = (_location.Text ?? "").Trim();
            e.Description = (_description.Text ?? "").Trim();
            if (_allDay)
                EventTime.SetAllDay(e, DateOnly.FromDateTime(_start), DateOnly.FromDateTime(_end));
            else
                EventTime.SetTimed(e, _start, _end, e.Timezone);
            e.Rrule = _rule;
            e.CalendarId = ((Calendar)_calendarBox.SelectedItem!).Id;
            e.Color = _color;
            e.Reminders = [.. _reminders];
            e.Attendees = [.. _guests];
            // Index 1 is "Privat" and index 0 of _busy is "Beschäftigt", which match the order of
            // the labels given to the combos.
            e.Visibility = _visibility.SelectedIndex == 1 ? "private" : "default";
            e.Busy = _busy.SelectedIndex == 0;
            return e;
        }

        // ---- Datum/Zeit -----------------------------------------------------

        void SetStart(DateTime value, bool dateChanged)
        {
            // Keeps the duration: for 10:00–11:00, moving the start to 14:00 gives 14:00–15:00.
            var duration = _end - _start;
            _start = value;
            _end = value + duration;
            Sync();
            // Only date changes rebuild the recurrence, since the preset labels and rules use
            // weekday and day of month, not time.
            if (dateChanged) RefreshRecurrence(false);
        }

        void SetEnd(DateTime value)
        {
            // An end before the start is clamped: all-day to the start day, timed to start plus 30
            // minutes, so a start of 10:00 and an end of 09:00 gives 10:30. An end equal to the
            // start is kept.
            if (value < _start) value = _allDay ? _start : _start.AddMinutes(30);
            _end = value;
            Sync();
        }

        void SetAllDay(bool on)
        {
            // Returns early when the value is unchanged, so an echo from the switch does nothing.
            if (on == _allDay) return;
            _allDay = on;
            if (on)
            {
                _start = _start.Date;
                _end = _end.Date;
            }
            else
            {
                // Timed events start at 09:00 on their dates, and the end gets the configured
                // default duration in minutes added.
                _start = _start.Date.AddHours(9);
                _end = _end.Date.AddHours(9).AddMinutes(DialogKit.Settings.DefaultDuration);
            }
            // Ende einer Serie muss zur neuen Terminart passen
            if (RRule.TryParse(_rule, out var r))
            {
                // An UNTIL limit has to change type with the event: all-day uses a date, timed
                // uses a UTC instant. The value is converted and the other form is cleared.
                if (r.UntilUtc is not null || r.UntilDate is not null)
                {
                    if (on && r.UntilUtc is { } until)
                        r.UntilDate = DateOnly.FromDateTime(Tz.ToDisplay(until));
                    else if (!on && r.UntilDate is { } day)
                        r.UntilUtc = Tz.ToInstant(day.ToDateTime(new TimeOnly(23, 59, 59)), Tz.Display).UtcDateTime;
                    if (on) r.UntilUtc = null; else r.UntilDate = null;
                    _rule = r.ToString();
                }
            }
            Sync();
            // keepRule is true because the rule was already adjusted above and must not be
            // replaced by a preset.
            RefreshRecurrence(keepRule: true);
        }

        void Sync()
        {
            _sync = true;
            // Kalenderdaten bleiben Kalenderdaten, Zeit bleibt Zeit
            _startDate.SelectedDate = _start.Date;
            _endDate.SelectedDate = _end.Date;
            _startTime.Value = _start.TimeOfDay;
            _endTime.Value = _end.TimeOfDay;
            _startTime.IsVisible = _endTime.IsVisible = !_allDay;
            _sync = false;
        }

        // ---- Wiederholung ---------------------------------------------------

        int Nth => (_start.Day - 1) / 7 == 4 ? -1 : (_start.Day - 1) / 7 + 1;

        /// <summary>
        /// Builds the canonical rule text for each preset from _start; None and Custom give an
        /// empty string.
        /// </summary>
        string RuleFor(Rec kind) => kind switch
        {
            Rec.Daily => new RRule { Freq = Freq.Daily }.ToString(),
            Rec.Weekly => new RRule { Freq = Freq.Weekly, ByDay = { new WeekdayNum(0, _start.DayOfWeek) } }.ToString(),
            Rec.MonthlyNth => new RRule { Freq = Freq.Monthly, ByDay = { new WeekdayNum(Nth, _start.DayOfWeek) } }.ToString(),
            Rec.MonthlyDay => new RRule { Freq = Freq.Monthly, ByMonthDay = { _start.Day } }.ToString(),
            Rec.Yearly => new RRule { Freq = Freq.Yearly }.ToString(),
            Rec.Weekdays => new RRule
            {
                Freq = Freq.Weekly,
                ByDay = { new(0, DayOfWeek.Monday), new(0, DayOfWeek.Tuesday), new(0, DayOfWeek.Wednesday), new(0, DayOfWeek.Thursday), new(0, DayOfWeek.Friday) }
            }.ToString(),
            _ => ""
        };

        Rec Detect()
        {
            if (_rule.Length == 0) return Rec.None;
            if (!RRule.TryParse(_rule, out var r)) return Rec.Custom;
            // Fills BYDAY or BYMONTHDAY from the start date when the rule leaves them implicit, so
            // a plain weekly rule still matches the Weekly preset.
            if (r.Freq == Freq.Weekly && r.ByDay.Count == 0) r.ByDay.Add(new WeekdayNum(0, _start.DayOfWeek));
            if (r.Freq == Freq.Monthly && r.ByDay.Count == 0 && r.ByMonthDay.Count == 0) r.ByMonthDay.Add(_start.Day);
            var canon = r.ToString();
            // Compares the canonical text with each preset built from the current start; a weekly
            // rule on a Tuesday matches Weekly only when the start is a Tuesday, otherwise it is
            // Custom.
            return Enum.GetValues<Rec>().FirstOrDefault(k => k is not (Rec.None or Rec.Custom) && RuleFor(k) == canon,
                Rec.Custom);
        }

        string Label(Rec k) => k switch
        {
            Rec.None => "Einmalig",
            Rec.Daily => "Täglich",
            Rec.Weekly => "Wöchentlich am " + Format.WeekdayLong(_start.DayOfWeek),
            Rec.MonthlyNth => "Monatlich am " + (Nth == -1 ? "letzten" : Nth + ".") + " " + Format.WeekdayLong(_start.DayOfWeek),
            Rec.MonthlyDay => $"Monatlich am {_start.Day}.",
            Rec.Yearly => "Jährlich am " + _start.ToString("d. MMMM", Format.De),
            Rec.Weekdays => "Jeden Werktag (Mo–Fr)",
            _ => _kind == Rec.Custom ? Format.Recurrence(_rule, _start) : "Benutzerdefiniert…"
        };

        List<Rec> Kinds() => [.. Enum.GetValues<Rec>()];

        void RefreshRecurrence(bool keepRule)
        {
            // With keepRule false, a preset is rebuilt from the new start, so Weekly on Monday
            // becomes Weekly on Wednesday when the start moves to a Wednesday; Custom rules stay
            // unchanged.
            if (!keepRule && _kind is not (Rec.None or Rec.Custom)) _rule = RuleFor(_kind);
            var kinds = Kinds();
            _sync = true;
            // Labels are rebuilt each time because they include the start's weekday and date.
            _recurrence.ItemsSource = kinds.Select(Label).ToList();
            _recurrence.SelectedIndex = kinds.IndexOf(_kind);
            _sync = false;
            _editRule.IsVisible = _kind == Rec.Custom;
        }

        async Task RecurrenceChangedAsync()
        {
            // Skips programmatic changes and cleared selections.
            if (_sync || _recurrence.SelectedIndex < 0) return;
            var k = Kinds()[_recurrence.SelectedIndex];
            if (k == Rec.Custom)
            {
                // When the rule is already Custom, picking Custom changes nothing, because editing
                // goes through the pencil button. Otherwise the rule dialog opens, seeded with the
                // current rule or a weekly preset, and cancelling restores the previous choice
                // because _kind was not changed.
                if (_kind == Rec.Custom
                    || !await EditRuleAsync(_rule.Length > 0 ? _rule : RuleFor(Rec.Weekly)))
                    RefreshRecurrence(true);
                return;
            }
            _kind = k;
            _rule = RuleFor(k);
            RefreshRecurrence(true);
        }

        Task<bool> EditRuleAsync() => EditRuleAsync(_rule);

        async Task<bool> EditRuleAsync(string current)
        {
            // Null means the dialog was cancelled, and the current rule is kept.
            var rule = await RecurrenceDialog.ShowAsync(current, _start, _allDay);
            if (rule is null) return false;
            _rule = rule;
            // A rule made in the dialog may match a preset and then shows as that preset.
            _kind = Detect();
            RefreshRecurrence(true);
            return true;
        }

        // ---- Erinnerungen ---------------------------------------------------

        void RenderReminders()
        {
            _reminderList.Children.Clear();
            // Iterates over a copy, and each remove button removes by minute value and then
            // redraws the whole list.
            foreach (var m in _reminders.ToList())
            {
                var row = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 8 };
                row.Children.Add(UiKit.Icon(MaterialIconKind.Bell, 18));
                var text = new TextBlock { Text = Format.Minutes(m), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                var remove = UiKit.Tool(MaterialIconKind.Close, "Erinnerung entfernen", () =>
                {
                    _reminders.Remove(m);
                    RenderReminders();
                });
                Grid.SetColumn(remove, 2);
                row.Children.Add(remove);
                _reminderList.Children.Add(row);
            }
            // The add button is only shown while fewer than five reminders are set.
            if (_reminders.Count < 5)
            {
                _reminderList.Children.Add(UiKit.Tool(MaterialIconKind.Plus, "Erinnerung hinzufügen",
                    () => _ = AddReminderAsync(), "Erinnerung hinzufügen")
                    .Apply(b => b.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left));
            }
        }

        async Task AddReminderAsync()
        {
            // The presets the event does not already have are offered, with "Eigene …" always
            // appended last, so any pick at or past presets.Count means the custom entry.
            var presets = ReminderPresets.Where(m => !_reminders.Contains(m)).ToList();
            var options = presets.Select(m => (MaterialIconKind.Bell, Format.Minutes(m), (string?)null))
                .Append((MaterialIconKind.Edit, "Eigene …", (string?)null)).ToList();
            var pick = await DialogKit.Host.ChooseAsync("Erinnerung", options);
            // A negative pick means the chooser was dismissed.
            if (pick < 0) return;
            if (pick < presets.Count)
            {
                _reminders.Add(presets[pick]);
            }
            else
            {
                var text = await DialogKit.Host.InputAsync("Eigene Erinnerung",
                    "Minuten vor dem Termin (0 bis 40320):", "15",
                    s => !int.TryParse(s, out var v) || v < 0 || v > 40320 ? "Bitte eine Zahl zwischen 0 und 40320 eingeben." : null);
                if (text is null) return;
                var m = int.Parse(text);
                // A custom value already in the list is ignored without a message.
                if (_reminders.Contains(m)) return;
                _reminders.Add(m);
            }
            // Keeps reminders in ascending order after every add.
            _reminders.Sort();
            RenderReminders();
        }

        // ---- Gäste ----------------------------------------------------------

        void RenderGuests()
        {
            _guestList.Children.Clear();
            // Iterates over a copy because remove buttons change _guests and redraw the list;
            // guests are added through AddGuestAsync from the button or from Enter in the input.
            foreach (var g in _guests.ToList())
            {
                var row = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 8 };
                row.Children.Add(UiKit.Icon(MaterialIconKind.Account, 18));
                var text = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
                text.Children.Add(new TextBlock { Text = g.Display, TextTrimming = TextTrimming.CharacterEllipsis });
                // The @username line is shown only when the user name is set and differs from the
                // display name.
                if (g.Username.Length > 0 && g.Username != g.Display)
                    text.Children.Add(new TextBlock { Text = "@" + g.Username }.Apply(t
                        => { t.Classes.Add("mute"); t.Classes.Add("small"); }));
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                var remove = UiKit.Tool(MaterialIconKind.Close, "Gast entfernen", () =>
                {
                    _guests.Remove(g);
                    RenderGuests();
                });
                Grid.SetColumn(remove, 2);
                row.Children.Add(remove);
                _guestList.Children.Add(row);
            }
        }
    }
}
