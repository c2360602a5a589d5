/*
 * Builds the app's main screen in code and steers navigation, search and creating or moving
 * events. A root grid stacks the shell (top bar over a body with sidebar and view host), a drawer
 * overlay and the dialog host; the login screen, when shown, sits beneath them while the shell is
 * hidden. The shared state is the mode key, the anchor date, the narrow flag and the search flag.
 * Navigation methods update that state and then call Redraw, which shows the current view at the
 * anchor and refreshes the title, sync button and sidebar. Service change events are debounced
 * through a timer into Redraw. Width changes switch the sidebar between a fixed column and a
 * drawer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DateRail.App.Dialogs;
using DateRail.App.Services;
using DateRail.App.Views;
using DateRail.Core.Auth;
using DateRail.Core.Model;
using DateRail.Core.Recurrence;
using DateRail.Core.Time;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using static Peldevio.Ui.UiKit;
using Calendar = DateRail.Core.Model.Calendar;

namespace DateRail.App;

/// <summary>Die Hauptansicht mit Randleiste, Werkzeugleiste und Kalenderansicht. Auf schmalen
/// Bildschirmen wird die Randleiste zur Schublade. Wischen wechselt den Zeitraum.</summary>
public sealed class MainView : UserControl, ICalHost
{
    /// <summary>
    /// Reads the shared service on each access, so every handler below talks to the same instance.
    /// </summary>
    private CalendarService Svc => CalendarService.Instance;
    /// <summary>Der Titel ändert sich</summary>
    public event EventHandler<string>? TitleChanged;
    /// <summary>Die Anwendung soll beendet werden.</summary>
    public event EventHandler? QuitRequested;

    readonly AppSettings _settings;
    readonly bool _mobile;
    readonly Grid _root;
    /// <summary>
    /// Hosts dialogs and toasts. It is added to the root last, so it draws above the shell and the
    /// drawer.
    /// </summary>
    readonly DialogHost Dialogs;
    readonly Grid _shell;
    readonly Grid _body;
    readonly Border _sidebarHost;
    readonly ContentControl _viewHost;
    readonly Panel _drawerLayer;
    readonly Border _drawerHost;
    readonly TextBlock _titleText;
    readonly StackPanel _viewTabs;
    readonly TextBox _search;
    readonly Button _syncButton;
    readonly Button _fab;
    /// <summary>
    /// The login screen while it is shown, otherwise null. ShowLogin returns early when it is set,
    /// and Start removes it.
    /// </summary>
    Control? _login;
    /// <summary>
    /// One view instance per mode key from ViewModes. BuildViews replaces them all, so hold no
    /// reference to an old instance across a settings change.
    /// </summary>
    readonly Dictionary<string, CalView> _views = new();
    CalView? _view;
    /// <summary>
    /// Stays empty until the first SetMode. BuildViews tests its length to decide whether a mode
    /// must be applied again.
    /// </summary>
    string _mode = "";
    /// <summary>
    /// Holds a date without a time of day; GoTo and ShowDay strip the time before storing it.
    /// </summary>
    DateTime _anchor = DateTime.Today;
    /// <summary>
    /// The layout class from the last width check. UpdateLayoutMode compares against it, so the
    /// sidebar is rebuilt only when the class flips.
    /// </summary>
    bool _narrow;
    /// <summary>
    /// While true, the list view holds fixed search hits and Redraw must not call Show on it, or
    /// the hits would be replaced by the normal list.
    /// </summary>
    bool _searchActive;
    /// <summary>
    /// Debounce for service changes: each Changed event restarts the timer, so a burst of changes
    /// yields one Redraw 120 ms after the last one.
    /// </summary>
    readonly DispatcherTimer _redraw = new() { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// Replaced for each sign-in attempt; the cancel button cancels whichever attempt is running.
    /// </summary>
    CancellationTokenSource? _loginCts;
    /// <summary>
    /// The key is used for the views dictionary, the saved setting and the tab tags. The mode
    /// chooser maps its returned index back through this array, so the order shown there follows
    /// the array order.
    /// </summary>
    static readonly (string Key, string Label, MaterialIconKind Icon)[] ViewModes =
    {
        ("Tag", "Tag", MaterialIconKind.CalendarToday), ("3Tage", "3 Tage", MaterialIconKind.CalendarRange),
        ("Woche", "Woche", MaterialIconKind.CalendarWeek), ("Monat", "Monat", MaterialIconKind.CalendarMonth),
        ("Jahr", "Jahr", MaterialIconKind.CalendarBlank), ("Liste", "Terminübersicht", MaterialIconKind.Ballot)
    };

    public MainView()
    {
        // Settings are read once here and saved in place whenever view, sidebar or update choices
        // change.
        _settings = DateRailApp.Settings;
        _mobile = Platform.Current.IsMobile;
        _root = new Grid();
        Dialogs = new DialogHost();
        _shell = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        _body = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        _sidebarHost = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        _viewHost = new ContentControl();
        _drawerLayer = new Panel { IsVisible = false };
        _drawerHost = new Border
            { HorizontalAlignment = HorizontalAlignment.Left, BorderThickness = new Thickness(0, 0, 1, 0), Width = 300 };
        _titleText = new TextBlock { FontSize = 19, FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _viewTabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center };
        _search = new TextBox { Watermark = "Suchen", Width = 210, VerticalAlignment = VerticalAlignment.Center };
        Focusable = true;
        if (_mobile) Classes.Add("touch");
        // Brushes are bound to theme resources rather than set, so they follow palette changes
        // without a rebuild.
        Bind(TemplatedControl.ForegroundProperty, this.GetResourceObservable("Text")); Bind(TemplatedControl.BackgroundProperty, this.GetResourceObservable("Bg0"));
        FontSize = 13.5;
        _sidebarHost.Bind(Border.BackgroundProperty, _sidebarHost.GetResourceObservable("Bg1"));
        _sidebarHost.Bind(Border.BorderBrushProperty, _sidebarHost.GetResourceObservable("Line"));
        _drawerHost.Bind(Border.BackgroundProperty, _drawerHost.GetResourceObservable("Bg1"));
        _drawerHost.Bind(Border.BorderBrushProperty, _drawerHost.GetResourceObservable("LineBright"));
        _drawerHost.BoxShadow = BoxShadows.Parse("8 0 32 0 #A0000000");
        var scrim = new Border();
        scrim.Bind(Border.BackgroundProperty, scrim.GetResourceObservable("Scrim"));
        // Tapping the dimmed area beside the drawer closes it. Marking the event handled keeps the
        // tap from reaching the view underneath.
        scrim.PointerPressed += (_, e) => { CloseDrawer(); e.Handled = true; };
        _drawerLayer.Children.Add(scrim);
        _drawerLayer.Children.Add(_drawerHost);

        // The sync button's icon and tooltip are filled in later by UpdateSyncButton, following
        // the service's sync state.
        _syncButton = Tool(MaterialIconKind.Sync, "Abgleichen", () => SyncWithFeedbackAsync());
        _fab = new Button { Width = 58, Height = 58, CornerRadius = new CornerRadius(18),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 18, 22) };
        _fab.Classes.Add("primary");
        _fab.Content = Icon(MaterialIconKind.Add, 28);
        _fab.HorizontalContentAlignment = HorizontalAlignment.Center;
        _fab.VerticalContentAlignment = VerticalAlignment.Center;
        _fab.Padding = new Thickness(0);
        ToolTip.SetTip(_fab, "Termin erstellen");
        // The floating button creates a timed event at the start chosen by DefaultNewStart.
        // UpdateLayoutMode shows it only on narrow widths or mobile.
        _fab.Click += (_, _) => CreateAt(DefaultNewStart(), false);

        // The top bar stays in row 0 by default, and the body takes the remaining row.
        Grid.SetRow(_body, 1);
        _shell.Children.Add(BuildTopBar());
        _shell.Children.Add(_body);
        _body.Children.Add(_sidebarHost);
        var centerHost = new Panel();
        centerHost.Children.Add(_viewHost);
        // The floating button shares a Panel with the view host, so it floats over the view at the
        // bottom right instead of taking layout space.
        centerHost.Children.Add(_fab);
        Grid.SetColumn(centerHost, 1);
        _body.Children.Add(centerHost);

        // Child order sets the stacking: shell at the bottom, then the drawer overlay, then
        // dialogs on top.
        _root.Children.Add(_shell);
        _root.Children.Add(_drawerLayer);
        _root.Children.Add(Dialogs);
        Content = _root;

        // Stopping first makes the timer a one-shot, so Redraw runs once per burst.
        _redraw.Tick += (_, _) => { _redraw.Stop(); Redraw(); };
        Svc.Changed += (_, _) => { _redraw.Stop(); _redraw.Start(); };
        Svc.SyncStateChanged += (_, _) => UpdateSyncButton();
        // When the service signs out, the shell is hidden and the login screen returns.
        Svc.SignedOut += (_, _) => ShowLogin();
        Svc.ReminderDue += (_, r) => Dialogs.Toast($"🔔 {r.Title}\n{r.Text}", 10);
        // Views are rebuilt so they pick up changed settings; BuildViews puts the current mode's
        // new instance on screen before the redraw.
        SettingsDialog.SettingsChanged += (_, _) => { BuildViews(); Redraw(); };
        Palette.Changed += (_, _) => Redraw();
        SetupViewSwipe(centerHost);

        // The TopLevel exists only once the control is in the visual tree, so back, key and inset
        // handling are wired up here instead of in the constructor.
        AttachedToVisualTree += (_, _) =>
        {
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;
            top.BackRequested += OnBackRequested;
            // Tunnel routing lets this handler see keys before focused children do, which is why
            // OnPreviewKeyDown must skip text boxes itself.
            top.AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
            if (_mobile)
            {
                var insets = top.InsetsManager;
                if (insets != null)
                {
                    insets.DisplayEdgeToEdgePreference = true;
                    insets.SystemBarColor = Palette.Current.Bg1;
                    // Bottom padding is the larger of the safe-area inset and the part hidden by
                    // an open on-screen keyboard. Example: a client height of 800 and a keyboard
                    // top of 500 give 300, which beats a safe-area bottom of 24.
                    void Pad()
                    {
                        var p = insets.SafeAreaPadding;
                        double keyboard = top.InputPane is { State: Avalonia.Controls.Platform.InputPaneState.Open }     
                            ? Math.Max(0, top.ClientSize.Height - top.InputPane.OccludedRect.Top) : 0;
                        Padding = new Thickness(p.Left, p.Top, p.Right, Math.Max(p.Bottom, keyboard));
                    }
                    insets.SafeAreaChanged += (_, _) => Pad();
                    var pane = top.InputPane;
                    if (pane != null) pane.StateChanged += (_, _) => Pad();
                    Pad();
                    // On mobile the control's own background becomes Bg1, so the padded strips
                    // behind the system bars match the bar colour set above.
                    Bind(BackgroundProperty, this.GetResourceObservable("Bg1"));
                }
            }
        };
        // Each resize reclassifies the layout. This is also the first call that builds the
        // sidebar, because BuildSidebar is first reached from here.
        SizeChanged += (_, e) => UpdateLayoutMode(e.NewSize.Width);
        // Views must exist before Start, since SetMode looks the mode up in the dictionary.
        BuildViews();
        if (Svc.IsSignedIn) Start(); else ShowLogin();
    }

    // --- Start und Anmeldung --------------------------------------------

    void Start()
    {
        if (_login != null) { _root.Children.Remove(_login); _login = null; }
        _shell.IsVisible = true;
        // A saved view wins. Otherwise mobile starts with three days and desktop with the week;
        // SetMode turns an unknown saved key into the week.
        var startView = _settings.View.Length > 0 ? _settings.View : _mobile ? "3Tage" : "Woche";
        SetMode(startView);
        // The sync is started without awaiting it; its results arrive through service events and
        // the debounced redraw.
        _ = Svc.SyncNowAsync();
        if (!_mobile && _settings.CheckUpdatesOnStartup) _ = CheckUpdatesQuietAsync();
    }

    void ShowLogin()
    {
        // The shell is hidden before the early return, so a second sign-out still hides it while
        // reusing the existing login screen.
        _shell.IsVisible = false;
        CloseDrawer();
        if (_login != null) return;
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center, IsVisible = false };
        status.Classes.Add("dim");
        // Both buttons are declared before either is created, so each button's handler can reach
        // the other.
        Button? signIn = null, cancel = null;
        signIn = Primary("Mit GalvoVel-Konto anmelden", async () =>
        {
            // Each click gets a fresh token source, so Cancel affects only the attempt now
            // running.
            _loginCts = new CancellationTokenSource();
            signIn!.IsEnabled = false; cancel!.IsVisible = true; status.IsVisible = true;
            status.Text = Platform.Current.SignInHint;
            try
            {
                await Svc.SignInAsync(_loginCts.Token);
                Start();
                Dialogs.Toast("Willkommen, " + Svc.AccountName + "!");
            }
            catch (OperationCanceledException)
            {
                status.Text = "Anmeldung abgebrochen.";
            }
            catch (Exception ex)
            {
                // Authentication errors carry a message meant for display and are shown as they
                // are; any other error gets a generic prefix.
                status.Text = ex is AuthException ? ex.Message : "Anmeldung fehlgeschlagen: " + ex.Message;
            }
            finally { signIn.IsEnabled = true; cancel.IsVisible = false; }
        });
        signIn.HorizontalAlignment = HorizontalAlignment.Stretch;
        signIn.HorizontalContentAlignment = HorizontalAlignment.Center;
        signIn.Height = 46;
        signIn.VerticalContentAlignment = VerticalAlignment.Center;
        signIn.FontSize = 15;
        cancel = Ghost("Abbrechen", () => { _loginCts?.Cancel(); });
        cancel.IsVisible = false;
        cancel.HorizontalAlignment = HorizontalAlignment.Center;

        var box = new StackPanel { Spacing = 14, MaxWidth = 420, Margin = new Thickness(24),
            VerticalAlignment = VerticalAlignment.Center };
        box.Children.Add(Logo(84));
        box.Children.Add(new TextBlock { Text = "DateRail", FontSize = 30, FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center });
        box.Children.Add(new TextBlock { Text = AppInfo.Tagline, FontSize = 15,
            Classes = { "accent" }, HorizontalAlignment = HorizontalAlignment.Center });
        var points = new StackPanel { Spacing = 8, Margin = new Thickness(0, 10) };
        foreach (var (kind, text) in new (MaterialIconKind Kind, string Text)[]
        {
            (MaterialIconKind.CalendarClock, "Deine Termine auf Handy, Windows und Linux – immer abgeglichen"),
            (MaterialIconKind.AccountMultiple, "Familien gründen: gemeinsamer Kalender, Termine untereinander sichtbar"),
            (MaterialIconKind.BellRing, "Erinnerungen, Wiederholungen, Einladungen mit Zu- und Absage"),
            (MaterialIconKind.ShieldLock, "Gespeichert auf GalvoVel-Servern, nicht bei Google")
        })
        {
            var p = new DockPanel();
            var ic = Icon(kind, 20);
            ic.Margin = new Thickness(0, 0, 12, 0);
            ic.Bind(TemplatedControl.ForegroundProperty, ic.GetResourceObservable("Accent"));
            p.Children.Add(ic);
            p.Children.Add(new TextBlock { Text = text, Classes = { "dim" }, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center });
            points.Children.Add(p);
        }
        box.Children.Add(points);
        box.Children.Add(signIn);
        box.Children.Add(cancel);
        box.Children.Add(status);
        var register = Ghost("Noch kein Konto? Kostenlos registrieren",
            () => Platform.Current.OpenUrl("https://auth.galvovel.example/register"));
        register.HorizontalAlignment = HorizontalAlignment.Center;
        box.Children.Add(register);
        var scroll = new Border
        {
            Child = new ScrollViewer
            {
                Content = box,
                HorizontalContentAlignment = HorizontalAlignment.Center
            }
        };
        scroll.Bind(Border.BackgroundProperty, scroll.GetResourceObservable("AppBackground"));
        _login = scroll;
        // Inserted at index 0, so the drawer overlay and dialog host still draw above it while the
        // hidden shell takes no space.
        _root.Children.Insert(0, scroll);
    }

    /// <summary>
    /// Loads the bundled logo image. Any failure while opening or decoding it falls back to a
    /// calendar icon of the same size.
    /// </summary>
    static Control Logo(double size)
    {
        try
        {
            using var s = Avalonia.Platform.AssetLoader.Open(new Uri("avares://DateRail.App/Assets/logo.png"));
            return new Image { Source = new Avalonia.Media.Imaging.Bitmap(s),
                Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center };
        }
        catch { return Icon(MaterialIconKind.CalendarMonth, size); }
    }

    // --- Aufbau ---------------------------------------------------------

    Control BuildTopBar()
    {
        // Navigation is docked left and tools right; the title is the last dock child, so it fills
        // the space between them and trims with an ellipsis.
        var bar = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(6, 6, 10, 6) };
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("Bg1"));
        bar.Bind(Border.BorderBrushProperty, bar.GetResourceObservable("Line"));
        var dock = new DockPanel();

        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center };
        nav.Children.Add(Tool(MaterialIconKind.Menu, "Seitenleiste", ToggleSidebar));
        // Kept in a field so UpdateLayoutMode can tighten its margin on narrow widths.
        _todayButton = Ghost("Heute", () => GoTo(DateTime.Today));
        _todayButton.Margin = new Thickness(6, 0);
        nav.Children.Add(_todayButton);
        nav.Children.Add(Tool(MaterialIconKind.ChevronLeft, "Zurück", () => StepView(-1)));
        nav.Children.Add(Tool(MaterialIconKind.ChevronRight, "Weiter", () => StepView(1)));
        DockPanel.SetDock(nav, Dock.Left);
        dock.Children.Add(nav);

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center };
        _search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { RunSearch(_search.Text ?? ""); e.Handled = true; }
            if (e.Key == Key.Escape) { _search.Text = ""; RunSearch(""); e.Handled = true; }
        };
        tools.Children.Add(_search);
        var search = Tool(MaterialIconKind.Magnify, "Suchen", async () =>
        {
            var q = await Dialogs.InputAsync("Suchen", "Titel, Ort, Beschreibung oder Gast:", _search.Text ?? "",
                required: false, confirmText: "Suchen");
            if (q != null) RunSearch(q);
        });
        // The Tag strings are read by UpdateLayoutMode to show or hide each button by width class.
        search.Tag = "search";
        tools.Children.Add(search);
        tools.Children.Add(_viewTabs);
        var mode = Tool(MaterialIconKind.ViewDashboard, "Ansicht", async () =>
        {
            // Only a non-negative index switches the mode; any other result leaves the view
            // unchanged.
            int i = await Dialogs.ChooseAsync("Ansicht", ViewModes.Select(m => (m.Icon, m.Label, (string?)null)).ToList());
            if (i >= 0) SetMode(ViewModes[i].Key);
        });
        mode.Tag = "mode";
        tools.Children.Add(mode);
        tools.Children.Add(_syncButton);
        var families = Tool(MaterialIconKind.AccountGroup, "Familien", () =>
            FamiliesDialog.ShowAsync());
        // Buttons tagged wide are hidden on narrow widths, where the drawer offers the same
        // actions.
        families.Tag = "wide";
        tools.Children.Add(families);
        var settings = Tool(MaterialIconKind.Cog, "Einstellungen", () => SettingsDialog.ShowAsync());
        settings.Tag = "wide";
        tools.Children.Add(settings);
        DockPanel.SetDock(tools, Dock.Right);
        dock.Children.Add(tools);

        _titleText.Margin = new Thickness(10, 0);
        // Added after both docked panels so it gets the leftover width.
        dock.Children.Add(_titleText);
        foreach (var (key, label, _) in ViewModes)
        {
            var rb = new RadioButton { Content = label, GroupName = "ansicht",
                Tag = key }; rb.Classes.Add("tab");
            // The `_mode != key` check stops a loop: SetMode sets IsChecked on every tab, which
            // raises this event again for the selected tab. During a search, the list tab leaves the hits.
            rb.IsCheckedChanged += (_, _) => { if (rb.IsChecked == true && (_mode != key || _searchActive)) SetMode(key); };
            _viewTabs.Children.Add(rb);
        }
        bar.Child = dock;
        // Kept so UpdateLayoutMode can walk the tool buttons by tag.
        _topRight = tools;
        return bar;
    }
    StackPanel? _topRight;
    Button? _todayButton;

    void UpdateLayoutMode(double width)
    {
        // Two thresholds give three layouts. Example: at 900 the width is medium but not narrow,
        // so the tabs hide and the mode button appears, while the search box and the wide buttons
        // stay.
        bool narrow = width < 760;
        bool medium = width < 1150;
        _viewTabs.IsVisible = !medium;
        _search.IsVisible = !narrow;
        if (_topRight != null)
            foreach (var b in _topRight.Children.OfType<Button>())
            {
                if (Equals(b.Tag, "mode")) b.IsVisible = medium;
                if (Equals(b.Tag, "search")) b.IsVisible = narrow;
                if (Equals(b.Tag, "wide")) b.IsVisible = !narrow;
            }
        // The floating create button covers for the sidebar's create button, which exists only in
        // the wide layout.
        _fab.IsVisible = narrow || _mobile;
        // During a search the title shows the hit count and is left alone.
        if (_view != null && !_searchActive)
            _titleText.Text = narrow ? ShortTitle(_view.Title) : _view.Title;
        _titleText.FontSize = narrow ? 16 : 19;
        _titleText.Margin = new Thickness(narrow ? 4 : 10, 0);
        if (_todayButton != null) _todayButton.Margin = new Thickness(narrow ? 2 : 6, 0);
        // A null sidebar child means the sidebar was never built or is closed, so it is built
        // here. Otherwise it is rebuilt only when the layout flips between drawer and column.
        if (narrow != _narrow || _sidebarHost.Child == null)
        {
            _narrow = narrow;
            BuildSidebar();
        }
    }

    /// <summary>
    /// On narrow widths the menu button toggles the drawer without touching settings. On wide
    /// widths it flips the saved open state and rebuilds.
    /// </summary>
    void ToggleSidebar()
    {
        if (_narrow)
        {
            if (_drawerLayer.IsVisible) CloseDrawer(); else OpenDrawer();
            return;
        }
        _settings.SidebarOpen = !_settings.SidebarOpen;
        _settings.Save();
        BuildSidebar();
    }
    /// <summary>
    /// Content is built fresh before opening, because Redraw skips rebuilding the narrow sidebar
    /// while the drawer is closed.
    /// </summary>
    void OpenDrawer() { BuildSidebar(); _drawerLayer.IsVisible = true; }
    void CloseDrawer() => _drawerLayer.IsVisible = false;

    /// <summary>
    /// States are checked in a fixed order: running sync, then offline, then pending changes, then
    /// idle with the last sync time in local hours and minutes.
    /// </summary>
    void UpdateSyncButton()
    {
        (MaterialIconKind icon, string tip) st = Svc.Syncing
            ? (MaterialIconKind.SyncCircle, "Wird abgeglichen …")
            : Svc.Offline
                ? (MaterialIconKind.CloudOffOutline, $"Offline – {Svc.Store.PendingCount} Änderung(en) warten. Klicken zum erneuten Versuch.")
                : Svc.Store.PendingCount > 0
                    ? (MaterialIconKind.CloudUpload, "Änderungen werden übertragen")
                    : (MaterialIconKind.Sync, Svc.Store.LastSync is { } ls
                        ? "Abgeglichen um " + ls.ToLocalTime().ToString("HH:mm") : "Abgleichen");
        _syncButton.Content = Icon(st.icon, 18);
        ToolTip.SetTip(_syncButton, st.tip);
    }

    /// <summary>
    /// A null report ends without a toast; only a completed report gives feedback, and an offline
    /// report says that changes are kept.
    /// </summary>
    async Task SyncWithFeedbackAsync()
    {
        var report = await Svc.SyncNowAsync();
        if (report == null) return;
        Dialogs.Toast(report.Offline
            ? "Keine Verbindung zum Kalender-Server – Änderungen bleiben gespeichert und werden später übertragen."
            : "Abgeglichen.");
    }

    /// <summary>
    /// Creates new view instances for every mode; the three time-grid views differ only in how many
    /// days they show.
    /// </summary>
    void BuildViews()
    {
        _views.Clear();
        _views["Tag"] = new TimeGridView(this, 1);
        _views["3Tage"] = new TimeGridView(this, 3);
        _views["Woche"] = new TimeGridView(this, 7);
        _views["Monat"] = new MonthView(this);
        _views["Jahr"] = new YearView(this);
        _views["Liste"] = new AgendaView(this);
        // The mode key is unchanged, so force is needed to put the new instance on screen.
        if (_mode.Length > 0) SetMode(_mode, force: true);
    }

    /// <summary>
    /// Switches the visible view, saves the choice and syncs the tabs, then redraws at the current
    /// anchor.
    /// </summary>
    void SetMode(string mode, bool force = false)
    {
        // Unknown keys fall back to the week, so callers can pass saved or stale keys.
        if (!_views.ContainsKey(mode)) mode = "Woche";
        // During a search the list shows the hits, so choosing the list again leaves them.
        if (mode == _mode && !force && !_searchActive) return;
        _mode = mode;
        _searchActive = false;
        _settings.View = mode;
        _settings.Save();
        _view = _views[mode];
        // Clears any fixed search hits, so the list shows its normal range again.
        if (_view is AgendaView a) a.SetFixed(null);
        _viewHost.Content = _view;
        // Setting IsChecked raises the tab handlers again; the guard in BuildTopBar keeps that
        // from calling SetMode a second time.
        foreach (var rb in _viewTabs.Children.OfType<RadioButton>())
            rb.IsChecked = Equals(rb.Tag, mode);
        Redraw();
    }

    /// <summary>
    /// Refreshes everything that follows from the mode and anchor. It does nothing while the login
    /// screen is up or before any mode is set.
    /// </summary>
    void Redraw()
    {
        if (_view == null || !_shell.IsVisible) return;
        if (!_searchActive) _view.Show(_anchor);
        _titleText.Text = _narrow ? ShortTitle(_view.Title) : _view.Title;
        TitleChanged?.Invoke(this, "DateRail – " + _view.Title);
        UpdateSyncButton();
        // Rebuilding the sidebar here keeps the mini month, the calendar list and the pending
        // count current. A closed drawer is skipped, because OpenDrawer rebuilds it anyway.
        if (!_narrow || _drawerLayer.IsVisible) BuildSidebar();
    }

    /// <summary>
    /// Shortens month names in a title for narrow widths. Only names longer than four letters are
    /// replaced, by their abbreviation with a single trailing dot; any trailing dot is trimmed
    /// first, and a doubled dot left where the title already had one is collapsed.
    /// </summary>
    static string ShortTitle(string t)
    {
        var f = Format.De.DateTimeFormat;
        // Only the first twelve names are used; the format's month arrays have a thirteenth entry.
        for (int i = 0; i < 12; i++)
            if (f.MonthNames[i].Length > 4) t = t.Replace(f.MonthNames[i], f.AbbreviatedMonthNames[i].TrimEnd('.') + ".");
        return t.Replace("..", ".");
    }

    void StepView(int dir)
    {
        if (_view == null) return;
        _searchActive = false;
        // The current view decides how far one step goes from the anchor, for example one day,
        // three days or a month.
        GoTo(_view.Step(_anchor, dir));
    }

    void GoTo(DateTime day)
    {
        _anchor = day.Date;
        _searchActive = false;
        Redraw();
        // Scrolling to the current time only makes sense when today is the target.
        if (day.Date == DateTime.Today) _view?.ScrollToNow();
    }

    /// <summary>
    /// Shows matching occurrences in the list view with a count in the title. An empty or blank
    /// query leaves search and applies the current mode again with force, which during a search is
    /// the list.
    /// </summary>
    void RunSearch(string q)
    {
        if (q.Trim().Length == 0) { _searchActive = false; SetMode(_mode == "Liste" ? "Liste" : _mode, true); return; }
        // Search returns events. Their ids filter the expanded occurrences, so recurring events
        // contribute every matching instance.
        var ids = new HashSet<string>(Svc.Search(q).Select(e => e.Id));
        // Occurrences are expanded only from two years back to three years ahead; hits outside
        // that window are not listed.
        var hits = Svc.Occurrences(DateTime.Today.AddYears(-2), DateTime.Today.AddYears(3))
            .Where(o => ids.Contains(o.Event.Id)).ToList();
        // Upcoming or running hits come first in their existing order, then past hits in reversed
        // order, capped at 300. Example: hits ending yesterday, next week and last month become
        // next week, yesterday, last month if the source is sorted by time.
        hits = hits.Where(o => o.End >= DateTime.Now).Concat(hits.Where(o => o.End < DateTime.Now).Reverse()).Take(300).ToList();
        var list = (AgendaView)_views["Liste"];
        // The fields are set directly instead of through SetMode, so the saved view setting stays
        // unchanged and Redraw will not replace the hits.
        _mode = "Liste"; _view = list; _viewHost.Content = list; _searchActive = true;
        list.SetFixed(hits, $"Suche: „{q.Trim()}“ ({hits.Count})");
        _titleText.Text = list.Title;
        // All tabs are unchecked, so clicking the list tab counts as a change and leaves the
        // search.
        foreach (var rb in _viewTabs.Children.OfType<RadioButton>()) rb.IsChecked = false;
    }

    void SetupViewSwipe(Control area)
    {
        // Only touch presses record a start point; mouse and pen drags leave it null and never
        // trigger a step.
        Point? start = null;
        area.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            start = e.Pointer.Type == PointerType.Touch ? e.GetPosition(area) : null, RoutingStrategies.Tunnel, handledEventsToo: true);
        area.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (start is not { } s) return;
            var d = e.GetPosition(area) - s;
            start = null;
            // A swipe needs more than 90 units sideways with a vertical drift under half of that.
            // Example: dx -120 and dy 40 pass (40 < 60), and a leftward swipe steps forward.
            if (Math.Abs(d.X) > 90 && Math.Abs(d.Y) < Math.Abs(d.X) * 0.5) StepView(d.X < 0 ? 1 : -1);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    // --- CalHost --------------------------------------------------------

    public void OpenOccurrence(Occurrence occ) => EventDetails.ShowAsync(occ);

    /// <summary>
    /// Force makes the day view redraw at the new anchor even if the day view is already showing.
    /// </summary>
    public void ShowDay(DateTime day) { _anchor = day.Date; SetMode("Tag", force: true); }

    /// <summary>
    /// Picks a start time for a new event from the anchor and mode.
    /// </summary>
    DateTime DefaultNewStart()
    {
        // Today and the list or year modes start from the current time; other modes use the anchor
        // day.
        var t = (_anchor == DateTime.Today || _mode is "Liste" or "Jahr") ? DateTime.Now : _anchor.AddHours(9);
        // With today as anchor, the start is half an hour ahead, rounded down to a full or half
        // hour. Example: 10:47 plus 30 is 11:17 and gives 11:00; 10:05 gives 10:30. Near midnight
        // this can move to the next day.
        if (t.Date == DateTime.Today && _anchor == DateTime.Today)
        {
            var soon = DateTime.Now.AddMinutes(30);
            return soon.Date.AddHours(soon.Hour).AddMinutes(soon.Minute >= 30 ? 30 : 0);
        }
        // Otherwise the day at 9:00. In list or year mode with an anchor other than today, that
        // day is today.
        return t.Date.AddHours(9);
    }

    /// <summary>
    /// Prepares a new event in the default calendar and opens the editor; saving happens in the
    /// editor, not here.
    /// </summary>
    public void CreateAt(DateTime start, bool allDay, DateTime? end = null)
    {
        var cal = Svc.Store.DefaultCalendar;
        // Without a default calendar nothing can be created, so a toast explains why and a sync is
        // started to load calendars.
        if (cal == null)
        {
            Dialogs.Toast(Svc.Offline
                    ? "Noch keine Kalender geladen – der Kalender-Server ist gerade nicht erreichbar."
                    : "Kalender werden noch geladen …");
            _ = Svc.SyncNowAsync();
            return;
        }
        var ev = new CalEvent { Id = CalEvent.NewId(), CalendarId = cal.Id, Timezone = Tz.LocalId, Access = "write" };
        if (allDay)
        {
            // The end passed in is exclusive, so one day is subtracted. Example: a Monday start
            // with a Wednesday end gives Monday to Tuesday; with no end it is a single day.
            ev.SetAllDay(DateOnly.FromDateTime(start), DateOnly.FromDateTime(end?.AddDays(-1) ?? start));
            // A negative default reminder setting means no reminder is added.
            if (_settings.DefaultAllDayReminder >= 0) ev.Reminders.Add(_settings.DefaultAllDayReminder);
        }
        else
        {
            // Without an end, the duration comes from the default duration setting in minutes.
            ev.SetTimed(start, end ?? start.AddMinutes(_settings.DefaultDuration));
            if (_settings.DefaultReminder >= 0) ev.Reminders.Add(_settings.DefaultReminder);
        }
        EventEditor.ShowAsync(ev);
    }

    /// <summary>Termin verschieben (Ziehen im Raster): Serienregel beachten.</summary>
    public async void MoveOccurrence(Occurrence occ, DateTime newStart, DateTime newEnd, bool allDay)
    {
        // Applies a drag or resize from a view, with permission checks and the choice of scope for
        // recurring events.
        var src = Svc.CalendarOf(occ.Event);
        // Moving is refused when the calendar is unknown or not editable, or when the event's
        // access passes neither Access.CanEdit nor equals write.
        if (src == null || !src.CanEdit || !Access.CanEdit(occ.Event.Access) && occ.Event.Access != "write")
        {
            Dialogs.Toast("Diesen Termin darfst du nicht ändern.");
            // Redrawing puts the dragged item back at its stored time, since nothing was changed.
            Redraw();
            return;
        }
        // The stored event is cloned, so a refused or cancelled move leaves it untouched.
        var edited = occ.Event.Clone();
        if (allDay) edited.SetAllDay(DateOnly.FromDateTime(newStart), DateOnly.FromDateTime(newEnd.AddDays(-1)));
        else edited.SetTimed(newStart, newEnd, occ.Event.Timezone);
        if (occ.Series != null)
        {
            var scope = await SeriesScope.AskAsync("Wiederkehrenden Termin verschieben", true);
            // A null scope means the user cancelled; the redraw restores the item's position.
            if (scope == null)
            {
                Redraw();
                return;
            }
            // The edited copy takes the series' rule before the edit is applied to the server
            // events for the chosen scope.
            edited.Rrule = occ.Series.Rrule;
            Svc.Apply(SeriesEdit.ApplyEdit(occ, edited, scope.Value, Svc.Store.ServerEvents));
        }
        else
        {
            Svc.SaveEvent(edited);
        }
        Dialogs.Toast($"„{CalView.Label(edited)}“ verschoben auf {Format.DayShort(newStart)}{(allDay ? "" : ", " + Format.Time(newStart))}.");
    }

    // --- Tastatur, Suche, Suchdialog ------------------------------------

    void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys are ignored while a dialog is open or the login screen is up.
        if (Dialogs.HasOpenDialog || !_shell.IsVisible) return;
        if (e.Source is TextBox) return;      // Eingaben nicht abfangen
        var control = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        // Ctrl+F, or Cmd+F on Meta keyboards, focuses the search box; text boxes were already
        // skipped above, so the combination is not taken from fields.
        if (control && e.Key == Key.F) { _search.Focus(); e.Handled = true; return; }
        // Any other modified key is left for the focused control.
        if (control || e.KeyModifiers.HasFlag(KeyModifiers.Alt)) return;
        switch (e.Key)
        {
            case Key.T: GoTo(DateTime.Today); break;
            case Key.Left: case Key.K: case Key.P: StepView(-1); break;
            case Key.Right: case Key.J: case Key.N: StepView(1); break;
            case Key.D1: case Key.D: SetMode("Tag"); break;
            case Key.D2: case Key.X: SetMode("3Tage"); break;
            case Key.D3: case Key.W: SetMode("Woche"); break;
            case Key.D4: case Key.M: SetMode("Monat"); break;
            case Key.D5: case Key.Y: SetMode("Jahr"); break;
            case Key.D6: case Key.A: SetMode("Liste"); break;
            case Key.C: CreateAt(DefaultNewStart(), false); break;
            case Key.Escape:
                // Escape is handled only when it closes the drawer; otherwise the method returns
                // without marking it handled.
                if (_drawerLayer.IsVisible) CloseDrawer(); else return;
                break;
            case Key.F1: ShowShortcutsAsync(); break;
            // Unlisted keys return without being marked handled, so they continue to the focused
            // control.
            default: return;
        }
        e.Handled = true;
    }

    Task ShowShortcutsAsync() => Dialogs.MessageAsync("Tastenkürzel",
        "T  Heute\n← / →  Zurück / Weiter (auch J/K)\nD W M Y A X  Tag, Woche, Monat, Jahr, Übersicht, 3 Tage\nC  Termin erstellen\nStrg+F  Suchen\nStrg + Mausrad  Stundenhöhe\nTermine ziehen: verschieben, unteren Rand ziehen: Dauer ändern");

    // --- Zurück-Taste / Schließen ---------------------------------------

    async void OnBackRequested(object? sender, RoutedEventArgs e)
    {
        // Always handled, so the platform never acts on back itself. Dialogs, then the drawer,
        // then an active search are closed first, one per press.
        e.Handled = true;
        if (Dialogs.CancelTop()) return;
        if (_drawerLayer.IsVisible) { CloseDrawer(); return; }
        if (_searchActive) { RunSearch(""); return; }
        // Yielding lets the back event finish before the quit request is raised.
        await Task.Yield();
        QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    public Task<bool> ConfirmCloseAsync()
    {
        // Settings and the local store are saved, and closing is always allowed.
        _settings.Save();
        Svc.Store.Save();
        return Task.FromResult(true);
    }

    // --- Update ---------------------------------------------------------

    async Task CheckUpdatesQuietAsync()
    {
        // Waits four seconds after start, then checks for an update. A missing offer or a version
        // the user chose to skip ends silently.
        await Task.Delay(4000);
        var offer = await UpdateService.CheckAsync(false);
        if (offer == null || offer.Version == _settings.SkippedUpdate) return;
        int c = await Dialogs.MessageAsync("Update verfügbar",
            $"DateRail {offer.Version} ist verfügbar (installiert: {UpdateService.DisplayVersion}).",
            buttons: new[] { "Jetzt aktualisieren", "Später", "Diese Version überspringen" });
        // Button indexes follow the array: 0 updates now, 1 is later, 2 skips this version for
        // good. Any result other than 0 or 2 does nothing.
        if (c == 2) { _settings.SkippedUpdate = offer.Version; _settings.Save(); return; }
        if (c != 0) return;
        try
        {
            Dialogs.Toast("Update wird geladen …", 20);
            string file = await UpdateService.DownloadAsync(offer);
            // The platform installs the file and may return a message to show; null means there is
            // nothing to report.
            string? msg = await Platform.Current.InstallUpdateAsync(file);
            if (msg != null) await Dialogs.MessageAsync("Update", msg);
        }
        catch (Exception ex)
        {
            // Download or install errors end in a warning dialog, not in an unhandled exception.
            await Dialogs.MessageAsync("Update", "Das Update ist fehlgeschlagen: " + ex.Message,
                DialogKind.Warning);
        }
    }

    // --- Randleiste -----------------------------------------------------

    void BuildSidebar()
    {
        // Content is built anew on each call. Narrow layouts move it into the drawer and empty the
        // sidebar column; wide layouts do the reverse and close the drawer.
        var content = SidebarContent();
        if (_narrow)
        {
            _sidebarHost.Child = null;
            _sidebarHost.IsVisible = false;
            _drawerHost.Child = content;
        }
        else
        {
            _drawerHost.Child = null;
            CloseDrawer();
            _sidebarHost.IsVisible = _settings.SidebarOpen;
            _sidebarHost.Width = 268;
            // A closed sidebar keeps no content, which makes UpdateLayoutMode call BuildSidebar
            // again on each resize.
            _sidebarHost.Child = _settings.SidebarOpen ? content : null;
        }
    }

    Control SidebarContent()
    {
        var box = new StackPanel { Spacing = 4, Margin = new Thickness(12, 12, 10, 24) };
        // The drawer gets the logo and view chips, since tabs and the mode button may be hidden on
        // narrow widths.
        if (_narrow)
        {
            var brand = new DockPanel { Margin = new Thickness(4, 4, 0, 10) };
            var mark = Logo(32); mark.Margin = new Thickness(0, 0, 10, 0);
            brand.Children.Add(mark);
            brand.Children.Add(new TextBlock { Text = "DateRail", FontSize = 18, FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center });
            box.Children.Add(brand);
            var views = new WrapPanel();
            foreach (var (key, label, icon) in ViewModes)
            {
                var b = new ToggleButton { Content = IconLabel(icon, label, 16), IsChecked = _mode == key };
                b.Classes.Add("chip");
                b.Margin = new Thickness(0, 0, 6, 6);
                // The drawer is closed before switching, so the new view is visible at once.
                b.Click += (_, _) => { CloseDrawer(); SetMode(key); };
                views.Children.Add(b);
            }
            box.Children.Add(views);
        }
        else
        {
            var create = new Button { Content = IconLabel(MaterialIconKind.Add, "Erstellen", 20) };
            create.Classes.Add("primary"); create.Height = 44;
            create.HorizontalAlignment = HorizontalAlignment.Left;
            create.Padding = new Thickness(18, 0, 22, 0);
            create.CornerRadius = new CornerRadius(14);
            create.Margin = new Thickness(0, 0, 0, 12);
            create.Click += (_, _) => CreateAt(DefaultNewStart(), false);
            box.Children.Add(create);
            // The mini month marks the anchor and the busy days for the anchor's month.
            var mini = new MiniMonth(true);
            mini.Show(_anchor, _anchor, MiniMonth.BusyFor(_anchor));
            // Sets the anchor without GoTo, so there is no scroll to the current time, but search
            // is still left.
            mini.DayClicked += (_, d) => { _anchor = d; _searchActive = false; Redraw(); };
            box.Children.Add(mini);
        }

        var st = Svc.Store;
        var cals = Svc.Calendars;
        // Own personal calendars show the default first, then the rest by name.
        var mine = cals.Where(c => c.Kind == "personal" && c.IsOwner).OrderByDescending(c => c.IsDefault)
            .ThenBy(c => c.Name).ToList();
        var families = cals.Where(c => c.Kind == "family").OrderBy(c => c.Name).ToList();
        var shared = cals.Where(c => c.Kind == "personal" && !c.IsOwner).OrderBy(c => c.Name).ToList();
        // Local calendars are sorted by kind, then name.
        var local = cals.Where(c => c.IsLocal).OrderBy(c => c.Kind).ThenBy(c => c.Name).ToList();

        Section(box, "Meine Kalender", MaterialIconKind.Add, "Neuer Kalender",
            () => CalendarDialog.ShowAsync());
        foreach (var c in mine) box.Children.Add(CalendarRow(c, null));
        // A pseudo-row for invitations appears only while the service reports any.
        if (Svc.HasInvitations) box.Children.Add(CalendarRow(null, "Einladungen"));

        Section(box, "Familien", MaterialIconKind.AccountGroup, "Familien verwalten",
            () => { CloseDrawer(); FamiliesDialog.ShowAsync(); });
        if (families.Count == 0)
        {
            var f = Ghost("Familie gründen oder beitreten",
                () => { CloseDrawer(); FamiliesDialog.ShowAsync(); });
            f.HorizontalAlignment = HorizontalAlignment.Stretch;
            box.Children.Add(f);
        }
        foreach (var c in families) box.Children.Add(CalendarRow(c, null));
        if (shared.Count > 0)
        {
            Section(box, "Von anderen", null, null, null);
            foreach (var c in shared)
                box.Children.Add(CalendarRow(c, Svc.NameOf(c) == c.Name ? OwnerName(c) : null));
        }

        Section(box, "Weitere Kalender", MaterialIconKind.Add, "Kalender abonnieren (iCalendar-Adresse)",
            () => CalendarDialog.SubscribeAsync());
        foreach (var c in local) box.Children.Add(CalendarRow(c, null));

        // Konto
        var account = new Border { Margin = new Thickness(0, 18, 0, 0), Padding = new Thickness(10),
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        account.Bind(Border.BorderBrushProperty, account.GetResourceObservable("Line"));
        var acc = new DockPanel();
        var dot = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
            Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock { Text = Initial(Svc.AccountName), FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }};
        dot.Bind(Border.BackgroundProperty, dot.GetResourceObservable("PrimaryButtonBrush"));
        ((TextBlock)dot.Child!).Bind(TextBlock.ForegroundProperty, dot.GetResourceObservable("OnAccent"));
        acc.Children.Add(dot);
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = Svc.AccountName, FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis });
        // Pending changes are shown next to the user name, so unsynced edits are visible in the
        // sidebar.
        info.Children.Add(new TextBlock { Text = "@" + Svc.AccountUser + (st.PendingCount > 0 ? $" · {st.PendingCount} offen" : ""),
            Classes = { "mute" }, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis });
        acc.Children.Add(info);
        account.Child = acc;
        box.Children.Add(account);

        // Narrow layouts hide the families, settings and sync buttons in the top bar, so the
        // drawer repeats them as rows.
        if (_narrow)
        {
            box.Children.Add(Row(MaterialIconKind.AccountGroup, "Familien",
                onClick: () => { CloseDrawer(); FamiliesDialog.ShowAsync(); }));
            box.Children.Add(Row(MaterialIconKind.Cog, "Einstellungen",
                onClick: () => { CloseDrawer(); SettingsDialog.ShowAsync(); }));
            box.Children.Add(Row(MaterialIconKind.SyncCircle, "Jetzt abgleichen",
                onClick: () => { CloseDrawer(); _ = SyncWithFeedbackAsync(); }));
        }
        return new ScrollViewer { Content = box, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// Gives the first letter of the trimmed name in upper case for the avatar, or a question mark
    /// for a blank name.
    /// </summary>
    static string Initial(string name)
        => name.Trim().Length > 0 ? name.Trim()[..1].ToUpperInvariant() : "?";

    /// <summary>
    /// Looks through all families for a member whose user id matches the calendar's owner. The
    /// first match wins; no match gives an empty string, which CalendarRow treats as no subtitle.
    /// </summary>
    string OwnerName(Calendar c)
    {
        foreach (var f in Svc.Store.Families)
        {
            var m = f.Members.FirstOrDefault(m => m.UserId == c.OwnerId);
            if (m != null) return m.Display;
        }
        return "";
    }

    /// <summary>
    /// Adds an upper-case section heading. The action button appears only when both an icon and an
    /// action are given, so passing nulls yields a plain heading.
    /// </summary>
    static void Section(StackPanel panel, string title, MaterialIconKind? icon, string? tip, Action? action)
    {
        var head = new DockPanel { Margin = new Thickness(4, 16, 0, 2) };
        if (icon != null && action != null)
        {
            var add = Tool(icon.Value, tip ?? "", action);
            add.Padding = new Thickness(4);
            DockPanel.SetDock(add, Dock.Right);
            head.Children.Add(add);
        }
        head.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), FontSize = 11,
            FontWeight = FontWeight.SemiBold, Classes = { "mute" }, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(head);
    }

    /// <summary>
    /// Builds one sidebar row whose click toggles the visibility of a calendar, or of invitations
    /// when the calendar is null.
    /// </summary>
    Control CalendarRow(Calendar? c, string? subtitle)
    {
        // The invitations row uses the fixed id InvitationsId for its visibility toggle.
        string id = c?.Id ?? CalendarService.InvitationsId;
        string name = c != null ? Svc.NameOf(c) : "Einladungen";
        // Colour falls back from the calendar's colour to the default calendar's colour and then
        // to a fixed blue; ParseColor uses the same blue for unreadable text.
        string colorText = c != null ? Svc.ColorOf(c) : Svc.Store.DefaultCalendar?.Color ?? "#4f8cff";
        var color = Format.ParseColor(colorText, "#4f8cff");
        // Visible calendars get a filled swatch with a check mark; hidden ones get only the
        // coloured border.
        bool visible = Svc.IsVisible(id);
        var dot = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(color), Background = visible ? new SolidColorBrush(color) : Brushes.Transparent,
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        if (visible)
            dot.Child = new MaterialIcon { Kind = MaterialIconKind.Check, Width = 14, Height = 14,
                Foreground = Palette.Luminance(color) > 0.42 ? new SolidColorBrush(Color.Parse("#0B1220")) : Brushes.White };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 13.5 });
        string? sub = subtitle;
        // A subtitle passed by the caller wins. Otherwise family calendars show their member
        // count, busy-only access shows that, and shared calendars show the share count.
        if (c != null && sub == null)
        {
            if (c.Kind == "family")
                sub = $"{Svc.Store.Families.FirstOrDefault(f => f.Id == c.FamilyId)?.Members.Count ?? 0} Mitglieder";
            else if (c.Access == "busy") sub = "nur frei/belegt";
            else if (c.Shares.Count > 0) sub = $"geteilt mit {c.Shares.Count}";
        }
        if (!string.IsNullOrEmpty(sub))
            text.Children.Add(new TextBlock { Text = sub, Classes = { "mute" }, FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis });
        var dock = new DockPanel();
        // Only real calendars get the gear; it is docked right and added first, so the name takes
        // the remaining width.
        if (c != null)
        {
            var gear = Tool(MaterialIconKind.CogOutline, "Einstellungen und Freigabe",
                () => { CloseDrawer(); CalendarDialog.ShowAsync(c); });
            gear.Padding = new Thickness(4);
            gear.Opacity = 0.7;
            DockPanel.SetDock(gear, Dock.Right);
            dock.Children.Add(gear);
        }
        dock.Children.Add(dot);
        dock.Children.Add(text);
        var row = new Button { Content = dock };
        row.Classes.Add("row");
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        row.Padding = new Thickness(6, 5);
        // The current state is read again at click time instead of using the value from when the
        // row was built.
        row.Click += (_, _) => Svc.SetVisible(id, !Svc.IsVisible(id));
        return row;
    }
}
