using System.Text.Json;

namespace DateRail.Core.Updates;

/// <summary>A newer version and the file a download needs.</summary>
public sealed record UpdateOffer(string Version, string Url, string Sha256, long Size);

/// <summary>The update manifest latest.json: one entry per platform name, one file per key:
/// {"DateRail-Linux": {"version": "1.2.0", "files": {"deb": {"url": "…", "sha256": "…", "size": 123}}}, "DateRail": {…}}.</summary>
public static class UpdateManifest
{
    /// <summary>The offer of <paramref name="entry"/>'s <paramref name="fileKey"/> file, only when its version is
    /// newer than <paramref name="current"/>; else null.</summary>
    public static UpdateOffer? Read(string json, string entry, string fileKey, Version current)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty(entry, out var e)
            || !e.TryGetProperty("version", out var v) || !Version.TryParse(v.GetString(), out var version)
            || Full(version) <= Full(current)
            || !e.TryGetProperty("files", out var files) || !files.TryGetProperty(fileKey, out var f)) return null;
        return new UpdateOffer(v.GetString()!, f.GetProperty("url").GetString() ?? "",
            f.GetProperty("sha256").GetString() ?? "", f.GetProperty("size").GetInt64());
    }

    // "1.2" and "1.2.0.0" are the same version.
    static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
