namespace DateRail.App.Services;

/// <summary>Branding-Konstanten der App. <c>Low</c> ist der filename-sichere Name
/// für Daten- und Update-Dateien (peldevio-Standard: lowercase display name).</summary>
public static class AppInfo
{
    public const string Name = "DateRail";
    /// <summary>
    /// Data and update file names derive from this value, so changing it renames those files.
    /// </summary>
    public const string Low = "daterail";
    public const string Tagline = "Kalender für dich und deine Familie";
}
