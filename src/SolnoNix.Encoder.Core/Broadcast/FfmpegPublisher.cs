/*
 * Streams raw audio that the caller writes into an ffmpeg child process, which encodes AAC and
 * publishes FLV over RTMP to the origin path of the chosen instance. Start stores the instance,
 * bit rate and sample rate, then Launch builds the arguments, starts the process and begins
 * reading stderr into Log and stdout progress blocks into Progress. _process, guarded by _lock, is
 * the one shared handle: Write reads it, Stop clears it before closing stdin, and OnExited
 * relaunches only when the exiting process is still current and stillBroadcasting returns true.
 * Status and StartFailed are posted through ui, while Log, Progress and Reconnecting fire on
 * whichever thread raised them.
 */
using System.Diagnostics;
using System.Globalization;
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// Runs ffmpeg: 16-bit mono PCM on stdin, AAC over RTMP to the origin for one instance. ffmpeg's
/// stderr goes to <see cref="Log"/>, its <c>-progress</c> blocks to <see cref="Progress"/>, and
/// an exit while still broadcasting restarts it.
/// </summary>
public sealed class FfmpegPublisher(string ffmpegPath, IUiDispatcher ui, Func<bool> stillBroadcasting)
{
    /// <summary>
    /// Wait between an unexpected exit and the relaunch; stillBroadcasting is checked again after
    /// it, so a Stop during the wait prevents the relaunch.
    /// </summary>
    private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Guards only _process, so ProcessId, Write, Stop and OnExited see each swap by Launch or Stop
    /// as one step.
    /// </summary>
    private readonly object _lock = new();
    private Process? _process;
    /// <summary>
    /// Kept so a relaunch after an exit rebuilds the same URL and arguments without Start being
    /// called again.
    /// </summary>
    private string _instance = "";
    private int _kbps;
    private int _sampleRate;

    public event Action<string>? Status;
    public event Action<string>? Log;
    public event Action? StartFailed;
    public event Action<FfmpegProgress>? Progress;
    public event Action? Reconnecting;

    public int? ProcessId { get { lock (_lock) return _process?.Id; } }
    public DateTime ProcessStartedUtc { get; private set; }

    public void Start(string instance, int kbps, int sampleRate)
    {
        _instance = instance;
        _kbps = kbps;
        _sampleRate = sampleRate;
        // A missing executable posts Status and then StartFailed, and no process is stored, so
        // Write stays a no-op.
        if (!File.Exists(ffmpegPath))
        {
            ui.Post(() => Status?.Invoke($"ffmpeg not found at {ffmpegPath}"));
            ui.Post(() => StartFailed?.Invoke());
            return;
        }
        Launch();
    }

    private void Launch()
    {
        var url = $"rtmp://{ConnectionCheck.Host}:{ConnectionCheck.Port}/commentaries/{_instance}";
        var psi = new ProcessStartInfo(ffmpegPath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Each ArgumentList entry is passed as its own argument, so no quoting is needed. Stdin is
        // read as signed 16-bit little-endian mono at _sampleRate; for example, _kbps 96 becomes
        // "-b:a 96k". Progress goes to stdout (pipe:1) for ReadProgress, and -nostats with
        // loglevel warning limits stderr to warnings.
        foreach (var a in new[]
        {
            "-hide_banner", "-nostats", "-loglevel", "warning",
            "-f", "s16le", "-ar", _sampleRate.ToString(CultureInfo.InvariantCulture), "-ac", "1", "-i", "pipe:0",
            "-c:a", "aac", "-b:a", $"{_kbps}k", "-progress", "pipe:1", "-f", "flv", url,
        })
            psi.ArgumentList.Add(a);

        // EnableRaisingEvents is needed for Exited to fire; the handler captures p so OnExited can
        // tell whether this process is still the current one.
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Log?.Invoke($"ffmpeg: {e.Data}"); };
        p.Exited += (_, _) => OnExited(p);
        try
        {
            p.Start();
        }
        catch (Exception ex)
        {
            ui.Post(() => Status?.Invoke($"Couldn't start ffmpeg: {ex.Message}"));
            ui.Post(() => StartFailed?.Invoke());
            return;
        }

        // Stored only after a successful start; ProcessStartedUtc is reset on every relaunch.
        lock (_lock) _process = p;
        ProcessStartedUtc = DateTime.UtcNow;
        // Stderr is read through ErrorDataReceived and stdout by a pool task, so both pipes are
        // drained while ffmpeg runs.
        p.BeginErrorReadLine();
        _ = Task.Run(() => ReadProgress(p));
        ui.Post(() => Status?.Invoke($"Broadcasting {_instance} at {_kbps} kbps"));
    }

