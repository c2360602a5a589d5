/*
 * Startup picks a platform object, removes executables that an earlier update set aside, and then
 * runs the Avalonia desktop app. WindowsPlatform provides the data and cache folders, link opening
 * filtered by IsSafeToOpen, per-user encryption and a self-replacing update. InstallUpdateAsync
 * renames the running file to a ".old-" name, moves the download into its place and restarts.
 * CleanupOldVersions deletes those renamed files on the next launch, when they are no longer
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using DateRail.App;
using DateRail.App.Services;

namespace DateRail.Windows;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        Platform.Current = OperatingSystem.IsWindows() ? new WindowsPlatform() : new DesktopPlatform();
        // This runs on every platform before the window opens. On Windows the file set aside by
        // the last update is only deletable once that process has exited.
        WindowsPlatform.CleanupOldVersions();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        DateRailApp.Configure(AppBuilder.Configure<DateRailApp>()
            .UsePlatformDetect())
            .LogToTrace();
}

/// <summary>Alles, was nur unter Windows geht.</summary>
internal sealed class WindowsPlatform : DesktopPlatform
{
    public override string Name => "Windows";
    public override string DataDirectory => Root.Value;
    public override string CacheDirectory => Path.Combine(Path.GetTempPath(), "DateRail");
    public override string UpdateEntry => "DateRail";
    public override string UpdateFileKey => "exe";

    public override void OpenUrl(string url)
    {
        // Ein Kalender-Eintrag von einer fremden Quelle trägt frei wählbare Links;
        // die laufen über diese Stelle hinaus (synchronisierte Seiten, Protokoll-Handler).
        if (!IsSafeToOpen(url)) return;
        // Shell execution lets the system choose the handler for the scheme. Dispose releases the
        // process handle without waiting. Any failure, such as no registered handler, is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch { }
    }

    /// <summary>
    /// CurrentUser scope means only the same Windows account can decrypt the bytes. No extra
    /// entropy is passed.
    /// </summary>
    public override byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    public override byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    public override void Notify(string title, string text)
    {
        // Erinnerungen erscheinen über die Erinnerungsfenster in der Oberfläche; ein
        // Systembenachrichtigungsdienst ist hier bewusst nicht eingebunden.
    }

    /// <summary>Ersetzt die laufende Programmdatei und startet die neue Version.</summary>
    public override Task<string?> InstallUpdateAsync(string file)
    {
        var current = Environment.ProcessPath;
        if (current == null || !File.Exists(current))
            return Task.FromResult<string?>("Die laufende Programmdatei wurde nicht gefunden. Bitte die neue Version von der Download-Seite laden.");
        // The suffix is a timestamp down to the second, so repeated updates get distinct names.
        // Each name matches the name + ".old-*" pattern that CleanupOldVersions deletes.
        var aside = current + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss");
        // Windows erlaubt das Umbenennen einer laufenden Programmdatei, nicht das Überschreiben.
        var target = string.Equals(Path.GetFileName(current), "PeldevioCalendar.exe", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(Path.GetDirectoryName(current)!, "DateRail.exe") : current;
        try
        {
            // If the download cannot be moved in, the running file is renamed back so the program
            // path still exists. The error is then rethrown. Only UnauthorizedAccessException
            // becomes a message. Other errors escape synchronously, because the method is not
            // async.
            File.Move(current, aside);
            try { File.Move(file, target); }
            catch { File.Move(aside, current); throw; }
        }
        catch (UnauthorizedAccessException)
        {
            return Task.FromResult<string?>("DateRail darf seine Programmdatei hier nicht ersetzen (z. B. unter „C:\\Programme“). Bitte die neue Version von https://updates.example/download laden.");
        }
        try
        {
            // A successful start ends this process at once. If the start fails, the new file is
            // already in place, so the message only defers it to the next launch.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) })?.Dispose();
            Environment.Exit(0);
        }
        catch { return Task.FromResult<string?>("Das Update ist installiert und gilt ab dem nächsten Start."); }
        return Task.FromResult<string?>(null);
    }

    /// <summary>Räumt nach einem Versionswechsel die beiseite gelegte alte Datei weg.</summary>
    public static void CleanupOldVersions()
    {
        try
        {
            var current = Environment.ProcessPath;
            if (current == null) return;
            var folder = Path.GetDirectoryName(current)!;
            var name = Path.GetFileName(current);
            // PeldevioCalendar.exe.old-* is included because an update from PeldevioCalendar.exe installs
            // DateRail.exe, so the leftover no longer shares the running file's name.
            foreach (var f in Directory.EnumerateFiles(folder, name + ".old-*").Concat(Directory.EnumerateFiles(folder, "PeldevioCalendar.exe.old-*")))
            {
                // Each file is deleted on its own, so one locked leftover does not stop the rest.
                try { File.Delete(f); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// This accepts only absolute URIs: http or https with a host, any mailto, or a local non-UNC
    /// file URI naming an existing directory. A file URI to a program file is therefore refused,
    /// while one to an existing folder opens.
    /// </summary>
    internal static bool IsSafeToOpen(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) return !string.IsNullOrEmpty(uri.Host);
        if (uri.Scheme == Uri.UriSchemeMailto) return true;
        return uri.IsFile && !uri.IsUnc && Directory.Exists(uri.LocalPath);
    }

    /// <summary>
    /// Lazy runs the probe once, on the first read of DataDirectory. If the fallback below throws,
    /// Lazy keeps that exception and throws it again on later reads.
    /// </summary>
    private static readonly Lazy<string> Root = new(() =>
    {
        var portable = LegacyData.Adopt(Path.Combine(AppContext.BaseDirectory, "PeldevioCalendar-Daten"),
            Path.Combine(AppContext.BaseDirectory, "DateRail-Daten"));
        try
        {
            Directory.CreateDirectory(portable);
            // The program writes and deletes a probe file, because an existing folder does not
            // prove it can be written. Any failure switches to the user's application-data folder.
            var probe = Path.Combine(portable, ".schreibtest");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return portable;
        }
        catch
        {
            // z. B. Programm unter „C:\Programme“ → Daten im Profil des Nutzers.
            var profile = LegacyData.Adopt(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LegacyData.OldName),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DateRail"));
            Directory.CreateDirectory(profile);
            return profile;
        }
    });
}
