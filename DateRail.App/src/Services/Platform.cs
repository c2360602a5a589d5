/*
 * Declares the services the app needs from its host and implements them for a desktop.
 * Platform.Current holds the active implementation, which CompanyBranding and TokenFile read for
 * the data directory and for credential protection. Default interface members give store updates,
 * push and the sign-in hint fallback values. The desktop class uses XDG folders, xdg-open and
 * notify-send, returns credential bytes unchanged, schedules no reminders and shares nothing.
 */
using Avalonia.Platform.Storage;
using DateRail.Core.Auth;
using DateRail.Core.Sync;

namespace DateRail.App.Services;

/// <summary>
/// Plattformabhängige Dienste: Datenordner, Update, Browser, Anmeldung, Schutz der Anmeldedaten,
/// Erinnerungen, Benachrichtigungen und Teilen.
/// </summary>
public interface IPlatform
{
    bool IsMobile { get; }
    string Name { get; }
    string DataDirectory { get; }
    string CacheDirectory { get; }

    /// <summary>Eintrag im Update-Manifest für diese Plattform.</summary>
    string UpdateEntry { get; }
    /// <summary>Schlüssel der Datei im Eintrag.</summary>
    string UpdateFileKey { get; }
    /// <summary>Spielt das heruntergeladene Update ein; null bei Erfolg, sonst eine Meldung.</summary>
    Task<string?> InstallUpdateAsync(string file);

    void OpenUrl(string url);
    Task WriteStorageFileAsync(IStorageFile target, string localFile);
    Task<TokenSet?> SignInAsync(OidcClient oidc, CancellationToken ct);
    /// <summary>
    /// TokenFile writes the output of Protect and reads it back through Unprotect, so the two must
    /// be inverses.
    /// </summary>
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
    void ScheduleReminders(IReadOnlyList<ReminderInfo> reminders);
    void Notify(string title, string text);
    bool ShareText(string subject, string text);
    bool ShareFile(string path, string mime, string subject);

    bool UpdatesViaStore => false;

    void OpenStore()
    {
    }

    string SignInHint => "Die Anmeldeseite wurde im Browser geöffnet. Nach der Anmeldung geht es hier automatisch weiter.";

    string? PushDevice => null;

    void SyncPush(ApiClient api, bool recoverAuth)
    {
    }

    string? PushStatus => null;
}

/// <summary>Linux/Flatpak bzw. ein Desktop: Browser öffnen, Dateirechte des Nutzers, keine Erinnerungen.</summary>
public class DesktopPlatform : IPlatform
{
    public virtual bool IsMobile => false;
    public virtual string Name => "Linux";

    /// <summary>
    /// Einstellungen im XDG-Konfigurationsordner (bzw. unter Flatpak in .var/app/…/config).
    /// </summary>
    public virtual string DataDirectory
    {
        get
        {
            // XDG_CONFIG_HOME is used when it is set and non-empty, otherwise ~/.config.
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var baseDir = !string.IsNullOrEmpty(xdg)
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            // This is recomputed on every access, and each access may move an old PeldevioCalendar
            // folder to DateRail.
            return LegacyData.Adopt(Path.Combine(baseDir, LegacyData.OldName), Path.Combine(baseDir, "DateRail"));
        }
    }

    public virtual string CacheDirectory
    {
        get
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            // The cache folder follows the same XDG rule with XDG_CACHE_HOME and ~/.cache, and
            // involves no legacy folder.
            return Path.Combine(!string.IsNullOrEmpty(xdg) ? xdg : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache"), "DateRail");
        }
    }

    public virtual string UpdateEntry => "DateRail-Linux";
    public virtual string UpdateFileKey => "deb";
    /// <summary>
    /// Reports success, since null means no error message, and installs nothing.
    /// </summary>
    public virtual Task<string?> InstallUpdateAsync(string file) => Task.FromResult<string?>(null);

    public virtual void OpenUrl(string url)
    {
        try
        {
            // With shell execution off and ArgumentList, the URL reaches xdg-open as one argument
            // without shell parsing. Start failures are ignored, and the handle is disposed at
            // once without waiting for the process.
            var p = new System.Diagnostics.ProcessStartInfo("xdg-open") { UseShellExecute = false };
            p.ArgumentList.Add(url);
            System.Diagnostics.Process.Start(p)?.Dispose();
        }
        catch { }
    }

    public virtual async Task WriteStorageFileAsync(IStorageFile target, string localFile)
    {
        // When the target has a local path, a plain overwriting copy is enough. Otherwise the file
        // is copied as a stream.
        var local = target.TryGetLocalPath();
        if (local is not null)
        {
            File.Copy(localFile, local, true);
            return;
        }
        await using var src = File.OpenRead(localFile);
        await using var dst = await target.OpenWriteAsync();
        // Truncating a seekable target first keeps the tail of a longer old file from remaining
        // after the copy.
        if (dst.CanSeek) dst.SetLength(0);
        await src.CopyToAsync(dst);
    }

    // Anmeldeseite im Standardbrowser öffnen; die Antwort kommt über die Loopback-Adresse zurück.
    public virtual Task<TokenSet?> SignInAsync(OidcClient oidc, CancellationToken ct) =>
        oidc.LoginWithLoopbackAsync(OpenUrl, ct);

    /// <summary>
    /// On the desktop both methods return the bytes unchanged, so the token file contains the plain
    /// JSON.
    /// </summary>
    public virtual byte[] Protect(byte[] data) => data;
    public virtual byte[] Unprotect(byte[] data) => data;

    public virtual void ScheduleReminders(IReadOnlyList<ReminderInfo> reminders)
    {
    }

    public virtual void Notify(string title, string text)
    {
        try
        {
            // The app name and icon are passed as separate arguments. If notify-send is missing or
            // fails to start, nothing happens.
            var p = new System.Diagnostics.ProcessStartInfo("notify-send") { UseShellExecute = false };
            p.ArgumentList.Add("--app-name=DateRail");
            p.ArgumentList.Add("--icon=daterail");
            p.ArgumentList.Add(title);
            p.ArgumentList.Add(text);
            System.Diagnostics.Process.Start(p)?.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// Both sharing methods return false and share nothing.
    /// </summary>
    public virtual bool ShareText(string subject, string text) => false;
    public virtual bool ShareFile(string path, string mime, string subject) => false;
}

public static class Platform
{
    /// <summary>
    /// Other hosts can assign their own implementation. It defaults to the desktop one.
    /// </summary>
    public static IPlatform Current { get; set; } = new DesktopPlatform();
}
