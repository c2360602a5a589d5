using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using DateRail.App.Services;
using Peldevio.Ui;

namespace DateRail.App;

/// <summary>Die Anwendung: Theme, Stile und das Hauptfenster; hier treffen Branding, Update-Prüfung und Abgleich zusammen.</summary>
public sealed class DateRailApp : Application
{
    static AppSettings? _settings;
    /// <summary>Die Einstellungen, einmal geladen.</summary>
    public static AppSettings Settings => _settings ??= AppSettings.Load();

    /// <summary>Was jeder Start neben der Plattform braucht.</summary>
    public static AppBuilder Configure(AppBuilder builder) => builder;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new Material.Icons.Avalonia.MaterialIconStyles(null));
        Styles.Add(new KitStyles());
        CompanyBranding.Initialize();
        ApplyTheme();
    }

    /// <summary>„Dark“ oder die Firmenpalette bzw. DateRail Neon; färbt auch offene Ansichten um.</summary>
    public static void ApplyTheme()
    {
        var p = Settings.Theme == "Dark" ? Palette.Dark : CompanyBranding.CompanyPalette() ?? Palette.Neon;
        var app = Current!;
        app.RequestedThemeVariant = Palette.Luminance(p.Bg0) < 0.5 ? ThemeVariant.Dark : ThemeVariant.Light;
        Palette.Use(p, app.Resources);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        _ = CompanyBranding.CheckForUpdateAsync();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow(new MainView());
            var seen = false;
            // Erst das erneute Aktivieren zählt als Rückkehr.
            window.Activated += (_, _) => { if (seen) CalendarService.Instance.Resumed(); seen = true; };
            desktop.MainWindow = window;
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
            single.MainView = new MainView();
        base.OnFrameworkInitializationCompleted();
    }
}