    /// <summary>Reads key=value lines; each block ends with a "progress=" line.</summary>
    private void ReadProgress(Process p)
    {
        // Values carry over between blocks: each key overwrites its last value, and a "progress"
        // line emits everything seen so far. An unparsable total_size keeps the previous size, but
        // an unparsable out_time_us becomes null.
        string bitrate = "N/A", speed = "N/A";
        long size = 0;
        long? outTime = null;
        try
        {
            while (p.StandardOutput.ReadLine() is { } line)
            {
                // The line splits at the first '=', and lines without one are skipped.
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line[..eq].Trim(), value = line[(eq + 1)..].Trim();
                switch (key)
                {
                    case "bitrate": bitrate = value; break;
                    case "speed": speed = value; break;
                    case "total_size": size = long.TryParse(value, out var s) ? s : size; break;
                    case "out_time_us": outTime = long.TryParse(value, out var t) ? t : null; break;
                    case "progress":
                        Progress?.Invoke(new FfmpegProgress(bitrate, speed, size, outTime));
                        break;
                }
            }
        }
        catch
        {
            // The pipe closes when ffmpeg exits; Exited handles that.
        }
    }

    private void OnExited(Process p)
    {
        // Stop and Launch replace _process first, so an exit from a process that is no longer
        // current is ignored and cannot trigger a second relaunch.
        lock (_lock)
        {
            if (_process != p) return;
            _process = null;
        }
        // The exit code is read before Dispose releases the handle.
        int code = p.ExitCode;
        p.Dispose();
        if (!stillBroadcasting()) return;

        Log?.Invoke($"ffmpeg exited with code {code} while broadcasting; reconnecting");
        ui.Post(() => Status?.Invoke("Connection lost, reconnecting…"));
        Reconnecting?.Invoke();
        // Launch runs on a pool thread after the delay; if it then fails, its catch raises
        // StartFailed and no further retry is scheduled.
        Task.Delay(RestartDelay).ContinueWith(_ =>
        {
            if (stillBroadcasting()) Launch();
        });
    }

    public void Write(byte[] buffer, int count)
    {
        Process? p;
        // Takes a snapshot under the lock and writes outside it, so a slow pipe doesn't hold the
        // lock while Stop or OnExited wait.
        lock (_lock) p = _process;
        if (p is null) return;
        try
        {
            p.StandardInput.BaseStream.Write(buffer, 0, count);
        }
        catch
        {
            // A broken pipe means ffmpeg is gone; its exit restarts it.
        }
    }

    /// <summary>
    /// Clears _process first so OnExited ignores the exit this causes. The caller then blocks for
    /// up to 5 seconds before the process tree is killed.
    /// </summary>
    public void Stop()
    {
        Process? p;
        lock (_lock)
        {
            p = _process;
            _process = null;
        }
        if (p is null) return;
        try
        {
            // Closing stdin lets ffmpeg flush and end the stream; it is killed if it lingers.
            p.StandardInput.Close();
            if (!p.WaitForExit(5000)) p.Kill(true);
        }
        catch
        {
            // Already gone.
        }
        p.Dispose();
        ui.Post(() => Status?.Invoke("Stopped"));
    }
}
