namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// The speed over the last few seconds: audio encoded (out_time) against wall-clock time, so a
/// stall shows at once instead of being averaged away by ffmpeg's whole-run figure.
/// </summary>
public sealed class SpeedWindow
{
    private const double WindowSeconds = 10;
    private readonly Queue<(double Now, long OutTimeUs)> _points = new();

    /// <summary>The recent speed factor, or null until the window spans at least a second.</summary>
    public double? Add(double nowSec, long outTimeUs)
    {
        _points.Enqueue((nowSec, outTimeUs));
        while (_points.Count > 2 && nowSec - _points.Peek().Now > WindowSeconds)
            _points.Dequeue();

        var (firstNow, firstOut) = _points.Peek();
        double wall = nowSec - firstNow;
        return wall >= 1 ? (outTimeUs - firstOut) / 1e6 / wall : null;
    }
}
