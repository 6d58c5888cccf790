/*
 * Probes the origin every five seconds on a pool task and keeps the last round trip, a smoothed
 * jitter and a warning string, logging only when the warning changes. Start cancels any previous
 * loop and resets the figures; Stop cancels the token, which ends the loop during the probe or the
 * delay.
 */
namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// Times the RTMP handshake with the origin every few seconds during a broadcast: the last round
/// trip, the jitter between them, and a warning when the link is slow, unsteady or not answering.
/// </summary>
public sealed class NetworkMonitor
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private const double SlowRttMs = 300;
    private const double HighJitterMs = 100;

    private CancellationTokenSource? _cts;
    private volatile string? _warning;
    private double? _lastRtt;
    private double? _jitter;

    public string? Warning => _warning;
    public double? LastRttMs => _lastRtt;
    public double? JitterMs => _jitter;

    public void Start(Action<string> log, bool detailed)
    {
        Stop();
        _warning = null;
        // Cleared so a new broadcast's jitter is not computed against the previous broadcast's
        // round trip.
        _lastRtt = _jitter = null;
        var cts = _cts = new CancellationTokenSource();
        _ = Task.Run(() => RunAsync(log, detailed, cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async Task RunAsync(Action<string> log, bool detailed, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var (rtt, _) = await ConnectionCheck.ProbeAsync(ConnectionCheck.Host, ConnectionCheck.Port, ct);
                // Exponential average of the change between successful probes, weighting the new
                // change at 0.2. For example, RTTs of 100 then 150 give jitter 50, and a following
                // 120 gives 50×0.8+30×0.2 = 46.
                if (rtt is { } ms && _lastRtt is { } last)
                    _jitter = _jitter is { } j ? j * 0.8 + Math.Abs(ms - last) * 0.2 : Math.Abs(ms - last);
                // A failed probe keeps the old RTT, so the first answer after an outage is
                // compared with the last answered probe.
                if (rtt is not null) _lastRtt = rtt;

                // Checks run in order: no answer, then RTT over 300, then jitter over 100. An RTT
                // of 350 with jitter 150 reports only the slow link.
                string? warning = rtt is null ? "origin not answering"
                    : rtt > SlowRttMs ? $"slow link to origin ({rtt:0} ms)"
                    : _jitter > HighJitterMs ? $"unsteady link to origin (jitter {_jitter:0} ms)"
                    : null;
                // Because Start clears _warning, a healthy first probe logs nothing; only
                // transitions are logged.
                if (warning != _warning)
                    log(warning is null ? "network: link to origin OK" : $"network: {warning}");
                _warning = warning;
                if (detailed && rtt is not null)
                    log($"network: rtt {rtt:0} ms, jitter {_jitter ?? 0:0} ms");

                await Task.Delay(Interval, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
