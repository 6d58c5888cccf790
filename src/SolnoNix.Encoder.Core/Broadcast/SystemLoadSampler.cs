using System.Diagnostics;

namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// Makes throughput collapses legible after the event: on every sample it reads the
/// machine itself (CPU busy, free memory, power/battery saver) and names the other
/// processes eating the CPU.
/// Every field is best-effort: when the platform gives nothing it is omitted.
/// </summary>
public sealed class SystemLoadSampler
{
    // A pass over the process list that takes longer than this disables itself for
    // the rest of the run (some sandboxes and MDM/telemetry hooks turn it slow).
    private static readonly TimeSpan SlowScan = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Processes below 2% of the whole machine are left out of the "busiest others" list.
    /// </summary>
    private const double NamedProcessMinPercent = 2;
    /// <summary>
    /// At or above this machine-wide CPU percentage the sample is flagged and a "machine busy"
    /// warning is raised.
    /// </summary>
    private const double BusyCpuPercent = 85;
    /// <summary>
    /// Free memory under a tenth of total raises "low memory"; e.g. 1.5 GB free of 16 GB is
    /// flagged.
    /// </summary>
    private const double LowFreeMemoryFraction = 0.1;

    private bool _scanning;       // off once a scan proved too slow
    private string? _scanNotice;

    /// <summary>
    /// Kept between calls so each sample can diff CPU time against the previous scan.
    /// </summary>
    private Dictionary<int, (string Name, TimeSpan CpuTime)>? _previous; // pid -> (name, CPU time)
    private (ulong Idle, ulong Total)? _previousSystem;                  // aggregate counters
    private long _previousTimestamp;                                     // Stopwatch ticks

    /// <summary>
    /// Volatile because Warning is read from other threads while the monitor loop writes it.
    /// </summary>
    private volatile string? _warning;
    /// <summary>Machine-level issues seen in the latest sample, or null.</summary>
    public string? Warning => _warning;

    public SystemLoadSampler(bool scanProcesses = true)
    {
        _scanning = scanProcesses;
    }

    /// <summary>One health line, or null while there is no previous reading to
    /// compare against or nothing can be measured. Never throws.</summary>
    public string? Describe(int? ffmpegPid)
    {
        try
        {
            return DescribeCore(ffmpegPid);
        }
        catch
        {
            return null; // the load sampler must never sink the encoder
        }
    }

    private string? DescribeCore(int? ffmpegPid)
    {
        // Taken before the scan so the scan duration and the next interval are both measured from
        // this point.
        long now = Stopwatch.GetTimestamp();
        Dictionary<int, (string Name, TimeSpan CpuTime)> current = [];

        if (_scanning)
        {
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    current[process.Id] = (process.ProcessName, process.TotalProcessorTime);
                }
                catch
                {
                    // exited meanwhile or not accessible — skip it
                }
                finally
                {
                    // Disposed in finally so a process that throws while being read still releases
                    // its handle.
                    process.Dispose();
                }
            }

