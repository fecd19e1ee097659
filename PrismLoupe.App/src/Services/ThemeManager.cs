/*
 * Recolours the application's shared brushes from a light or dark palette, optionally overriding
 * the primary text colour.
 */
using System.Windows;
using System.Windows.Media;

namespace PrismLoupe.App.Services;

/// <summary>运行时切换颜色资源，控件的 DynamicResource/SolidColorBrush 绑定会随之刷新。</summary>
public static class ThemeManager
{
    public static void Apply(string theme, string textTone)
    {
        // Any theme other than "Dark", ignoring case, gives the light palette.
        var dark = string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase);
        // Both palettes define the same 23 keys, so switching themes replaces every colour the
        // other theme set.
        var colors = dark
            ? new Dictionary<string, string>
            {
                ["WindowBackgroundBrush"] = "#0F172A",
                ["SurfaceBrush"] = "#172033",
                ["SurfaceMutedBrush"] = "#111827",
                ["BorderBrush"] = "#334155",
                ["TextPrimaryBrush"] = "#E5E7EB",
                ["TextSecondaryBrush"] = "#AAB4C4",
                ["PrimaryBrush"] = "#305FCA",
                ["AccentTextBrush"] = "#94BCFF",
                ["HeroBrush"] = "#1C3251",
                ["HeroInsetBrush"] = "#284664",
                ["ToolHeroBrush"] = "#30365E",
                ["PreviewBackgroundBrush"] = "#0B1220",
                ["SuccessSoftBrush"] = "#12382F",
                ["WarningSoftBrush"] = "#382F21",
                ["PrimarySoftBrush"] = "#203A5E",
                ["SidebarBrush"] = "#0B1220",
                ["SuccessBrush"] = "#4ADE80",
                ["WarningBrush"] = "#FBBF24",
                ["DifferenceBackgroundBrush"] = "#3B1D2A",
                ["DifferenceStrongBackgroundBrush"] = "#552333",
                ["DifferenceForegroundBrush"] = "#FCA5A5",
                ["DifferenceMutedForegroundBrush"] = "#FDA4AF",
                ["DifferenceBorderBrush"] = "#FB7185"
            }
            : new Dictionary<string, string>
            {
                ["WindowBackgroundBrush"] = "#F3F6FA",
                ["SurfaceBrush"] = "#FFFFFF",
                ["SurfaceMutedBrush"] = "#F8FAFC",
                ["BorderBrush"] = "#DCE3EC",
                ["TextPrimaryBrush"] = "#172033",
                ["TextSecondaryBrush"] = "#657084",
                ["PrimaryBrush"] = "#2563EB",
                ["AccentTextBrush"] = "#255ECD",
                ["HeroBrush"] = "#1D4075",
                ["HeroInsetBrush"] = "#305789",
                ["ToolHeroBrush"] = "#47419C",
                ["PreviewBackgroundBrush"] = "#CCD3DD",
                ["SuccessSoftBrush"] = "#ECFDF5",
                ["WarningSoftBrush"] = "#FFF7E8",
                ["PrimarySoftBrush"] = "#EAF1FF",
                ["SidebarBrush"] = "#101827",
                ["SuccessBrush"] = "#17835D",
                ["WarningBrush"] = "#B26A00",
                ["DifferenceBackgroundBrush"] = "#FEE2E2",
                ["DifferenceStrongBackgroundBrush"] = "#FECACA",
                ["DifferenceForegroundBrush"] = "#991B1B",
                ["DifferenceMutedForegroundBrush"] = "#B45353",
                ["DifferenceBorderBrush"] = "#F87171"
            };

        // A text tone only overrides TextPrimaryBrush; unknown tones keep the palette's value.
        if (string.Equals(textTone, "Soft", StringComparison.OrdinalIgnoreCase))
            colors["TextPrimaryBrush"] = dark ? "#CBD5E1" : "#334155";
        if (string.Equals(textTone, "HighContrast", StringComparison.OrdinalIgnoreCase))
            colors["TextPrimaryBrush"] = dark ? "#FFFFFF" : "#000000";

        // Without a running Application there are no resources to update, so nothing changes.
        var resources = Application.Current?.Resources;
        if (resources is null) return;
        foreach (var (key, value) in colors)
        {
            // Palette values are #RRGGBB strings, which ColorConverter parses as opaque colours.
            var color = (Color)ColorConverter.ConvertFromString(value);
            // An unfrozen existing brush is recoloured in place, so every element holding that
            // brush object updates, even one bound through StaticResource. A frozen brush, a
            // missing key or a non-brush value is replaced by a new brush, which only
            // DynamicResource lookups pick up.
            if (resources[key] is SolidColorBrush brush && !brush.IsFrozen) brush.Color = color;
            else resources[key] = new SolidColorBrush(color);
        }
    }
}
