/*
 * Draws modal dialogs and short toasts over the rest of the view as children of one panel. Each
 * dialog is a Layer holding a scrim and a card. Push builds the layer, appends it to _layers and
 * inserts its view just before the toast stack, so toasts stay on top and newer dialogs cover
 * older ones. A layer finishes either through Click, which asks canConfirm first, or through
 * Close, which removes it and completes its task once. The public Show, Message, Confirm, Input
 * and Choose methods differ only in their content and buttons, and in how they map the resulting
 * index.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;

namespace Peldevio.Ui;

/// <summary>
/// Die Ebene über allem: modale Dialoge (gestapelt, der oberste ist aktiv) und kurze Hinweise (Toasts).
/// </summary>
public sealed class DialogHost : Panel
{
    /// <summary>Der zuletzt erzeugte Host.</summary>
    public static DialogHost Instance { get; private set; } = null!;

    /// <summary>
    /// Open dialogs in push order; the last entry is the one that Escape and CancelTop act on.
    /// </summary>
    readonly List<Layer> _layers = [];
    /// <summary>
    /// Stays the last child, so it draws above every dialog. It is not hit-testable, so toasts
    /// never catch clicks meant for the dialog or view beneath them.
    /// </summary>
    readonly StackPanel _toasts = new()
    {
        Spacing = 8, Margin = new Thickness(16, 16, 16, 28), IsHitTestVisible = false,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
    };

    public DialogHost()
    {
        // Each new host replaces Instance.
        Instance = this;
        Children.Add(_toasts);
        TopLevel? top = null;
        // The Escape handler sits on the TopLevel rather than on the host, so it fires wherever
        // focus is. It is attached on entering the visual tree and removed from the same TopLevel
        // on leaving it. Because it is added without handledEventsToo, a control that already
        // handled Escape keeps it.
        AttachedToVisualTree += (_, _) => { top = TopLevel.GetTopLevel(this); top?.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble); };
        DetachedFromVisualTree += (_, _) => top?.RemoveHandler(KeyDownEvent, OnKeyDown);
    }

    public bool HasOpenDialog => _layers.Count > 0;

    /// <summary>Schmales Fenster: Dialoge in voller Breite, der Editor einspaltig.</summary>
    public bool IsNarrow => Bounds.Width is > 0 and < 720;

    /// <summary>Schließt den obersten Dialog als abgebrochen; false, wenn keiner offen ist.</summary>
    public bool CancelTop()
    {
        // With no dialog open nothing happens, and Escape stays unhandled.
        if (_layers.Count == 0) return false;
        var top = _layers[^1];
        // Uses Close, not Click, so cancelling skips canConfirm and a validating dialog can always
        // be dismissed. The result is the layer's cancel index, which may be -1.
        top.Close(top.Cancel);
        return true;
    }

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Marked handled only when a dialog was actually closed; otherwise Escape still reaches
        // the view.
        if (e.Key == Key.Escape && CancelTop()) e.Handled = true;
    }

    public void Toast(string text, double seconds = 3)
    {
        var toast = new Border
        {
            Padding = new Thickness(16, 10), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            MaxWidth = 520, BoxShadow = BoxShadows.Parse("0 6 24 0 #80000000"),
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        };
        // The brushes come from resource observables, so a theme switch while the toast is showing
        // recolours it.
        toast.Bind(Border.BackgroundProperty, toast.GetResourceObservable("Bg3"));
        toast.Bind(Border.BorderBrushProperty, toast.GetResourceObservable("LineBright"));
        // New toasts stack below older ones at the bottom centre. Each is removed on its own
        // timer, after 3 seconds by default.
        _toasts.Children.Add(toast);
        DispatcherTimer.RunOnce(() => _toasts.Children.Remove(toast), TimeSpan.FromSeconds(seconds));
    }

    /// <summary>
    /// Zeigt einen modalen Dialog; Ergebnis ist der Index des geklickten Knopfs, sobald <paramref name="canConfirm"/> ihn zulässt.
    /// Escape, Zurück oder <see cref="CancelTop"/> ergeben <paramref name="cancel"/>.
    /// </summary>
    public Task<int> ShowAsync(string title, Control content, IReadOnlyList<string> buttons, int primary = 0, int cancel = -1,
        Func<int, bool>? canConfirm = null, MaterialIconKind? icon = null, double width = 480, bool centerVertically = true)
        => Push(title, content, buttons, primary, cancel, canConfirm, icon, width, centerVertically).Result.Task;

    /// <summary>
    /// Button 0 is always the primary one. A single button doubles as the cancel result, so Escape
    /// on a plain message returns 0, like a click on OK.
    /// </summary>
    public Task<int> MessageAsync(string title, string text, DialogKind kind = DialogKind.Info, IReadOnlyList<string>? buttons = null)
    {
        buttons ??= ["OK"];
        var icon = kind switch
        {
            DialogKind.Question => MaterialIconKind.HelpCircleOutline,
            DialogKind.Warning => MaterialIconKind.AlertOutline,
            DialogKind.Error => MaterialIconKind.AlertCircleOutline,
            _ => MaterialIconKind.InformationOutline,
        };
        // Mehrere Knöpfe: Escape wählt keinen davon (-1).
        return ShowAsync(title, new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, buttons, 0,
            buttons.Count == 1 ? 0 : -1, null, icon, 440);
    }

    /// <summary>
    /// The cancel index is 1, so Escape or CancelTop return false, just like the second button.
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, string text, string confirmText = "OK", string cancelText = "Abbrechen")
        => await ShowAsync(title, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, [confirmText, cancelText], 0, 1,
            null, MaterialIconKind.HelpCircleOutline, 440) == 0;

    /// <summary>Fragt einen Text ab; null bei Abbruch. Der Fehlertext von <paramref name="validate"/> steht unter dem Feld und hält OK zurück.</summary>
    public async Task<string?> InputAsync(string title, string prompt, string initial = "", Func<string, string?>? validate = null,
        string confirmText = "OK", string placeholder = "", bool required = true)
    {
        var box = new TextBox { Text = initial, PlaceholderText = placeholder };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false, FontSize = 12.5 };
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Danger"));
        var body = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap }, box, error } };
        // An empty or whitespace-only required field is reported only while submitting; during
        // typing it clears the message instead. The validator receives the untrimmed text and runs
        // in both cases.
        string? Problem(bool submitting)
        {
            var text = box.Text ?? "";
            if (required && text.Trim().Length == 0) return submitting ? "Bitte etwas eingeben." : null;
            return validate?.Invoke(text);
        }
        void ShowProblem(string? p) { error.Text = p; error.IsVisible = p != null; }
        // Re-checks on each keystroke only once an error is visible, so the message disappears as
        // soon as the input becomes valid.
        box.TextChanged += (_, _) => { if (error.IsVisible) ShowProblem(Problem(false)); };
        // Button 1 is the cancel button and passes without checks. Button 0 shows the problem, if
        // any, and closes the dialog only when there is none.
        var layer = Push(title, body, [confirmText, "Abbrechen"], 0, 1, i =>
        {
            if (i != 0) return true;
            var p = Problem(true);
            ShowProblem(p);
            return p == null;
        }, null, 420, true);
        // Enter goes through Click(0), so it faces the same validation as the confirm button.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; layer.Click(0); } };
        // Posted at Loaded priority because the box is not yet in the visual tree when this runs.
        // It is queued after Push's own focus request for the card, so the box ends up focused.
        Dispatcher.UIThread.Post(() => { box.Focus(); box.SelectAll(); }, DispatcherPriority.Loaded);
        // Any result other than 0, including 1 from Escape or CancelTop, becomes null.
        return await layer.Result.Task == 0 ? box.Text ?? "" : null;
    }

    /// <summary>Auswahl aus einer Liste; -1 bei Abbruch.</summary>
    public async Task<int> ChooseAsync(string title, IReadOnlyList<(MaterialIconKind Icon, string Text, string? Detail)> options)
    {
        var list = new StackPanel { Spacing = 2 };
        // Declared before the loop because the row handlers need the layer that Push only returns
        // afterwards. The handlers read it when clicked, by which time it is set.
        Layer? layer = null;
        // Ergebnis 0 ist der Abbruch-Knopf, die Optionen folgen ab 1.
        for (var i = 0; i < options.Count; i++)
        {
            // Copied per iteration so that each handler keeps its own value. Picking the third
            // option closes with 3, which the final subtraction turns into 2.
            var result = i + 1;
            list.Children.Add(UiKit.Row(options[i].Icon, options[i].Text, options[i].Detail, () => layer?.Close(result)));
        }
        // A primary of -1 leaves the cancel button in ghost style. Its index 0, also used by
        // Escape, becomes -1 after the subtraction.
        layer = Push(title, list, ["Abbrechen"], -1, 0, null, null, 400, true);
        return await layer.Result.Task - 1;
    }

    Layer Push(string title, Control content, IReadOnlyList<string> buttons, int primary, int cancel,
        Func<int, bool>? canConfirm, MaterialIconKind? icon, double width, bool centerVertically)
    {
        var layer = new Layer(this, cancel, canConfirm);
        var scrim = new Border();
        scrim.Bind(Border.BackgroundProperty, scrim.GetResourceObservable("Scrim"));

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        if (icon is { } k)
        {
            // Added before the title, so it takes the DockPanel's default left dock while the
            // title fills the rest of the head.
            var ic = UiKit.Icon(k, 22);
            ic.Margin = new Thickness(0, 0, 10, 0);
            ic.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, ic.GetResourceObservable("Accent"));
            head.Children.Add(ic);
        }
        head.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }.Clazz("h2"));
        DockPanel.SetDock(head, Dock.Top);

        // Zu breite Knöpfe brechen in eine neue Zeile um, statt über die Karte hinauszuragen.
        var row = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, ItemsAlignment = WrapPanelItemsAlignment.End, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0) };
        for (var i = 0; i < buttons.Count; i++)
        {
            // Copy of the loop variable, so each click reports its own index.
            var index = i;
            var b = new Button { Content = buttons[i], MinWidth = 88, HorizontalContentAlignment = HorizontalAlignment.Center };
            // Only the button at primary gets the accent style; a primary outside the range, such
            // as -1, leaves every button as ghost.
            b.Classes.Add(i == primary ? "primary" : "ghost");
            b.Click += (_, _) => layer.Click(index);
            row.Children.Add(b);
        }
        DockPanel.SetDock(row, Dock.Bottom);

        var dock = new DockPanel();
        dock.Children.Add(head);
        dock.Children.Add(row);
        // Added last, so the DockPanel lets it fill the space between the head and the buttons.
        // Long content scrolls vertically and wraps to the card width.
        dock.Children.Add(new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        // Read once at push time. A narrow host gets a card with automatic width, stretched with
        // an 8 margin; otherwise the card is width wide (480 by default for ShowAsync) and
        // centred.
        var narrow = IsNarrow;
        var card = new Border
        {
            Child = dock, Padding = new Thickness(20), CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1),
            Width = narrow ? double.NaN : width, Margin = new Thickness(narrow ? 8 : 24),
            HorizontalAlignment = narrow ? HorizontalAlignment.Stretch : HorizontalAlignment.Center,
            VerticalAlignment = centerVertically ? VerticalAlignment.Center : VerticalAlignment.Top,
            BoxShadow = BoxShadows.Parse("0 12 48 0 #A0000000"),
        };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("Bg1"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("LineBright"));
        // Klicks sollen nicht durch die Karte auf den Schleier fallen.
        card.PointerPressed += (_, e) => e.Handled = true;

        // Scrim and card share one grid cell, so the scrim covers the whole host behind the card.
        layer.View = new Grid { Children = { scrim, card } };
        _layers.Add(layer);
        // Inserted just before the toast stack: above earlier dialogs, below the toasts.
        Children.Insert(Children.IndexOf(_toasts), layer.View);
        // Der Fokus wandert in den Dialog, damit Tasten nicht die Ansicht dahinter erreichen.
        card.Focusable = true;
        Dispatcher.UIThread.Post(() => card.Focus(), DispatcherPriority.Loaded);
        return layer;
    }

    /// <summary>
    /// One open dialog: its view, its result task and the rules for finishing it.
    /// </summary>
    sealed class Layer(DialogHost host, int cancel, Func<int, bool>? canConfirm)
    {
        /// <summary>
        /// Completed once, with a button index or the cancel value.
        /// </summary>
        public readonly TaskCompletionSource<int> Result = new();
        public int Cancel => cancel;
        public Control View = null!;

        public void Click(int index)
        {
            // A null canConfirm accepts every index.
            if (canConfirm == null || canConfirm(index)) Close(index);
        }

        public void Close(int result)
        {
            // Only the first Close per layer has an effect. Later calls, such as a click after
            // Escape has already closed the layer, return here without touching the view or the
            // result.
            if (!host._layers.Remove(this)) return;
            host.Children.Remove(View);
            Result.TrySetResult(result);
        }
    }
}
