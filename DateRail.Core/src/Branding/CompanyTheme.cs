namespace DateRail.Core.Branding;

using System.Globalization;
using System.Text.Json;

/// <summary>Inhalt einer geladenen Firmenfarb-Datei.</summary>
public sealed class CompanyThemeData
{
    public int Version { get; init; }
    public string CompanyId { get; init; } = "";
    public string CompanyName { get; init; } = "";
    /// <summary>Hauptschlüssel (primary, success, …) → 0xAARRGGBB.</summary>
    public IReadOnlyDictionary<string, uint> Colors { get; init; } = new Dictionary<string, uint>();
}

/// <summary>Liefer-Eintrag (KV <c>company-theme</c>): Version, HTTPS-Adresse, SHA-256, Größe.</summary>
public sealed record CompanyThemeFeed(int Version, string PackUrl, string Sha256, long Size);

/// <summary>
/// Firmenfarb-Pakete: Parser, Liefer-Parser und Abbildung von Basis- auf Firmenfarben.
/// </summary>
public static class CompanyTheme
{
    /// <summary>Obergrenze der Paket-Größe (Abwehr überdimensionierter Dateien).</summary>
    public const long MaxPackSize = 41_943_040;

    /// <summary>Liest den vollen Inhalt (fail-soft: null bei defektem Paket).</summary>
    public static CompanyThemeData? Parse(string json)
    {
        using var doc = Doc(json);
        var root = doc?.RootElement ?? default;
        if (root.ValueKind != JsonValueKind.Object || Int(root, "schema", 0) != 1) return null;
        var colors = new Dictionary<string, uint>(StringComparer.Ordinal);
        if (root.TryGetProperty("colors", out var c) && c.ValueKind == JsonValueKind.Object)
            foreach (var p in c.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String &&
                    TryParseColor(p.Value.GetString(), out uint v)) colors[p.Name] = v;
        var company = root.TryGetProperty("company", out var co) ? co : default;
        return new CompanyThemeData
        {
            Version = Int(root, "version", 0),
            CompanyId = Str(company, "id"), CompanyName = Str(company, "name"), Colors = colors
        };
    }

    /// <summary>Prüft eine Theme-Pack-Liefer-Datei (KV <c>company-theme</c>).
    /// null bei Datenmüll oder ungültigen Werten.</summary>
    public static CompanyThemeFeed? ParseFeed(string json)
    {
        using var doc = Doc(json);
        var root = doc?.RootElement ?? default;
        if (root.ValueKind != JsonValueKind.Object) return null;
        string pack = Str(root, "pack");
        string sha = Str(root, "sha256").ToLowerInvariant();
        long size = root.TryGetProperty("size", out var sv) && sv.ValueKind == JsonValueKind.Number && sv.TryGetInt64(out long sn) ? sn : 0;
        if (!Uri.TryCreate(pack, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return null;
        if (sha.Length != 64 || size <= 0 || size > MaxPackSize) return null;
        return new CompanyThemeFeed(Int(root, "version", 0), pack, sha, size);
    }

    /// <summary>„#RRGGBB" oder „AARRGGBB" → ARGB-Wert (alpha 0xFF bei 6-stelliger Angabe).</summary>
    public static bool TryParseColor(string? value, out uint argb)
    {
        argb = 0;
        string t = (value ?? "").Trim().TrimStart('#');
        if (t.Length == 6) t = "FF" + t;
        return t.Length == 8 && uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb);
    }

    /// <summary>Basis → Firmenfarbe je eindeutigem RGB-Wert. Basisfarben ohne Entsprechung
    /// werden nicht aufgenommen.</summary>
    public static IReadOnlyList<(uint From, uint To)> BuildMap(
        IReadOnlyDictionary<string, uint> basePalette, IReadOnlyDictionary<string, uint> company)
    {
        var map = new List<(uint From, uint To)>();
        foreach (var (key, from) in basePalette)
            if (company.TryGetValue(key, out uint to) &&
                map.FindIndex(m => (m.From & 0xFFFFFF) == (from & 0xFFFFFF)) < 0)
                map.Add((from & 0xFFFFFF, to & 0xFFFFFF));
        return map;
    }

    /// <summary>Ein Pixel wird anhand der nächsten Basisfarbe zur Firmenfarbe verschoben; zu weit
    /// von allen Basisfarben (> <paramref name="maxDistance"/> im RGB-Farbraum) bleibt es unverändert.</summary>
    public static uint MapColor(uint argb, IReadOnlyList<(uint From, uint To)> map, int maxDistance = 48)
    {
        if (map.Count == 0) return argb;
        uint a = argb & 0xFF00_0000u, rgb = argb & 0xFFFFFF;
        var best = (From: 0u, To: 0u);
        int bestD = int.MaxValue;
        foreach (var m in map)
        {
            int d = Distance(rgb, m.From);
            if (d < bestD) { bestD = d; best = m; }
        }
        if (bestD == 0) return a | best.To;
        if (bestD > maxDistance) return argb;
        // Verschiebt jeden Kanal um die Differenz zwischen Basis- und Firmenfarbe.
        uint Shift(int shift)
        {
            int Channel(uint color) => (int)((color >> shift) & 0xFF);
            return (uint)(Math.Clamp(Channel(rgb) + Channel(best.To) - Channel(best.From), 0, 255) << shift);
        }
        return a | Shift(16) | Shift(8) | Shift(0);
    }

    private static int Distance(uint a, uint b)
    {
        uint dr = ((a >> 16) & 0xFF) - ((b >> 16) & 0xFF);
        int dg = (int)((a >> 8) & 0xFF) - (int)((b >> 8) & 0xFF);
        int db = (int)(a & 0xFF) - (int)(b & 0xFF);
        return (int)Math.Sqrt(dr * dr + dg * dg + db * db);
    }

    // ---- JSON-Hilfen (fail-soft: fehlende Felder → Vorgabe, kein gültiges JSON → null) ----
    private static JsonDocument? Doc(string json)
    {
        try { return JsonDocument.Parse(json); } catch (JsonException) { return null; }
    }
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
           v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static int Int(JsonElement e, string name, int fallback)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
           v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : fallback;
}
