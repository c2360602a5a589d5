namespace DateRail.App.Services;

/// <summary>
/// Einmalige Übernahme des Datenordners unter dem früheren Programmnamen.
/// </summary>
public static class LegacyData
{
    public const string OldName = "PeldevioCalendar";

    /// <summary>
    /// Nur, wenn der neue Ordner noch nicht existiert und der alte vorhanden ist. Scheitert (gesperrte Datei,
    /// fehlende Rechte), bleibt der alte Ordner liegen und der neue wird beim Schreiben neu angelegt.
    /// </summary>
    public static string Adopt(string oldDir, string newDir)
    {
        try
        {
            // Moves only when the new folder is absent and the old exists. Errors are ignored, and
            // newDir is returned either way.
            if (!Directory.Exists(newDir) && Directory.Exists(oldDir))
                Directory.Move(oldDir, newDir);
        }
        catch { }
        return newDir;
    }
}
