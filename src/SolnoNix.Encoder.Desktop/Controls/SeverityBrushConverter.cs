/*
 * Chooses a message-text brush from a severity string, using brushes assigned to its settable
 * properties. Conversion is one-way only.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace SolnoNix.Encoder.Desktop.Controls;

/// <summary>
/// Maps a status-message severity ("normal" | "live" | "accent" | "warn" |
/// "err") to a message-text colour.
/// </summary>
public sealed class SeverityBrushConverter : IValueConverter
{
    public IBrush? Accent { get; set; }
    public IBrush? Warn { get; set; }
    public IBrush? Err { get; set; }
    public IBrush? Default { get; set; }

    /// <summary>
    /// "live" and "accent" share `Accent`. Any other value, including "normal", null or a
    /// non-string, uses the converter parameter if it is a brush, otherwise `Default`. An
    /// unassigned brush property yields null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as string) switch
        {
            "live" or "accent" => Accent,
            "warn" => Warn,
            "err" => Err,
            _ => parameter as IBrush ?? Default,
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
