/*
 * Stores the sign-in TokenSet as JSON, passed through Platform.Current.Protect, in anmeldung.bin
 * in the data directory, and Load reverses this with Unprotect. Failures are swallowed, and a
 * failed load reads as no token.
 */
using DateRail.Core.Auth;
using System.Text.Json;

namespace DateRail.App.Services;

/// <summary>
/// Die Anmeldedaten liegen, durch die Plattform geschützt, in einer nur für den Nutzer lesbaren Datei im Datenordner.
/// </summary>
public static class TokenFile
{
    private static string FilePath => Path.Combine(Platform.Current.DataDirectory, "anmeldung.bin");
    public static readonly SemaphoreSlim Gate = new(1, 1);

    public static TokenSet? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // A missing file, an Unprotect failure or invalid JSON all give null.
            return JsonSerializer.Deserialize<TokenSet>(System.Text.Encoding.UTF8.GetString(Platform.Current.Unprotect(File.ReadAllBytes(FilePath))));
        }
        catch
        {
            return null;
        }
    }

    public static void Save(TokenSet? t)
    {
        try
        {
            // Saving null removes the stored token.
            if (t is null)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
                return;
            }
            Directory.CreateDirectory(Platform.Current.DataDirectory);
            var tmp = FilePath + ".tmp";
            // The temp file is created empty and limited to owner read and write before any token
            // bytes are written. On Windows the file mode is not set.
            File.WriteAllBytes(tmp, []);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.WriteAllBytes(tmp, Platform.Current.Protect(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(t))));
            // Moving over the old file replaces it only once the new content is fully written.
            File.Move(tmp, FilePath, true);
        }
        catch
        {
        }
    }
}
