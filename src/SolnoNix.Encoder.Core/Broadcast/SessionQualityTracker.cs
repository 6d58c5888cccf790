namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// Watches one broadcast's speed and reconnects and, after it, suggests a lower bit rate when the
/// link struggled, or a higher one when it held comfortably.
/// </summary>
public sealed class SessionQualityTracker
{
    private static readonly TimeSpan MinSession = TimeSpan.FromMinutes(2);
    private const double SlowSpeed = 0.90;

    private DateTime _startUtc;
    private DateTime _lastUtc;
    private int _kbps;
    private int _reconnects;
    private int _samples;
    private int _slowSamples;

    public void Start(DateTime nowUtc, int kbps)
    {
        _startUtc = _lastUtc = nowUtc;
        _kbps = kbps;
        _reconnects = _samples = _slowSamples = 0;
    }

    public void OnReconnect() => _reconnects++;

    public void OnProgress(DateTime nowUtc, double? speed)
    {
        _lastUtc = nowUtc;
        if (speed is not { } s) return;
        _samples++;
        if (s < SlowSpeed) _slowSamples++;
    }

    public QualitySuggestion? Evaluate()
    {
        var rates = AudioQuality.BitRatesKbps;
        int index = rates.ToList().IndexOf(_kbps);
        bool struggled = _reconnects > 0 || (_samples > 0 && _slowSamples * 10 >= _samples);
        if (struggled)
        {
            string why = _reconnects > 0 ? $"the connection dropped {_reconnects} time(s)" : "the encoder fell behind real time";
            return index > 0
                ? new QualitySuggestion(rates[index - 1], $"During that broadcast {why}. Try {rates[index - 1]} kbps next time.")
                : new QualitySuggestion(null, $"During that broadcast {why}, even at the lowest bit rate. Check the network.");
        }

        // Only a long enough, clean session is evidence for going up.
        if (_samples > 0 && _slowSamples == 0 && _lastUtc - _startUtc >= MinSession && index >= 0 && index < rates.Count - 1)
            return new QualitySuggestion(rates[index + 1], $"That broadcast ran smoothly. {rates[index + 1]} kbps would sound better.");
        return null;
    }
}