            TimeSpan scan = Stopwatch.GetElapsedTime(now);
            if (scan > SlowScan)
            {
                // Once off, the scan stays off for this instance; current stays empty from here
                // on.
                _scanning = false;
                _scanNotice = $"process scan took {scan.TotalMilliseconds:0} ms, turned off for the rest of this broadcast";
            }
        }

        (ulong Idle, ulong Total)? system = SystemInfo.CpuTimes();
        string? line = null;

        // The first call only records the reference point and returns null.
        if (_previous is { } previous)
        {
            // Zero elapsed time would divide by zero in the percentages below.
            double wall = Stopwatch.GetElapsedTime(_previousTimestamp, now).TotalSeconds;
            if (wall > 0)
            {
                int cores = Environment.ProcessorCount;
                int self = Environment.ProcessId;
                // A pid only counts if it was seen with the same name in both scans, so a reused
                // pid is not mistaken for the old process. Percent is of the whole machine: 3 s of
                // CPU over 15 s on 8 cores is 2.5%.
                List<(string Name, double Percent)> notable = current
                    .Where(kv => kv.Key != self && kv.Key != ffmpegPid
                        && previous.TryGetValue(kv.Key, out (string Name, TimeSpan CpuTime) p) && p.Name == kv.Value.Name)
                    .Select(kv => (kv.Value.Name,
                        (kv.Value.CpuTime - previous[kv.Key].CpuTime).TotalSeconds / wall / cores * 100))
                    .Where(x => x.Item2 >= NamedProcessMinPercent)
                    .OrderByDescending(x => x.Item2)
                    .Take(3)
                    .ToList();

                // Prefer the machine-wide counters; without them, add up the processes
                // seen in both scans.
                double? cpu = null;
                // Needs both readings and a rising total; otherwise the delta would be zero or the
                // unsigned subtraction would wrap.
                if (system is { } sys && _previousSystem is { } prevSys && sys.Total > prevSys.Total)
                {
                    ulong total = sys.Total - prevSys.Total;
                    // Busy share is total minus idle; e.g. 1000 total ticks with 300 idle gives
                    // 70%.
                    cpu = (double)(total - (sys.Idle - prevSys.Idle)) / total * 100;
                }
                else if (previous.Count > 0 && current.Count > 0)
                {
                    // Fallback that only sees processes readable in both scans, so it can read
                    // low.
                    cpu = current
                        .Where(kv => previous.TryGetValue(kv.Key, out (string Name, TimeSpan CpuTime) p) && p.Name == kv.Value.Name)
                        .Sum(kv => (kv.Value.CpuTime - previous[kv.Key].CpuTime).TotalSeconds) / wall / cores * 100;
                }

                List<string> parts = [];
                List<string> concerns = [];
                if (cpu is { } c)
                {
                    bool busy = c >= BusyCpuPercent;
                    parts.Add($"cpu {c:0}%{(busy ? " <-- MACHINE BUSY" : "")}");
                    if (busy)
                    {
                        concerns.Add("machine busy");
                    }
                }

                if (SystemInfo.Memory() is (ulong totalMemory, ulong freeMemory))
                {
                    bool low = freeMemory < totalMemory * LowFreeMemoryFraction;
                    parts.Add($"memory {Gb(freeMemory)} free of {Gb(totalMemory)}{(low ? " <-- LOW MEMORY" : "")}");
                    if (low)
                    {
                        concerns.Add("low memory");
                    }
                }

                PowerInfo? power = SystemInfo.Power();
                parts.Add("power " + DescribePower(power));
                if (power?.BatterySaver == true)
                {
                    concerns.Add("battery saver on");
                }

                // Replaced on every sample, so a warning clears once the condition is gone.
                _warning = concerns.Count > 0 ? string.Join("; ", concerns) : null;

                if (notable.Count > 0)
                {
                    parts.Add("busiest others: " + string.Join(", ", notable.Select(o => $"{o.Name} {o.Percent:0}%")));
                }
                // Shown once on the next line that is written, then cleared.
                if (_scanNotice is not null)
                {
                    parts.Add(_scanNotice);
                    _scanNotice = null;
                }
                line = string.Join(" | ", parts);
            }
        }

        // Stored even when no line was produced so the next call has a baseline.
        _previous = current;
        _previousSystem = system;
        _previousTimestamp = now;
        return line;
    }

    public static string DescribePower(PowerInfo? power)
    {
        if (power is null)
        {
            return "unknown";
        }

        // A null OnMains is reported as "unknown" rather than guessed.
        string source = power.OnMains switch
        {
            true => "mains",
            false => "ON BATTERY" + (power.BatteryPercent is { } percent ? $" {percent}%" : ""),
            null => "unknown",
        };
        return power.BatterySaver
            ? source + " <-- BATTERY SAVER ON (can throttle CPU and USB)"
            : source;
    }

    /// <summary>
    /// Binary gigabytes; e.g. 8589934592 bytes prints "8.0 GB".
    /// </summary>
    private static string Gb(ulong bytes) => $"{bytes / 1024d / 1024d / 1024d:0.0} GB";
}
