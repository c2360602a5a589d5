/*
 * Holds one theme as fifteen named colours plus a Glow flag and turns them into brushes under
 * fixed resource keys. Brushes also derives further keys from them: translucent accents, a text
 * colour for use on the accent, a scrim, and, for glowing palettes, gradients for the app
 * background and primary buttons. Use makes a palette current, writes those brushes into a
 * resource dictionary and raises Changed. Brush looks a key up in the application resources first,
 * then in the current palette's own brushes, and finally falls back to transparent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Peldevio.Ui;

/// <summary>Die Farben eines Themes. Angewendet landen sie als Pinsel unter festen Schlüsseln in den Ressourcen der Anwendung.</summary>
public sealed class Palette
{
    public string Name { get; init; } = "";
    /// <summary>
    /// DateRailApp picks the light or dark theme variant from the luminance of Bg0. Neon's #0B1020
    /// gives about 0.06, so it gets the dark variant.
    /// </summary>
    public Color Bg0 { get; init; }
    public Color Bg1 { get; init; }
    public Color Bg2 { get; init; }
    public Color Bg3 { get; init; }
    public Color Line { get; init; }
    public Color LineBright { get; init; }
    public Color Text { get; init; }
    public Color TextDim { get; init; }
    public Color TextMute { get; init; }
    public Color Accent { get; init; }
    public Color Accent2 { get; init; }
    public Color Accent3 { get; init; }
    public Color Success { get; init; }
    public Color Warning { get; init; }
    public Color Danger { get; init; }
    /// <summary>Leuchtender Verlauf auf Hintergrund und Hauptknöpfen.</summary>
    public bool Glow { get; init; }

    /// <summary>Das Standard-Aussehen.</summary>
    public static Palette Neon { get; } = new()
    {
        Name = "DateRail Neon",
        Bg0 = Color.Parse("#0B1020"), Bg1 = Color.Parse("#111830"), Bg2 = Color.Parse("#18213D"), Bg3 = Color.Parse("#212C4D"),
        Line = Color.Parse("#263253"), LineBright = Color.Parse("#3A4A78"),
        Text = Color.Parse("#E8EEFF"), TextDim = Color.Parse("#A9B4D6"), TextMute = Color.Parse("#6F7BA3"),
        Accent = Color.Parse("#4F8CFF"), Accent2 = Color.Parse("#B45CFF"), Accent3 = Color.Parse("#22E6C8"),
        Success = Color.Parse("#2ED47A"), Warning = Color.Parse("#FFB020"), Danger = Color.Parse("#FF4D6A"),
        Glow = true,
    };

    /// <summary>Das schlichte dunkle Theme (Einstellung „Dark“).</summary>
    public static Palette Dark { get; } = new()
    {
        Name = "Dark",
        Bg0 = Color.Parse("#17181C"), Bg1 = Color.Parse("#1E2025"), Bg2 = Color.Parse("#26282E"), Bg3 = Color.Parse("#30333A"),
        Line = Color.Parse("#33363E"), LineBright = Color.Parse("#4A4E58"),
        Text = Color.Parse("#ECEDEF"), TextDim = Color.Parse("#B0B3BA"), TextMute = Color.Parse("#7C808A"),
        Accent = Color.Parse("#5B9BFF"), Accent2 = Color.Parse("#9A8CFF"), Accent3 = Color.Parse("#3DD6B5"),
        Success = Color.Parse("#3CC27A"), Warning = Color.Parse("#F0A830"), Danger = Color.Parse("#F05A6E"),
    };

    /// <summary>
    /// Neon until the first Use; Brush's fallback reads from it.
    /// </summary>
    public static Palette Current { get; private set; } = Neon;
    /// <summary>
    /// Raised with a null sender, after the resources have been written.
    /// </summary>
    public static event EventHandler? Changed;

    /// <summary>Der Pinsel der aktuellen Palette unter diesem Ressourcenschlüssel.</summary>
    public static IBrush Brush(string key)
        => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is IBrush b ? b
            : Current.Brushes().TryGetValue(key, out var own) ? own : Avalonia.Media.Brushes.Transparent;

    /// <summary>Helligkeit 0..1 (Rec. 601).</summary>
    public static double Luminance(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;

    /// <summary>
    /// The input alpha is replaced, not scaled: 0x40 gives about 25 % opacity whatever the original
    /// alpha was.
    /// </summary>
    public static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);

    /// <summary>a nach b gemischt; amount 0 = a, 1 = b.</summary>
    public static Color Mix(Color a, Color b, double amount)
    {
        // amount is clamped to 0..1, and each channel, alpha included, moves linearly and is
        // rounded. Neon's AppBackground mixes Bg0 red 0x0B (11) toward Accent2 red 0xB4 (180) by
        // 0.22: 11 + 169 × 0.22 = 48.2, so 48.
        byte M(byte x, byte y) => (byte)Math.Round(x + (y - x) * Math.Clamp(amount, 0, 1));
        return Color.FromArgb(M(a.A, b.A), M(a.R, b.R), M(a.G, b.G), M(a.B, b.B));
    }

    /// <summary>
    /// Builds new brush objects on every call, so each Use and each fallback lookup in Brush gets
    /// fresh instances.
    /// </summary>
    Dictionary<string, IBrush> Brushes()
    {
        IBrush S(Color c) => new SolidColorBrush(c);
        // Text on the accent is dark when the accent is light. Neon's #4F8CFF has luminance
        // (0.299·79 + 0.587·140 + 0.114·255) / 255 ≈ 0.53, which is above 0.42, so it gets
        // #0B1220.
        var onAccent = Luminance(Accent) > 0.42 ? Color.Parse("#0B1220") : Colors.White;
        // Palettes without Glow, such as Dark, get plain Bg0 and Accent brushes for AppBackground
        // and PrimaryButtonBrush.
        return new()
        {
            ["Bg0"] = S(Bg0), ["Bg1"] = S(Bg1), ["Bg2"] = S(Bg2), ["Bg3"] = S(Bg3),
            ["Line"] = S(Line), ["LineBright"] = S(LineBright),
            ["Text"] = S(Text), ["TextDim"] = S(TextDim), ["TextMute"] = S(TextMute),
            ["Accent"] = S(Accent), ["Accent2"] = S(Accent2), ["Accent3"] = S(Accent3),
            ["AccentSoft"] = S(WithAlpha(Accent, 0x40)), ["AccentFaint"] = S(WithAlpha(Accent, 0x14)),
            ["OnAccent"] = S(onAccent),
            ["Success"] = S(Success), ["Warning"] = S(Warning), ["Danger"] = S(Danger),
            ["Scrim"] = S(WithAlpha(Colors.Black, 0x99)),
            ["AppBackground"] = Glow
                ? new RadialGradientBrush
                {
                    Center = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                    GradientOrigin = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                    RadiusX = new RelativeScalar(0.9, RelativeUnit.Relative), RadiusY = new RelativeScalar(0.9, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Mix(Bg0, Accent2, 0.22), 0), new GradientStop(Bg0, 1) },
                }
                : S(Bg0),
            ["PrimaryButtonBrush"] = Glow
                ? new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Accent, 0), new GradientStop(Mix(Accent, Accent2, 0.6), 1) },
                }
                : S(Accent),
        };
    }

    /// <summary>Setzt die Palette als aktuelle, legt ihre Pinsel in die Ressourcen und meldet den Wechsel.</summary>
    internal static void Use(Palette p, IResourceDictionary resources)
    {
        Current = p;
        // Entries under the same keys are overwritten and none are removed; every palette writes
        // the same set of keys.
        foreach (var (key, brush) in p.Brushes()) resources[key] = brush;
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
