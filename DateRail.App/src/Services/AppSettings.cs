/*
 * Loads and saves the user's preferences as one indented JSON file in the platform data directory.
 * Load falls back to a fresh default instance when the file is missing, unreadable, or
 * deserializes to null. Save writes a temporary file first and then moves it over the real one.
 * Neither method lets an exception escape.
 */
using System.Text.Json;

namespace DateRail.App.Services;

/// <summary>Persisted user preferences (stored as JSON in the data directory).</summary>
public sealed class AppSettings
{
    /// <summary>
    /// The initializers double as defaults: the deserializer builds a default instance and then
    /// overwrites only the keys present in the JSON, so older files missing newer keys keep these
    /// values.
    /// </summary>
    public string Theme { get; set; } = "Neon";
    public string View { get; set; } = "";          // empty = default view
    public DayOfWeek WeekStart { get; set; } = DayOfWeek.Monday;
    public bool ShowWeekNumbers { get; set; } = true;
    public bool ShowWeekends { get; set; } = true;
    public bool ShowDeclined { get; set; } = true;              // show events you declined
    public int DefaultDuration { get; set; } = 60;
    public int DefaultReminder { get; set; } = 30;              // minutes, -1 = none
    public int DefaultAllDayReminder { get; set; } = -1;
    public string HolidayRegion { get; set; } = "DE";           // "" disables the overlay
    public double HourHeight { get; set; } = 48;                // zoom of the day grids
    public List<string> HiddenCalendars { get; set; } = [];     // display overlay only
    public bool CheckUpdatesOnStartup { get; set; } = true;
    public string? SkippedUpdate { get; set; }
    public double WindowWidth { get; set; } = 1320;
    public double WindowHeight { get; set; } = 860;
    public bool WindowMaximized { get; set; }
    public bool SidebarOpen { get; set; } = true;

    /// <summary>
    /// AllowNamedFloatingPointLiterals lets NaN or Infinity in the double properties, such as
    /// HourHeight or the window size, serialize and round-trip instead of throwing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    { WriteIndented = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
    /// <summary>
    /// Re-evaluated on every access, so it follows whatever Platform.Current reports at that
    /// moment.
    /// </summary>
    private static string FilePath => Path.Combine(Platform.Current.DataDirectory, "einstellungen.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new AppSettings();
        }
        catch { /* corrupt settings just reset to defaults */ }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // CreateDirectory does nothing if the directory already exists, so calling it on every
            // save is harmless.
            Directory.CreateDirectory(Platform.Current.DataDirectory);
            // Writing to a ".tmp" sibling and then replacing the target means an interrupted write
            // leaves the previous settings file intact.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { /* settings are cosmetic */ }
    }
}
