using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using DateRail.App.Services;
using DateRail.Core.Recurrence;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;

namespace DateRail.App.Dialogs;

/// <summary>
/// Helpers shared by the dialogs.
/// </summary>
internal static class DialogKit
{
    public static DialogHost Host => DialogHost.Instance;
    public static CalendarService Service => CalendarService.Instance;
    public static AppSettings Settings => DateRailApp.Settings;

    /// <summary>A label above a control, the compact layout this app uses.</summary>
    public static StackPanel Field(string label, Control control) => new StackPanel
    {
        Spacing = 5,
        Children = { new TextBlock { Text = label, Classes = { "label" } }, control },
    };

    /// <summary>An icon in a narrow column beside the content.</summary>
    public static Grid IconRow(MaterialIconKind icon, Control content)
    {
        Grid row = new Grid { ColumnDefinitions = new("28,*") };
        MaterialIcon glyph = UiKit.Icon(icon, 18);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new(0, 2, 0, 0);
        // The foreground is bound to the resource rather than read once, so it follows theme
        // changes.
        glyph.Bind(TemplatedControl.ForegroundProperty,
            glyph.GetResourceObservable("TextDim"));
        row.Children.Add(glyph);
        Grid.SetColumn(content, 1);
        row.Children.Add(content);
        return row;
    }

    public static Avalonia.Controls.Shapes.Ellipse Dot(string hex, double size = 12) => new()
    {
        Width = size, Height = size,
        Fill = new Avalonia.Media.SolidColorBrush(Format.ParseColor(hex, "#4f8cff"), 1),
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static Control DotLabel(string hex, string text)
    {
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(Dot(hex));
        row.Children.Add(new TextBlock
        {
            Text = text, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        });
        return row;
    }

    /// <summary>A calendar's display name; family calendars are marked as such.</summary>
    public static string CalendarLabel(Core.Model.Calendar c)
        => c.Kind == "family" ? $"Familie: {c.Name}" : Service.NameOf(c);

    public static string? FamilyName(Core.Model.Calendar c)
    {
        if (c.Kind != "family") return null;
        // A family matches by either its Id or its CalendarId. The first match wins, and the
        // result is null when none matches.
        return Service.Store.Families.FirstOrDefault(f => f.Id == c.FamilyId || f.CalendarId == c.Id)?.Name;
    }

    public static string? OwnerName(Core.Model.Calendar c)
        => Service.Store.Families.SelectMany(f => f.Members).FirstOrDefault(m => m.UserId == c.OwnerId)?.Display;

    public static ComboBox Combo(IEnumerable<string> items, int selected, Action<int> changed)
    {
        ComboBox box = new ComboBox
        {
            ItemsSource = items.ToList(), SelectedIndex = selected,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // A cleared selection gives index -1 and is not reported.
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) changed(box.SelectedIndex); };
        return box;
    }

    /// <summary>
    /// A date field showing day, month and year. The value is always a whole
    /// day; <paramref name="changed"/> runs only when the date really changes,
    /// and a cleared field reverts to the last date.
    /// </summary>
    public static CalendarDatePicker DatePicker(DateTime value, Action<DateTime> changed)
    {
        DateTime last = value.Date;
        CalendarDatePicker picker = new CalendarDatePicker
        {
            SelectedDate = last,
            SelectedDateFormat = CalendarDatePickerFormat.Custom,
            CustomDateFormatString = "dd.MM.yyyy",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinWidth = 0,
        };
        picker.SelectedDateChanged += (_, _) =>
        {
            // Restoring the old date raises this event again. The second pass finds the date equal
            // to last, so changed does not run for a cleared field.
            if (picker.SelectedDate is not { } d) { picker.SelectedDate = last; return; }
            // Only the day is compared, so picking a different time on the same day is not a
            // change.
            if (d.Date != last) { last = d.Date; changed(last); }
        };
        return picker;
    }

