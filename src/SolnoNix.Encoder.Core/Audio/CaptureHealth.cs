using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SolnoNix.Encoder.Core.Audio;

/// <summary>
/// Delivery health of one capture stream, counted on the thread that receives
/// the data.
///
/// It tells apart:
/// <list type="bullet">
/// <item>no audio arriving at all;</item>
/// <item>audio delivered at a rate away from the nominal one;</item>
/// <item>long gaps between buffers (the capture stalled);</item>
/// <item>a handler that took long, i.e. waiting on the encoder or network.</item>
/// </list>
///
/// <see cref="OnBuffer"/> is called when a buffer arrives and
/// <see cref="OnHandled"/> once it has been processed; the time between the two
/// is the handler time.  <see cref="Describe"/> reports per interval.
/// </summary>
public sealed class CaptureHealth
{
    /// <summary>
    /// How long the stream has to run before its rate is judged.
    /// A host that is loading when capture starts holds the first seconds of
    /// buffers, and that would read as a stream running slow.
    /// </summary>
    public static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(10);

    /// <summary>A pause at least this long between buffers is a gap worth reporting.</summary>
    public static readonly TimeSpan LongGap = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// How far the measured delivery rate may be from the nominal rate, as a
    /// fraction.
    /// </summary>
    public const double RateTolerance = 0.05;

    private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(2);

    private readonly System.Threading.Lock _lock = new();
    private readonly int _nominalRate;
    private readonly Func<long> _now;
    private long _firstBuffer;
    /// <summary>
    /// Volatile because Problem is read without the lock while Describe writes this field under the
    /// lock.
    /// </summary>
    private volatile string? _problem;
    private bool _seenAny;
    private long _intervalStart;
    private long _lastBuffer;
    private long _handlerStart;
    private long _samples;
    private double _maxGapMs;
    private double _maxHandlerMs;
    private int _longGaps;

    public CaptureHealth(int nominalRate, Func<long>? clock = null)
    {
        _nominalRate = nominalRate;
        // A Func so that tests can supply their own timestamps.
        _now = clock ?? Stopwatch.GetTimestamp;
    }

    /// <summary>The problem found by the last evaluation, or null when the stream was healthy.</summary>
    public string? Problem => _problem;

    public void OnBuffer(int samples)
    {
        var now = _now();
        lock (_lock)
        {
            if (!_seenAny)
            {
                _seenAny = true;
                // The first buffer starts both the start-up grace clock and the first interval. It
                // has no previous buffer, so no gap is recorded for it.
                _intervalStart = _firstBuffer = now;
            }
            else
            {
                // The clock values are assumed to be Stopwatch ticks, since GetElapsedTime
                // converts them using the Stopwatch frequency.
                var gap = Stopwatch.GetElapsedTime(_lastBuffer, now);
                if (gap.TotalMilliseconds > _maxGapMs)
                    _maxGapMs = gap.TotalMilliseconds;
                if (gap >= LongGap)
                    _longGaps++;
            }
            // The handler start is taken from the same timestamp as arrival, so OnHandled measures
            // the time spent from arrival to the end of handling.
            _lastBuffer = _handlerStart = now;
            _samples += samples;
        }
    }

    public void OnHandled()
    {
        var now = _now();
        lock (_lock)
        {
            var handlerMs = Stopwatch.GetElapsedTime(_handlerStart, now).TotalMilliseconds;
            if (handlerMs > _maxHandlerMs)
                _maxHandlerMs = handlerMs;
        }
    }

    /// <summary>
    /// A one-line summary for the diagnostics log, or null until a full interval
    /// has elapsed.  Resets the interval as it reports, so the figure is the rate
    /// over that interval, not over the whole process lifetime; and
    /// leaves a finding behind for <see cref="Problem"/> when something is out.
    /// </summary>
    public string? Describe()
    {
        using var scope = _lock.EnterScope();
        if (!_seenAny)
        {
            _problem = "no mic data";
            return "mic: no audio has arrived yet <-- NO MIC DATA";
        }

        var now = _now();
        var elapsed = Stopwatch.GetElapsedTime(_intervalStart, now);
        // Short intervals are skipped because too few samples would make the rate figure noisy.
        // The counters keep adding up until two seconds have passed.
        if (elapsed < MinInterval)
            return null;

        // The rate is averaged over the interval. Example: 441000 samples in 10 s gives 44100 Hz,
        // and at 44100 nominal anything beyond ±2205 Hz is off.
        var rate = _samples / elapsed.TotalSeconds;
        var starting = Stopwatch.GetElapsedTime(_firstBuffer, now) < StartupGrace;

        var problems = new List<string>();
        // The first list carries the detailed log wording; this second list holds the short
        // wording kept in Problem.
        var shortProblems = new List<string>();
        if (!starting)
        {
            if (Math.Abs(rate - _nominalRate) > _nominalRate * RateTolerance)
            {
                problems.Add("MIC RATE OFF: audio is being lost or delivered slowly");
                shortProblems.Add("mic rate off");
            }
            if (_longGaps > 0)
            {
                problems.Add("CAPTURE STALLED");
                shortProblems.Add("mic capture stalled");
            }
            if (_maxHandlerMs >= LongGap.TotalMilliseconds)
            {
                problems.Add("WRITE BLOCKED: waiting on ffmpeg/network");
                shortProblems.Add("audio blocked on network");
            }
        }
        // During start-up grace, Problem is always cleared, so earlier findings do not persist.
        _problem = shortProblems.Count > 0
            ? string.Join("; ", shortProblems)
            : null;

        var line = $"mic: {rate:0} Hz (nominal {_nominalRate}), " +
                   $"longest gap {_maxGapMs:0} ms, {_longGaps} gaps over {LongGap.TotalMilliseconds:0} ms, " +
                   $"longest handler {_maxHandlerMs:0} ms" +
                   (starting
                       ? " (start-up, not judged)"
                       : problems.Count > 0 ? " <-- " + string.Join("; ", problems) : "");

        // Every counter is reset only once a full report has been made, so each line covers
        // exactly one interval.
        _intervalStart = now;
        _samples = 0;
        _maxGapMs = _maxHandlerMs = 0;
        _longGaps = 0;
        return line;
    }
}
