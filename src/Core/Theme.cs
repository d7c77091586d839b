using System.Windows;
using System.Windows.Media;

namespace Cynoria.Core;

/// <summary>
/// The two palettes, light and dark, under the keys every page asks for. Apply also puts
/// the brushes into the application's resources, so anything coloured with
/// DynamicResource follows a change straight away.
/// </summary>
public static class Theme
{
    static readonly Dictionary<string, (string Light, string Dark)> Palette = new()
    {
        ["BgWindow"] = ("#F4F5F7", "#1B1D21"),
        ["BgSidebar"] = ("#EBEDF0", "#15171A"),
        ["BgHeader"] = ("#FFFFFF", "#22252A"),
        ["BgButton"] = ("#FFFFFF", "#2C3036"),
        ["BgInput"] = ("#FFFFFF", "#2A2D33"),
        ["BgInputBorder"] = ("#C8CCD2", "#454A52"),
        ["BgRowSel"] = ("#D6E4F5", "#2F4A70"),
        ["BgRowHover"] = ("#E8EEF6", "#2A3340"),
        ["Line"] = ("#DADDE2", "#33373E"),
        ["FgText"] = ("#1F2328", "#E6E8EB"),
        ["FgMuted"] = ("#6A717B", "#9AA1AB"),
        ["FgHead"] = ("#0F1419", "#FFFFFF"),
        ["Accent"] = ("#2563EB", "#4C8DF6"),
        ["AccentFg"] = ("#FFFFFF", "#FFFFFF"),
        ["Good"] = ("#1A7F37", "#4CC26B"),
        ["Warn"] = ("#B35900", "#F0A040"),
    };

    /// <summary>"light" or "dark".</summary>
    public static string Current { get; private set; } = "light";

    public static bool IsDark => Current == "dark";

    /// <summary>Any name but "dark" gives the light palette.</summary>
    public static void Apply(string name)
    {
        Current = name == "dark" ? "dark" : "light";
        var resources = Application.Current?.Resources;
        if (resources == null) return;
        foreach (var key in Palette.Keys) resources[key] = Brush(key);
    }

    public static Brush Brush(string key)
    {
        var (light, dark) = Palette[key];
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(IsDark ? dark : light));
        brush.Freeze();
        return brush;
    }
}
