using System.Globalization;

namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// Reads ffmpeg's progress figures and turns them into the stats strip and the struggling flag.
/// Speed 1.00x is real time; under 0.90x the stream falls behind and audio drops out.
/// </summary>
public static class StreamStats
{
    public const double SlowSpeed = 0.90;
    public const double BadSpeed = 0.75;

    /// <summary>"1.02x" → 1.02; null when it is not a number.</summary>
    public static double? ParseSpeedFactor(string speed) =>
        double.TryParse(speed.Trim().TrimEnd('x', 'X'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;

    /// <summary>"warn" under 0.90x, "err" under 0.75x, null when healthy or unknown.</summary>
    public static string? SpeedSeverity(double? speed) => speed switch
    {
        < BadSpeed => "err",
        < SlowSpeed => "warn",
        _ => null,
    };

    /// <summary>1024-based, e.g. 1536 → "1.5 KB".</summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024d:0.0} KB",
        < 1024L * 1024 * 1024 => $"{bytes / 1024d / 1024d:0.0} MB",
        _ => $"{bytes / 1024d / 1024d / 1024d:0.00} GB",
    };

    /// <summary>The stats strip: bitrate, speed (coloured once settled) and bytes sent.</summary>
    public static IReadOnlyList<StatsSegment> Segments(string bitrate, string speed, long totalSize, int kbps, bool settled, double? recent)
    {
        double? factor = recent ?? (string.IsNullOrEmpty(speed) || speed == "N/A" ? null : ParseSpeedFactor(speed));
        double? bps = string.IsNullOrEmpty(bitrate) || bitrate == "N/A" ? null : ParseKbitsPerSecondToBps(bitrate);
        return
        [
            new StatsSegment(bps is { } b ? $"{b / 1000:0} of {kbps} kbps" : $"{kbps} kbps", null),
            new StatsSegment(factor is { } f ? $"speed {f:0.00}x" : "speed …", settled ? SpeedSeverity(factor) : null),
            new StatsSegment($"sent {FormatBytes(totalSize)}", null),
        ];
    }

    /// <summary>Why the Controller should see this publisher as struggling, or null.</summary>
    public static string? StrugglingReason(double? speed, bool settled, IEnumerable<string?> others)
    {
        if (settled && SpeedSeverity(speed) is not null)
            return $"falling behind real time ({speed:0.00}x)";
        return others.FirstOrDefault(o => !string.IsNullOrEmpty(o));
    }

    /// <summary>"96.0kbits/s" → 96000 bits per second.</summary>
    public static double? ParseKbitsPerSecondToBps(string bitrate)
    {
        string text = bitrate.Trim();
        int unit = text.IndexOf("kbits/s", StringComparison.OrdinalIgnoreCase);
        if (unit >= 0) text = text[..unit];
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v * 1000 : null;
    }
}
