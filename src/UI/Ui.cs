/*
 * Builds the small controls the tool pages are made of: framed boxes, messages with a coloured
 * bar, buttons, a scroll wrapper, muted text and a link-like publisher button. Each colour is
 * looked up by key through Theme.Brush when the control is built. Buttons come from Dlg.Plain or
 * Dlg.Primary and only gain a click handler here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cynoria.Core;

namespace Cynoria.UI;

/// <summary>The small building blocks the pages are made of, in the live palette.</summary>
public static class Ui
{
    /// <summary>The publisher's name; pressing it opens the web site.</summary>
    public static UIElement PublisherBadge(bool compact)
    {
        // Compact mode drops the "by " prefix, and the frame, padding, margin and minimum width of
        // the Dlg.Plain button are removed so it reads as accent-coloured text.
        var b = Dlg.Plain(compact ? Links.Publisher : "by " + Links.Publisher);
        b.Background = System.Windows.Media.Brushes.Transparent;
        b.BorderThickness = new Thickness(0);
        b.Foreground = Theme.Brush("Accent");
        b.Padding = new Thickness(0);
        b.Margin = new Thickness(0);
        b.MinWidth = 0;
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.Cursor = Cursors.Hand;
        b.ToolTip = Links.Website;
        b.Click += (_, _) => Links.Open(Links.Website);
        return b;
    }

    /// <summary>
    /// The 8-unit bottom margin spaces boxes stacked in a StackPanel. The update page uses a
    /// padding of 10 for each update.
    /// </summary>
    public static Border Box(UIElement child, double padding) => new()
    {
        Child = child,
        Padding = new Thickness(padding),
        Margin = new Thickness(0, 0, 0, 8),
        Background = Theme.Brush("BgHeader"),
        BorderBrush = Theme.Brush("Line"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
    };

    /// <summary>A message with a bar down its left side in the colour that says what kind it is.</summary>
    public static Border Info(string text, string colorKey) => new()
    {
        Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Theme.Brush(colorKey) },
        Padding = new Thickness(12, 10, 12, 10),
        Margin = new Thickness(0, 0, 0, 10),
        Background = Theme.Brush("BgHeader"),
        BorderBrush = Theme.Brush(colorKey),
        BorderThickness = new Thickness(3, 0, 0, 0),
    };

    /// <summary>
    /// The handler ignores sender and event args, so callers pass a plain Action. Setting primary
    /// picks the Dlg.Primary look.
    /// </summary>
    public static Button Btn(string label, Action click, bool primary = false)
    {
        var b = primary ? Dlg.Primary(label) : Dlg.Plain(label);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Disabling the horizontal bar gives the child a fixed width, so wrapped text wraps instead of
    /// widening the page. The vertical bar shows only when the content is taller than the view.
    /// </summary>
    public static ScrollViewer Scroll(UIElement child) => new()
    {
        Content = child,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    public static TextBlock Muted(string text) => new()
    {
        Text = text,
        Foreground = Theme.Brush("FgMuted"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0),
    };
}
