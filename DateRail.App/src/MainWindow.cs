using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace DateRail.App;

/// <summary>Das Hauptfenster: trägt die MainView und merkt sich Größe und Maximiert-Zustand. Schließen fragt erst über die MainView nach.</summary>
public sealed class MainWindow : Window
{
    private readonly MainView _view;
    private bool _closeConfirmed;

    public MainWindow(MainView view)
    {
        _view = view;
        Content = view;
        Title = "DateRail";
        MinWidth = 420;
        MinHeight = 420;

        // Fenstergröße + Maximiert-Zustand werden gemerkt (SavePlacement sichert beides beim Schließen).
        var s = DateRailApp.Settings;
        // Keeps a stored size from undercutting the minimum, e.g. a stored width of 0 opens at
        // 420.
        Width = Math.Max(MinWidth, s.WindowWidth); Height = Math.Max(MinHeight, s.WindowHeight);
        // Clamp runs on Opened because Screens.ScreenFromWindow needs a native handle, which
        // exists only after opening.
        Opened += Clamp; WindowStartupLocation = WindowStartupLocation.CenterScreen;   // vor der Einpassung (Screens.ScreenFromWindow braucht ein Handle)
        if (s.WindowMaximized) WindowState = WindowState.Maximized;
        try { using var stream = AssetLoader.Open(new Uri("avares://DateRail.App/Assets/logo.png")); Icon = new WindowIcon(new Bitmap(stream)); } catch { }
        view.TitleChanged += (_, t) => Title = t;
        view.QuitRequested += (_, _) => { _closeConfirmed = true; Close(); }; // Datei→Beenden schließt sofort (die Abfrage gilt nur fürs Schließen per Fensterknopf)
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Close() from QuitRequested or after confirmation re-enters here; the flag lets that pass
        // straight through, so the question is asked only once.
        if (_closeConfirmed) { SavePlacement(); return; }
        // Must be set before the await, because the close decision is read when the handler first
        // returns. Confirmation then closes again.
        e.Cancel = true;
        if (await _view.ConfirmCloseAsync())
        { _closeConfirmed = true; SavePlacement(); Close(); }
    }

    /// <summary>Maximiert-Zustand + Fenstergröße in den Settings festhalten.</summary>
    private void SavePlacement()
    {
        var s = DateRailApp.Settings;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        // Size is stored only in the Normal state, so maximized or minimized bounds never
        // overwrite the restored size.
        if (WindowState == WindowState.Normal) { s.WindowWidth = Bounds.Width; s.WindowHeight = Bounds.Height; }
        s.Save();
    }

    /// <summary>Fenster passt sich bei kleineren Auflösungen an (mind. 20px Rand) und wird dann zentriert.</summary>
    private void Clamp(object? _, EventArgs __)
    {
        var scr = Screens.ScreenFromWindow(this);
        if (scr is null) return;
        var wa = scr.WorkingArea.ToRect(scr.Scaling);
        // Windows that already fit keep their size and the CenterScreen position.
        if (Width <= wa.Width && Height <= wa.Height) return;
        // Leaves 20 px in total, e.g. a 1600-wide window on a 1366-wide working area becomes 1346.
        // The minimum still wins on very small screens.
        Width = Math.Max(MinWidth, Math.Min(Width, wa.Width - 20));
        Height = Math.Max(MinHeight, Math.Min(Height, wa.Height - 20));
        // WorkingArea is in physical pixels and wa in scaled units, so the centering offset is
        // scaled back. For example, (1280 - 1260) / 2 * 1.5 = 15 px.
        Position = new PixelPoint(scr.WorkingArea.X + (int)((wa.Width - Width) / 2 * scr.Scaling), scr.WorkingArea.Y + (int)((wa.Height - Height) / 2 * scr.Scaling));
    }
}
