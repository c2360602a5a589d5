/*
 * Registers, as one Styles collection, the looks behind the style classes the views set: text
 * variants, cards, several button kinds, chip toggles, view tabs and larger touch targets. Every
 * colour is a DynamicResourceExtension on a palette key, so when Palette.Use rewrites those
 * resources, the styled controls recolour without being rebuilt. Button hover and pressed colours
 * go onto the template's presenter, where the Fluent theme sets its own. The helpers S, Text,
 * Button and Part only turn selectors and setter tuples into Style objects.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Peldevio.Ui;

/// <summary>Die Stile für die Klassen, die die Ansichten setzen; Farben kommen als dynamische Ressourcen der Palette.</summary>
public sealed class KitStyles : Styles
{
    public KitStyles()
    {
        // Text
        Text("dim", (TextBlock.ForegroundProperty, R("TextDim")));
        Text("mute", (TextBlock.ForegroundProperty, R("TextMute")));
        Text("small", (TextBlock.FontSizeProperty, 11.5));
        // One class gives labels their size, weight and dimmed colour together.
        Text("label", (TextBlock.FontSizeProperty, 12.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold), (TextBlock.ForegroundProperty, R("TextDim")));
        Text("accent", (TextBlock.ForegroundProperty, R("Accent")));
        Text("h2", (TextBlock.FontSizeProperty, 18.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold));

        // OfType matches Border exactly, not its subclasses, unlike the Is selectors used for
        // buttons.
        Add(S(x => x.OfType<Border>().Class("card"), (Border.BackgroundProperty, R("Bg2")), (Border.BorderBrushProperty, R("Line")),
            (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(12))));

        // Knöpfe: Grundzustand am Knopf, Zeiger/gedrückt/ausgewählt an der Vorlage (sonst färbt Fluent sie um).
        Button("primary", R("PrimaryButtonBrush"), R("OnAccent"), null, R("PrimaryButtonBrush"), new CornerRadius(10), new Thickness(16, 8));
        Add(S(x => x.Is<Button>().Class("primary"), (TemplatedControl.FontWeightProperty, FontWeight.SemiBold)));
        // Because primary's hover brush equals its resting background, this opacity drop is the
        // visible hover feedback.
        Add(S(x => x.Is<Button>().Class("primary").Class(":pointerover"), (Visual.OpacityProperty, 0.88)));
        Button("ghost", Brushes.Transparent, R("Text"), R("LineBright"), R("AccentFaint"), new CornerRadius(10), new Thickness(14, 7));
        Button("danger", Brushes.Transparent, R("Danger"), R("Danger"), R("AccentFaint"), new CornerRadius(10), new Thickness(14, 7));
        // Is<Button> also matches ToggleButton, which derives from Button, so chip toggles get
        // these settings as well as the checked style below.
        Button("chip", Brushes.Transparent, R("Text"), R("Line"), R("AccentFaint"), new CornerRadius(14), new Thickness(10, 4));
        Button("tool", Brushes.Transparent, R("Text"), null, R("AccentFaint"), new CornerRadius(8), new Thickness(7));
        // No padding argument, so row buttons keep the padding set on them, such as the one from
        // UiKit.Row.
        Button("row", Brushes.Transparent, R("Text"), null, R("AccentFaint"), new CornerRadius(8), null);
        // Checked chips are coloured on the template presenter, the same part the hover styles
        // target.
        Add(S(x => Part(x.Is<ToggleButton>().Class("chip").Class(":checked")),
                (ContentPresenter.BackgroundProperty, R("AccentSoft")), (ContentPresenter.BorderBrushProperty, R("Accent")),
            (ContentPresenter.ForegroundProperty, R("Text"))));

        // Ansichts-Reiter: schlichte Vorlage ohne Kreis.
        var tab = new FuncControlTemplate<RadioButton>((rb, _) => new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            [!ContentPresenter.ContentProperty] = rb[!ContentControl.ContentProperty],
            [!ContentPresenter.BackgroundProperty] = rb[!TemplatedControl.BackgroundProperty],
            [!ContentPresenter.BorderBrushProperty] = rb[!TemplatedControl.BorderBrushProperty],
            [!ContentPresenter.BorderThicknessProperty] = rb[!TemplatedControl.BorderThicknessProperty],
            [!ContentPresenter.CornerRadiusProperty] = rb[!TemplatedControl.CornerRadiusProperty],
            [!ContentPresenter.PaddingProperty] = rb[!TemplatedControl.PaddingProperty],
            [!ContentPresenter.ForegroundProperty] = rb[!TemplatedControl.ForegroundProperty],
        });
        // Swaps in a template that is a single ContentPresenter, template-bound to the
        // RadioButton's own properties. The pointerover and checked styles below can therefore set
        // Background and Foreground directly on the control. Its name matches the one that Part
        // selects.
        Add(S(x => x.OfType<RadioButton>().Class("tab"), (TemplatedControl.TemplateProperty, tab),
            (TemplatedControl.BackgroundProperty, Brushes.Transparent), (TemplatedControl.ForegroundProperty, R("TextDim")),
            (TemplatedControl.BorderBrushProperty, Brushes.Transparent), (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            (TemplatedControl.PaddingProperty, new Thickness(10, 5)), (TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));
        Add(S(x => x.OfType<RadioButton>().Class("tab").Class(":pointerover"), (TemplatedControl.BackgroundProperty, R("AccentFaint"))));
        Add(S(x => x.OfType<RadioButton>().Class("tab").Class(":checked"),
            (TemplatedControl.BackgroundProperty, R("AccentSoft")), (TemplatedControl.ForegroundProperty, R("Text"))));

        // Mobil: größere Trefferflächen.
        Add(S(x => x.Class("touch").Descendant().Is<Button>().Class("tool"), (Layoutable.MinWidthProperty, 40.0), (Layoutable.MinHeightProperty, 40.0)));
    }

    /// <summary>
    /// The resource is resolved for each styled control and re-resolved whenever the value under
    /// key changes.
    /// </summary>
    static DynamicResourceExtension R(string key) => new(key);

    /// <summary>
    /// Targets the presenter inside a control's template, where the Fluent theme applies its state
    /// colours.
    /// </summary>
    static Selector Part(Selector s) => s.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");

    /// <summary>
    /// The Style constructor calls selector with null, so each lambda starts a fresh chain. Setters
    /// are added in the given order.
    /// </summary>
    static Style S(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (p, v) in setters) style.Setters.Add(new Setter(p, v));
        return style;
    }

    void Text(string cls, params (AvaloniaProperty, object)[] setters) => Add(S(x => x.Is<TextBlock>().Class(cls), setters));

    /// <summary>
    /// Sets the resting look on the control itself. It then repeats foreground and border for
    /// :pointerover and :pressed on the presenter, using hover as the background in both states. A
    /// null border becomes a transparent brush with thickness 0; otherwise the thickness is 1.
    /// </summary>
    void Button(string cls, object background, object foreground, object? border, object hover, CornerRadius radius, Thickness? padding)
    {
        var setters = new List<(AvaloniaProperty, object)>
        {
            (TemplatedControl.BackgroundProperty, background), (TemplatedControl.ForegroundProperty, foreground),
            (TemplatedControl.BorderBrushProperty, border ?? Brushes.Transparent),
            (TemplatedControl.BorderThicknessProperty, new Thickness(border == null ? 0 : 1)),
            (TemplatedControl.CornerRadiusProperty, radius),
        };
        // A null padding leaves padding to the control or to other styles.
        if (padding is { } p) setters.Add((TemplatedControl.PaddingProperty, p));
        Add(S(x => x.Is<Button>().Class(cls), [.. setters]));
        foreach (var state in new[] { ":pointerover", ":pressed" })
            Add(S(x => Part(x.Is<Button>().Class(cls).Class(state)), (ContentPresenter.BackgroundProperty, hover),
                (ContentPresenter.ForegroundProperty, foreground), (ContentPresenter.BorderBrushProperty, border ?? Brushes.Transparent)));
    }
}
