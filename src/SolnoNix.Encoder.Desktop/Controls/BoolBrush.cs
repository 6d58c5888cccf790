/*
 * Holds value converters for the mini player. Two map a bool to a brush looked up by resource key
 * on every conversion, so a theme switch is picked up the next time a binding updates. One maps a
 * bool to the ON AIR or OFFLINE text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace SolnoNix.Encoder.Desktop.Controls;

/// <summary>Bool → brush pair resolved from the theme's brush resources at
/// convert time, so the mini player's indicators follow the light/dark theme
/// (hard-coded colours would stay dark in light mode).</summary>
public static class BoolBrush
{
    /// <summary>
    /// Yields null when there is no current application, the key is missing, or the resource is not
    /// a brush.
    /// </summary>
    private static IBrush? Brush(string key) =>
        Application.Current?.FindResource(key) as IBrush;

    /// <summary>Accent when live, dim when not.</summary>
    public static readonly IValueConverter LiveOrDim = new FuncValueConverter<bool, IBrush?>(
        on => Brush(on ? "AccentBrush" : "FgDimBrush"));

    /// <summary>Accent while live, normal foreground when idle.</summary>
    public static readonly IValueConverter LiveOrWhite = new FuncValueConverter<bool, IBrush?>(
        on => Brush(on ? "AccentBrush" : "FgBrush"));
}

/// <summary>Bool → status text for the mini player.</summary>
public static class BoolText
{
    /// <summary>ON AIR when live, OFFLINE when not.</summary>
    public static readonly IValueConverter OnAir = new FuncValueConverter<bool, string>(
        live => live ? "ON AIR" : "OFFLINE");
}
