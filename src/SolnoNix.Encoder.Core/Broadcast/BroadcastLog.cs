using System.Text;
using System.Text.RegularExpressions;

namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// Everything a broadcast did, beside stderr: one log file, redacted, with a hard line cap.
/// Progress lines arrive many times a second, so they are condensed to one every five seconds that gains a
/// marker only when FFmpeg starts (and stops) running as slow as the user would notice.
/// </summary>
/// <remarks>
/// Every entry point takes the lock: messages arrive from the ffmpeg reader thread, the UI thread
/// and thread pool continuations, while <see cref="Begin" /> closes whatever the previous broadcast
/// left behind.
/// </remarks>
public sealed partial class BroadcastLog : IDisposable
{
    public const string FileName = "broadcast.log";

    private const int MaxLines = 20_000;

    private static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// One lock covers the writer, the line count and the slow state together.
    /// </summary>
    private readonly Lock _lock = new();
    private StreamWriter? _writer;
    private DateTime _lastProgress;
    private bool _slow;
    private int _lines;

    /// <summary>The folder <c>broadcast.log</c> is written to; exposed so the UI can offer to open it.</summary>
    public string Folder { get; }

    public string FilePath => Path.Combine(Folder, FileName);

    /// <param name="logDirectory">
    /// The directory whose logs folder holds broadcast.log.
    /// </param>
    public BroadcastLog(string logDirectory)
    {
        Folder = Path.Combine(logDirectory, "logs");
    }

    /// <summary>Starts a new log, replacing the previous one.</summary>
    public void Begin(IEnumerable<string> header)
    {
        lock (_lock)
        {
            CloseLocked();
            _lines = 0;
            _slow = false;
            _lastProgress = default;

            try
            {
                Directory.CreateDirectory(Folder);

                // FileMode.Create truncates the previous log. FileShare.ReadWrite lets the file be
                // opened elsewhere while it is written, and AutoFlush keeps the file current.
                _writer = new StreamWriter(
                    new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
                    new UTF8Encoding(false)) { AutoFlush = true };

                _writer.WriteLine($"Broadcast log started {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
                foreach (var line in header)
                    _writer.WriteLine(line);
                _writer.WriteLine();
            }
            catch
            {
                // Disposing closes the file even when its flush fails.
                try { _writer?.Dispose(); } catch { }
                _writer = null;   // forensics are best-effort; never fail a broadcast over them
            }
        }
    }

    public void Write(string message)
    {
        lock (_lock)
        {
            if (_writer is null) return;

            // The "log full" notice is written exactly once, when the count equals MaxLines; the
            // counter keeps rising past it so the notice is never repeated.
            if (_lines >= MaxLines)
            {
                if (_lines == MaxLines)
                    WriteLineLocked("(log full - further messages dropped)");
                _lines++;
                return;
            }

            _lines++;
            // Credentials in URLs are masked before writing; only Write redacts, while Progress
            // and End write their text as it is.
            WriteLineLocked(Redact(message));
        }
    }

    /// <summary>
    /// One progress line every <see cref="ProgressInterval" /> while everything is fine, with an
    /// immediate marker the moment the speed factor crosses the slow threshold and another when it recovers.
    /// </summary>
    public void Progress(
        string? bitrate, string? speed, long totalSize, double? speedFactor, bool speedSettled,
        Func<IEnumerable<string>>? details = null, double? recentSpeed = null)
    {
        lock (_lock)
        {
            if (_writer is null) return;

            var now = DateTime.UtcNow;
            // Only a settled judgement gets to turn the marker into an alarm.
            bool slow = speedSettled && StreamStats.SpeedSeverity(speedFactor) is not null;
            bool changed = slow != _slow;
            _slow = slow;

            // A change of the slow state is written at once, even inside the five-second interval.
            if (!changed && now - _lastProgress < ProgressInterval)
                return;

            // The timestamp moves on even when the cap drops the line, so a full log does not
            // retry the write on every tick.
            _lastProgress = now;
            string marker = changed
                ? slow ? "  <-- SLOW: falling behind real time" : "  <-- speed recovered"
                : slow ? "  <-- SLOW" : "";

            // Past the cap, progress lines are dropped without the "log full" notice.
            if (_lines >= MaxLines) return;
            _lines++;

            string nowPart = recentSpeed is { } recent ? $" now={recent:0.00}x" : "";
            WriteLineLocked($"progress bitrate={bitrate ?? "?"} speed={speed ?? "?"}{nowPart} sent={StreamStats.FormatBytes(totalSize)}{marker}");

            // Detail lines ride along with the progress line - the same ffmpeg tick, the same cadence.
            if (details is null) return;

            try
            {
                // The details are built only here, once per written progress line, so their cost
                // follows the five-second cadence.
                foreach (var line in details())
                {
                    // Detail lines count toward the same cap, so a progress block can be cut short
                    // partway through.
                    if (_lines >= MaxLines) break;
                    _lines++;
                    WriteLineLocked($"    {line}");
                }
            }
            catch
            {
                // Diagnostics are best-effort; never let them cost a broadcast its progress line.
            }
        }
    }

    public void End(string message)
    {
        lock (_lock)
        {
            if (_writer is null) return;
            WriteLineLocked(message);
            CloseLocked();
        }
    }

    public void Dispose()
    {
        lock (_lock) CloseLocked();
    }

    private void WriteLineLocked(string text)
    {
        try
        {
            _writer?.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  {text}");
        }
        catch
        {
            // After any write failure the writer is closed, so later calls return early instead of
            // failing again.
            CloseLocked();
        }
    }

    private void CloseLocked()
    {
        try
        {
            _writer?.Dispose();
        }
        catch
        {
            // Disposal can fail on a full disk; the file handle is lost either way, which is the goal.
        }

        _writer = null;
    }

    private static string Redact(string text) => UrlCredentials().Replace(text, "://***@");

    [GeneratedRegex(@"://[^@/\s]+@")]
    private static partial Regex UrlCredentials();
}