    /// <summary>
    /// Enter in a single line field submits the dialog (the primary action)
    /// instead of the platform's default.
    /// </summary>
    public static void OnEnter(TextBox box, Action submit)
    {
        // Enter is swallowed in the tunnel phase, before the box's own key handling, so no line
        // break is inserted despite AcceptsReturn. MaxLines keeps the box one line tall.
        box.AcceptsReturn = true;
        box.MaxLines = 1;
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            submit();
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Swap a holder's content and return its new Border, for dialog sections
    /// that re-render without rebuilding the whole dialog.
    /// </summary>
    public static Border Mount(ref Border? holder, Control content)
    {
        // A control can have only one visual parent, so the old holder must let go of its child
        // before a new Border can take it. The caller must put the returned Border into the tree.
        if (holder != null) holder.Child = null;
        holder = new Border { Child = content };
        return holder;
    }

    /// <summary>
    /// A toggle as a switch control carrying its own label rather than a
    /// checkbox and a separate text block. Fires only on a change;
    /// <paramref name="changed"/> does not run for the programmed initial
    /// state.
    /// </summary>
    public static ToggleSwitch Switch(string text, bool value, Action<bool> changed)
    {
        ToggleSwitch s = new ToggleSwitch
        {
            Content = text, IsChecked = value, OnContent = "", OffContent = "",
        };
        // The handler is attached after the initial IsChecked, so the starting state never fires
        // it. An indeterminate (null) state reports as false.
        s.IsCheckedChanged += (_, _) => changed(s.IsChecked == true);
        return s;
    }

    /// <summary>
    /// The palette as clickable swatches, plus a "none" chip when
    /// <paramref name="noneLabel"/> is given. The selected swatch carries a
    /// visible ring; each swatch has its colour name as tooltip and accessible name.
    /// </summary>
    public static Control ColorRow(string current, Action<string> picked, string? noneLabel = null)
    {
        WrapPanel row = new WrapPanel();
        List<Action> refresh = new List<Action>();
        // current is captured and reassigned by every click handler, and each click then runs all
        // refresh actions. That way the none chip and every ring follow one shared selection. An
        // empty string means no colour.
        if (noneLabel != null)
        {
            ToggleButton none = new ToggleButton
            {
                Content = noneLabel, Margin = new(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            none.Classes.Add("chip");
            none.Click += (_, _) => { current = ""; picked(""); foreach (Action r in refresh) r(); };
            refresh.Add(() => none.IsChecked = current.Length == 0);
            none.IsChecked = current.Length == 0;
            row.Children.Add(none);
        }
        foreach ((string hex, string name) in Format.Colors)
        {
            Avalonia.Controls.Shapes.Ellipse ring = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 30, Height = 30, StrokeThickness = 2,
            };
            Button swatch = new Button
            {
                Width = 36, Height = 36, Padding = new Thickness(0),
                Background = Avalonia.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
                Content = new Panel { Children = { ring, Dot(hex, 20) } },
            };
            ToolTip.SetTip(swatch, name);
            Avalonia.Automation.AutomationProperties.SetName(swatch, name);
            swatch.Click += (_, _) => { current = hex; picked(hex); foreach (Action r in refresh) r(); };
            // Hex values are compared case-insensitively, so "#ABCDEF" selects the "#abcdef"
            // swatch.
            refresh.Add(() => ring.Stroke = string.Equals(hex, current, StringComparison.OrdinalIgnoreCase)
                ? Palette.Brush("Text")
                : Avalonia.Media.Brushes.Transparent);
            // Refresh actions run only after a click, so the starting ring is set here.
            ring.Stroke = string.Equals(hex, current, StringComparison.OrdinalIgnoreCase)
                ? Palette.Brush("Text") : Avalonia.Media.Brushes.Transparent;
            row.Children.Add(swatch);
        }
        return row;
    }

    /// <summary>Copies text to the clipboard and confirms it with a toast.</summary>
    public static async Task CopyAsync(Control from, string text, string toast)
    {
        IClipboard? clip = TopLevel.GetTopLevel(from)?.Clipboard;
        // Without a clipboard nothing is copied and no toast is shown.
        if (clip == null) return;
        await clip.SetTextAsync(text);
        Host.Toast(toast);
    }

    /// <summary>A multi-line read-only text area, the standard way to show
    /// detail text and logs in this app.</summary>
    public static TextBox ReadOnlyBox(string text) => new TextBox
    {
        Text = text, IsReadOnly = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12.5,
    };

    /// <summary>
    /// <paramref name="occ"/>'s event as a draft for the edit dialog: a copy
    /// carrying the series' recurrence and the occurrence's own time.
    /// </summary>
    public static Core.Model.CalEvent DraftFor(Occurrence occ)
    {
        // Edits go to a clone, so occ.Event stays unchanged until saved. When the occurrence
        // belongs to a series, the series' rule replaces the clone's own.
        Core.Model.CalEvent draft = occ.Event.Clone();
        if (occ.Series != null) draft.Rrule = occ.Series.Rrule;
        if (occ.AllDay) Core.Time.EventTime.SetAllDay(draft, occ.FirstDay, occ.LastDay);
        else Core.Time.EventTime.SetTimed(draft, occ.Start, occ.End, draft.Timezone);
        return draft;
    }

    /// <summary>The file type offered when saving iCalendar files.</summary>
    public static readonly FilePickerFileType IcsType = new("iCalendar (.ics)")
    {
        Patterns = new[] { "*.ics" },
        MimeTypes = new[] { "text/calendar" },
        AppleUniformTypeIdentifiers = new[] { "public.calendar-event" },
    };

    /// <summary>
    /// Saves iCalendar text through the system's save dialog, falling back to
    /// sharing the file where a save dialog does not exist.
    /// </summary>
    public static async Task ExportIcsAsync(string baseName, string ics)
    {
        // Every invalid file name character becomes '_', so "Urlaub/2" becomes "Urlaub_2". A name
        // that ends up empty after trimming falls back to "Kalender".
        string safe = new string(baseName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()).Trim();
        if (safe.Length == 0) safe = "Kalender";
        try
        {
            // The file is written to the cache first, so the save and share paths both work from
            // the same file.
            string tmp = Path.Combine(Platform.Current.CacheDirectory, safe + ".ics");
            Directory.CreateDirectory(Platform.Current.CacheDirectory);
            // UTF8Encoding(false) writes no byte order mark.
            await File.WriteAllTextAsync(tmp, ics, new System.Text.UTF8Encoding(false));
            if (TopLevel.GetTopLevel(Host)?.StorageProvider is { CanSave: true } provider)
            {
                IStorageFile? target = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Als .ics exportieren",
                    SuggestedFileName = safe,
                    DefaultExtension = "ics",
                    FileTypeChoices = new[] { IcsType },
                });
                // A null target means the user cancelled the dialog, so there is no toast and no
                // error.
                if (target == null) return;
                await Platform.Current.WriteStorageFileAsync(target, tmp);
                Host.Toast("Exportiert.");
                return;
            }
            // The share title uses the unsanitised baseName.
            if (!Platform.Current.ShareFile(tmp, "text/calendar", baseName))
                Host.Toast("Exportieren ist hier nicht möglich.");
        }
        catch (Exception ex)
        {
            await Host.MessageAsync("Export", $"Die Datei konnte nicht gespeichert werden: {ex.Message}", DialogKind.Warning);
        }
    }
}
