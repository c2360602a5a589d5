/*
 * Loads an optional company theme at startup and exposes its name, colors and update feed to the
 * rest of the app. Initialize takes a company id and feed either from assembly metadata, with the
 * theme pack embedded as a resource, or from company/company.json beside the program, with a
 * cached theme.zip in that folder. It then keeps the newer of that pack and the pack cached in the
 * data directory, counting only packs whose CompanyId matches. CheckForUpdateAsync fetches a newer
 * pack from the feed, verifies it and writes it to that data-directory cache, where ReadCache
 * finds it on the next Initialize. CompanyPalette turns Theme into colors.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using DateRail.Core.Branding;
using Peldevio.Ui;

namespace DateRail.App.Services;

/// <summary>
/// Firmen-Branding zur Laufzeit: Eine geprüfte Theme-Quelle legt Farben und Texte
/// über die Standardpalette. Quellen einer anderen Firma bleiben ohne Wirkung.
/// </summary>
public static class CompanyBranding
{
    /// <summary>
    /// Stays empty until Initialize finds an id. An empty id keeps IsCompanyBuild false, whatever
    /// Feed holds.
    /// </summary>
    public static string CompanyId { get; private set; } = "";
    public static string Feed { get; private set; } = "";

    /// <summary>
    /// Null when this is no company build, when no pack parses, or when no pack carries this
    /// CompanyId. CheckForUpdateAsync does not set it, so a downloaded version only takes effect
    /// after the next Initialize.
    /// </summary>
    public static CompanyThemeData? Theme { get; private set; }
    /// <summary>
    /// The same file name serves the cache in the data directory and the pack in the company
    /// folder.
    /// </summary>
    const string CacheFile = "theme.zip";

    /// <summary>True, wenn die ausgelieferten Quellen auf eine Firmenquelle zeigen.</summary>
    public static bool IsCompanyBuild
        => CompanyId.Length > 0 && Feed.StartsWith("https://", StringComparison.Ordinal);

    public static string CompanyName
    {
        get
        {
            var name = Theme?.CompanyName;
            // Returns "" rather than null when there is no theme or its name is empty.
            return name is { Length: > 0 } ? name : "";
        }
    }

    /// <summary>
    /// The path is appended to Feed with no separator, so Feed has to end in a slash for the URL to
    /// be well formed.
    /// </summary>
    public static string? UpdateUrl => IsCompanyBuild ? Feed + "download/latest.json" : null;

    /// <summary>
    /// Quelle: eingebettete Ressource oder der Ordner company/ neben dem Programm.
    /// </summary>
    public static void Initialize()
    {
        // Any exception is swallowed. CompanyId and Feed keep whatever was assigned before the
        // failure, and Theme stays unchanged.
        try
        {
            // Metadata comes from whichever of the entry assembly and the platform's assembly
            // first carries a PeldevioCompanyId. If neither does, the entry assembly is read and every
            // key gives "".
            var entry = new[] { Assembly.GetEntryAssembly(), Platform.Current.GetType().Assembly }
                .FirstOrDefault(a => ReadMetadata(a, "PeldevioCompanyId").Length > 0)
                ?? Assembly.GetEntryAssembly();
            string Meta(string key) => ReadMetadata(entry, key);

            CompanyId = Meta("PeldevioCompanyId");
            Feed = Meta("PeldevioCompanyFeed");
            byte[]? pack = null;

            // When metadata supplies an id, the pack can only come from the embedded resource, and
            // the company folder is not consulted.
            if (CompanyId.Length > 0)
            {
                using var stream = entry?.GetManifestResourceStream("PeldevioCompanyTheme.zip");
                if (stream is not null)
                {
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    pack = ms.ToArray();
                }
            }
            else
            {
                // Without metadata, company.json supplies the id and feed. A missing or null
                // property gives "".
                var dir = Path.Combine(AppContext.BaseDirectory, "company");
                var cfg = Path.Combine(dir, "company.json");
                if (File.Exists(cfg))
                {
                    using var json = JsonDocument.Parse(File.ReadAllText(cfg));
                    CompanyId = json.RootElement.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                    Feed = json.RootElement.TryGetProperty("feed", out var feedEl) ? feedEl.GetString() ?? "" : "";
                    var cache = Path.Combine(dir, CacheFile);
                    if (File.Exists(cache)) pack = File.ReadAllBytes(cache);
                }
            }

            // Even if a pack was read, nothing is applied unless the id is non-empty and the feed
            // uses https.
            if (!IsCompanyBuild) return;

            var bundled = pack is not null ? ReadPack(pack) : null;
            // For example, a cached version 5 and a bundled version 3 of the same company give 5.
            // If the cache belongs to another company, it is filtered out and 3 is used. If no
            // pack is left, Theme becomes null.
            Theme = new[] { ReadCache(), bundled }.OfType<CompanyThemeData>()
                .Where(t => t.CompanyId == CompanyId)
                .MaxBy(t => t.Version);
        }
        catch { }
    }

    /// <summary>Firmenpalette über DateRail Neon; null = Standard.</summary>
    public static Palette? CompanyPalette()
    {
        var t = Theme;
        // With an empty color map the caller keeps the standard palette.
        if (t is null || t.Colors.Count == 0) return null;
        var b = Palette.Neon;
        // Each color is an integer in 0xRRGGBB form, and the byte casts drop any higher bits. For
        // example, 0x4F8CFF gives red 79, green 140, blue 255, and alpha is always 255. Keys
        // missing from the map fall back to the Neon value.
        Color C(string key, Color fallback) => t.Colors.TryGetValue(key, out var c)
            ? Color.FromArgb(255, (byte)(c >> 16), (byte)(c >> 8), (byte)c) : fallback;
        // Success, Warning and Danger are always taken from Neon and never from the theme.
        return new Palette
        {
            Name = "Firma",
            Bg0 = C("Bg0Color", b.Bg0), Bg1 = C("Bg1Color", b.Bg1), Bg2 = C("Bg2Color", b.Bg2),
            Bg3 = C("Bg3Color", b.Bg3), Line = C("LineColor", b.Line), LineBright = C("LineBrightColor", b.LineBright),
            Text = C("TextColor", b.Text), TextDim = C("TextDimColor", b.TextDim), TextMute = C("TextMuteColor", b.TextMute),
            Accent = C("AccentColor", b.Accent), Accent2 = C("Accent2Color", b.Accent2), Accent3 = C("Accent3Color", b.Accent3),
            Success = b.Success, Warning = b.Warning, Danger = b.Danger, Glow = true,
        };
    }

    /// <summary>Unbeaufsichtigte Prüfung; Rückgabe: gefundene neue Themeversion oder null.</summary>
    public static async Task<int?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        if (!IsCompanyBuild) return null;
        try
        {
            // A new client is created for each check, and any request that takes longer than 30
            // seconds fails and ends in null.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // The user agent carries only the text of DisplayVersion before its first space.
            http.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"DateRail/{UpdateService.DisplayVersion.Split(' ')[0]} (Firmen-Edition)");
            var raw = await http.GetStringAsync(Feed + "theme/theme.json", ct);
            var feed = CompanyTheme.ParseFeed(raw);
            // Only a feed version strictly above the loaded one counts. With no theme loaded, any
            // version above 0 counts.
            if (feed is null || feed.Version <= (Theme?.Version ?? 0)) return null;
            var data = await http.GetByteArrayAsync(feed.PackUrl, ct);
            // The pack must match the feed's byte size and SHA-256. ToHexString yields uppercase,
            // hence the case-insensitive comparison.
            if (data.Length != feed.Size || !Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(data)).Equals(feed.Sha256, StringComparison.OrdinalIgnoreCase))
                return null;
            var applied = ReadPack(data);
            // The pack's own version and company must agree with the feed and with CompanyId,
            // otherwise nothing is written.
            if (applied is null || applied.Version != feed.Version || applied.CompanyId != CompanyId) return null;
            Directory.CreateDirectory(Platform.Current.DataDirectory);
            var target = Path.Combine(Platform.Current.DataDirectory, CacheFile);
            // The data goes to a .tmp file first and is then moved over theme.zip, so the cache
            // name only ever holds a complete download.
            await File.WriteAllBytesAsync(target + ".tmp", data, ct);
            File.Move(target + ".tmp", target, true);
            return feed.Version;
        }
        catch { return null; }
    }

    /// <summary>
    /// Read or parse errors give null, so Initialize can still fall back to the bundled pack.
    /// </summary>
    static CompanyThemeData? ReadCache()
    {
        try
        {
            var path = Path.Combine(Platform.Current.DataDirectory, CacheFile);
            return File.Exists(path) ? ReadPack(File.ReadAllBytes(path)) : null;
        }
        catch { return null; }
    }

    static CompanyThemeData? ReadPack(byte[] data)
    {
        // Archives over 40 MiB are rejected before they are opened, and theme.json is rejected if
        // its declared length exceeds 1 MiB.
        if (data.Length > 40L * 1024 * 1024) return null;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            var entry = zip.GetEntry("theme.json");
            if (entry is null || entry.Length > 1024 * 1024) return null;
            using var reader = new StreamReader(entry.Open());
            return CompanyTheme.Parse(reader.ReadToEnd());
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the trimmed value of the first AssemblyMetadata attribute with this key. It returns
    /// "" for a null assembly, a missing key or a null value.
    /// </summary>
    internal static string ReadMetadata(Assembly? assembly, string key) =>
        assembly?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => m.Key == key)?.Value?.Trim() ?? "";
}
