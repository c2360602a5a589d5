/*
 * Builds the recurring controls in code: tool, primary and ghost buttons, icons with labels, and
 * list rows, each tagged with a style class that KitStyles defines. The extension methods add
 * classes or run setup while returning the element as its own type. This lets them chain inside
 * expressions, as Row does with Mute and Small.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Peldevio.Ui;

/// <summary>Die Bausteine, aus denen die Ansichten ihre Knöpfe und Zeilen bauen.</summary>
public static class UiKit
{
    /// <summary>Werkzeugknopf: ohne <paramref name="tooltip"/> nur das Symbol mit <paramref name="text"/> als Tipp, sonst Symbol und Text.</summary>
    public static Button Tool(MaterialIconKind icon, string text, Action onClick, string? tooltip = null)
    {
        // An icon-only button still gets text as its tooltip and as its accessible name.
        var b = new Button { Content = tooltip == null ? Icon(icon, 18) : IconLabel(icon, text, 18) };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tooltip ?? text);
        // Always text, even when a separate tooltip is shown.
        Avalonia.Automation.AutomationProperties.SetName(b, text);
        // Handled here, so a tool inside a clickable row does not also click the row.
        b.Click += (_, e) => { e.Handled = true; onClick(); };
        return b;
    }

    public static Button Primary(string text, Action onClick) => Labelled(text, onClick, "primary");

    public static Button Ghost(string text, Action onClick) => Labelled(text, onClick, "ghost");

    static Button Labelled(string text, Action onClick, string cls)
    {
        var b = new Button { Content = text };
        b.Classes.Add(cls);
        // Unlike Tool, the click is not marked handled, so it still bubbles to any enclosing
        // element.
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Square, size by size, and centred vertically so it lines up with text beside it.
    /// </summary>
    public static MaterialIcon Icon(MaterialIconKind kind, double size)
        => new() { Kind = kind, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };

    public static Control IconLabel(MaterialIconKind kind, string text, double size)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(Icon(kind, size));
        p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return p;
    }

    /// <summary>Listenzeile mit Symbol, Titel und Untertitel; mit <paramref name="onClick"/> anklickbar.</summary>
    public static Control Row(MaterialIconKind icon, string title, string? subtitle = null, Action? onClick = null)
    {
        // Child order matters. The icon docks left by default, and the chevron must be added
        // before the text because the DockPanel's last child fills the remaining width.
        var dock = new DockPanel();
        var ic = Icon(icon, 20);
        ic.Margin = new Thickness(0, 0, 12, 0);
        dock.Children.Add(ic);
        if (onClick != null)
        {
            var chevron = Icon(MaterialIconKind.ChevronRight, 18);
            chevron.Opacity = 0.6;
            DockPanel.SetDock(chevron, Dock.Right);
            dock.Children.Add(chevron);
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The title is trimmed to fit with an ellipsis, while the subtitle wraps.
        text.Children.Add(new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis });
        if (!string.IsNullOrEmpty(subtitle))
            text.Children.Add(new TextBlock { Text = subtitle, TextWrapping = TextWrapping.Wrap }.Mute().Small());
        dock.Children.Add(text);
        // Without a handler, the row is a plain Border with the same padding as the button below,
        // so static and clickable rows line up.
        if (onClick == null) return new Border { Child = dock, Padding = new Thickness(8, 6) };
        // The button and its content are both stretched, so the chevron sits at the right edge of
        // the full row width.
        var b = new Button { Content = dock, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 6) };
        b.Classes.Add("row");
        b.Click += (_, _) => onClick();
        return b;
    }
}

/// <summary>Kurzformen für Klassen an Steuerelementen; jede gibt das Element mit seinem eigenen Typ zurück.</summary>
public static class UiKitExtensions
{
    public static T Dim<T>(this T c) where T : StyledElement => c.Clazz("dim");
    public static T Mute<T>(this T c) where T : StyledElement => c.Clazz("mute");
    public static T Small<T>(this T c) where T : StyledElement => c.Clazz("small");

    /// <summary>
    /// Returns the same instance typed as T, so a TextBlock stays a TextBlock through the chain.
    /// </summary>
    public static T Clazz<T>(this T c, params string[] classes) where T : StyledElement
    {
        c.Classes.AddRange(classes);
        return c;
    }

    /// <summary>
    /// Runs action on the element and returns the element, for setup that an object initialiser
    /// can't express.
    /// </summary>
    public static T Apply<T>(this T c, Action<T> action) where T : StyledElement
    {
        action(c);
        return c;
    }
}
