using System.Diagnostics;

namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// Tags broadcast logs with system health: at startup it notes the power setup, then
/// it watches the clocks every second and samples CPU, free memory, power and the
/// busiest other processes every 15 seconds, so a throughput collapse during the event
/// can be told apart from a sleeping or overloaded laptop when reading the logs
/// afterwards.
///
/// Best-effort: a platform source that is missing is simply omitted.
/// </summary>
public sealed class SystemMonitor
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A one-second tick that took this long means the process was not running, so it is treated as
    /// a stall.
    /// </summary>
    public static readonly TimeSpan StallThreshold = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The gap between wall and monotonic time must reach this before it counts as a clock jump.
    /// </summary>
    public static readonly TimeSpan ClockJumpThreshold = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A stall stays in Warning for this long after it is seen.
    /// </summary>
    private static readonly TimeSpan StallRemembered = TimeSpan.FromSeconds(30);
    // Stored as UTC ticks, read and written with Interlocked.
    private long _lastStallTicks;

    /// <summary>Machine-level issues from the latest sample, plus a stall within the
    /// last 30 seconds; null when healthy.</summary>
    public string? Warning
    {
        get
        {
            List<string> list = [];
            if (_sampler?.Warning is { } w) list.Add(w);
            long stall = Interlocked.Read(ref _lastStallTicks);
            // Zero means no stall has been seen since Start.
            if (stall != 0 && DateTime.UtcNow - new DateTime(stall, DateTimeKind.Utc) < StallRemembered)
            {
                list.Add("machine stalled recently");
            }
            return list.Count > 0 ? string.Join("; ", list) : null;
        }
    }

    private CancellationTokenSource? _cts;
    private volatile SystemLoadSampler? _sampler;

    public void Start(Action<string> log, Func<int?> ffmpegPid, bool detailed)
    {
        // Cancels any earlier loop first, so only one loop logs at a time.
        Stop();
        Interlocked.Exchange(ref _lastStallTicks, 0);
        // The loop gets its own sampler and token, so a restart never shares state with the old
        // loop.
        SystemLoadSampler sampler = _sampler = new SystemLoadSampler(detailed);
        CancellationTokenSource cts = _cts = new CancellationTokenSource();
        _ = Task.Run(() => RunAsync(log, ffmpegPid, sampler, cts.Token));
    }

    /// <summary>
    /// Exchange makes sure the same source is cancelled only once when Stop races with Start.
    /// </summary>
    public void Stop() => Interlocked.Exchange(ref _cts, null)?.Cancel();

    private async Task RunAsync(Action<string> log, Func<int?> ffmpegPid, SystemLoadSampler sampler, CancellationToken ct)
    {
        try
        {
            foreach (string line in StartupLines())
            {
                log("system: " + line);
            }

            // The first reading only sets the reference point for the next sample.
            sampler.Describe(ffmpegPid());
            PowerInfo? power = SystemInfo.Power();

            // Detect a suspend/hibernate: the wall clock moves while this loop cannot.
            long lastSample = Stopwatch.GetTimestamp();
            long monotonic = lastSample;
            DateTime wall = DateTime.UtcNow;

            while (!ct.IsCancellationRequested)
            {
                // Cancellation throws here and is caught below as a normal stop.
                await Task.Delay(Tick, ct);

                long now = Stopwatch.GetTimestamp();
                DateTime wallNow = DateTime.UtcNow;
                TimeSpan monoElapsed = Stopwatch.GetElapsedTime(monotonic, now);
                string? anomaly = DetectTimeAnomaly(monoElapsed, wallNow - wall);
                if (anomaly is not null) log("system: " + anomaly);
                // Recorded as wall-clock ticks because Warning compares them with DateTime.UtcNow.
                if (monoElapsed >= StallThreshold) Interlocked.Exchange(ref _lastStallTicks, wallNow.Ticks);
                monotonic = now;
                wall = wallNow;

                PowerInfo? current = SystemInfo.Power();
                if (current is not null && power is not null
                    && (current.OnMains != power.OnMains || current.BatterySaver != power.BatterySaver))
                {
                    log("system: power changed: now " + SystemLoadSampler.DescribePower(current));
                }
                // Keeps the last known power state when a reading fails, so a gap alone is never
                // logged as a change.
                power = current ?? power;

                // Measured on the monotonic clock, so moving the wall clock does not shift
                // sampling.
                if (Stopwatch.GetElapsedTime(lastSample, now) >= SampleInterval)
                {
                    lastSample = now;
                    string? sample = sampler.Describe(ffmpegPid());
                    if (sample is not null)
                    {
                        log("system: " + sample);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            log("system: monitor stopped: " + ex.Message);
        }
    }

    /// <summary>What a monotonic/wall-clock pair says about the passage of time:
    /// the machine went away, the clock was corrected, or nothing happened.</summary>
    public static string? DetectTimeAnomaly(TimeSpan monotonicElapsed, TimeSpan wallElapsed)
    {
        // Positive means the wall clock moved more than the process's own run time did.
        TimeSpan wallJump = wallElapsed - monotonicElapsed;
        // A stall is checked first; any clock move is only added to the stall message.
        if (monotonicElapsed >= StallThreshold)
        {
            return $"app did not run for {monotonicElapsed.TotalSeconds:0} s <-- STALL (machine asleep, frozen or badly overloaded)"
                + (wallJump.Duration() >= ClockJumpThreshold
                    ? $"; clock also moved by {wallJump.TotalSeconds:+0;-0} s"
                    : "");
        }
        if (wallJump >= ClockJumpThreshold)
        {
            return $"clock jumped forward {wallJump.TotalSeconds:0} s <-- machine probably slept and woke, or the clock was corrected";
        }
        if (-wallJump >= ClockJumpThreshold)
        {
            return $"clock set back {-wallJump.TotalSeconds:0} s (time sync)";
        }
        return null;
    }

    private static IEnumerable<string> StartupLines()
    {
        List<string> lines = [];
        string? output = null;
        if (OperatingSystem.IsWindows())
        {
            output = SystemInfo.RunCapture("powercfg", "/getactivescheme", 3000);
        }
        else if (OperatingSystem.IsMacOS())
        {
            output = SystemInfo.RunCapture("pmset", "-g batt", 3000);
        }

        if (!string.IsNullOrWhiteSpace(output))
        {
            // Only the first three non-empty lines are kept to keep the startup log short.
            foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(3))
            {
                lines.Add((OperatingSystem.IsWindows() ? "power plan" : "power") + ": " + line);
            }
        }

        lines.Add($"{Environment.ProcessorCount} logical CPUs, power {SystemLoadSampler.DescribePower(SystemInfo.Power())}");
        return lines;
    }
}
