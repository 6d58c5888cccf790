using System.Diagnostics;
using System.Runtime.InteropServices;
using SolnoNix.Encoder.Core.Audio;
using SolnoNix.Encoder.Core.Hub;
using SolnoNix.Encoder.Core.Platform;
using SolnoNix.Encoder.Core.Settings;
using SolnoNix.Shared.ViewModels;

namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// Owns a broadcast: the mixdown of mic + crowd bed, the ffmpeg publisher, and the live-control links.
/// PCM and level callbacks arrive on an audio thread.
/// </summary>
public sealed class BroadcastController
{
    public const int DefaultSampleRate = 44100;
    public const float GainMin = 0f;
    public const float GainMax = 1.5f;
    private const double MeterMinDb = -40;
    private const double MeterMaxDb = 0;

    private static readonly TimeSpan SpeedSettleTime = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ServerSnapshotInterval = TimeSpan.FromSeconds(30);

    private readonly IAudioPlatform _audio;
    private readonly LiveControlService _live;
    private readonly SettingsManager<UserSettings> _settingsManager;
    private readonly UserSettings _settings;
    private readonly IUiDispatcher _ui;
    private readonly Action<string> _setStatus;
    private readonly FfmpegPublisher _publisher;
    private readonly BroadcastLog _log;
    private const float GainLogStep = 0.1f;
    private float _lastLoggedMicGain;

    private float _lastLoggedCrowdGain;
    private bool _lastSnippetActive;
    private DateTime _lastServerSnapshotUtc;
    private DateTime _lastTelemetryErrorLogUtc;
    private int _sampleRate;
    private string _crowdPath = null!;
    private float[] _crowdSamples = [];
    private double _meterPeakDb = MeterMinDb;
    private double _micPeakDb = MeterMinDb;
    private volatile bool _broadcasting;
    private volatile bool _stoppingBroadcast;

    private int _bitRateKbps;

    private bool _autoWentLive;
    private string? _clipBeforeLive;
    private BroadcastAudioGraph? _graph;
    private string? _lastStruggling;
    private IAudioPlayer? _crowdPreviewOut;
    private CrowdBedProvider? _crowdPreviewProvider;
    private NAudio.Wave.SampleProviders.VolumeSampleProvider? _crowdPreviewVol;
    private readonly SessionQualityTracker _quality = new();
    private SystemLoadSampler _resources = new();
    private ServerView _server = new();
    private SpeedWindow _speedWindow = new();
    private readonly NetworkMonitor _network = new();
    private readonly SystemMonitor _system = new();

    public BroadcastController(
        IAudioPlatform audio,
        LiveControlService live,
        SettingsManager<UserSettings> settingsManager,
        UserSettings settings,
        IUiDispatcher ui,
        Action<string> setStatus,
        string ffmpegPath,
        string logDirectory)
    {
        _log = new BroadcastLog(logDirectory);
        _audio = audio;
        _live = live;
        _settingsManager = settingsManager;
        _settings = settings;
        _ui = ui;
        _setStatus = setStatus;
        _bitRateKbps = AudioQuality.NormaliseBitRate(settings.BitRateKbps);
        _sampleRate = AudioQuality.NormaliseSampleRate(settings.SampleRate);
        // Gains loaded from settings are clamped to 0..1.5, so a hand-edited value outside that
        // range never reaches the mixer.
        _micGain = Math.Clamp(settings.MicGain, GainMin, GainMax);
        _crowdGain = Math.Clamp(settings.CrowdGain, GainMin, GainMax);
        // The publisher reads the flag through this delegate on each call instead of taking a
        // copy, so it always sees the current broadcasting state.
        _publisher = new FfmpegPublisher(ffmpegPath, ui, () => _broadcasting);
        _publisher.Status += s => {
            setStatus(s);
            _log.Write($"status: {s}");
        };
        _publisher.Log += _log.Write;
        _publisher.StartFailed += () =>
        {
            // StopBroadcast never runs for a broadcast that failed to start, so the monitors are
            // stopped and the audio graph, whose capture is already running, released here.
            _network.Stop();
            _system.Stop();
            _graph?.Dispose();
            _graph = null;
            _log.End("Broadcast could not start: ffmpeg was not found");
            _broadcasting = false;
            Changed?.Invoke();
        };
        _publisher.Progress += OnFfmpegProgress;
        _publisher.Reconnecting += _quality.OnReconnect;

        // The Controller may send gains/crowd-bed changes at any time. What the links report below is
        // logged only while broadcasting.
        live.GainCommandReceived += OnGainCommand;
        live.PlaybackApplied += u =>
        {
            if (_broadcasting)
            {
                if (_server.OnPlayback(u) is { } change)
                    _log.Write(change);
            }
        };
        live.MetricsApplied += u =>
        {
            if (_broadcasting)
            {
                if (_server.OnMetrics(u) is { } change)
                    _log.Write(change);
            }
        };
        live.HubConnectionEvent += m =>
        {
            if (_broadcasting) _log.Write($"hub: {m}");
        };
        live.ActionLogged += LogAction;
    }

    /// <summary>Something a staffer did, so the log shows why the server changed.</summary>
    public void LogAction(string text)
    {
        if (_broadcasting) _log.Write($"action: {text}");
    }

    /// <summary>
    /// Channel -2 and -1 are special selections; any other channel is zero-based and shown
    /// one-based, so channel 0 is logged as "input 1".
    /// </summary>
    private static string ChannelText(int channel) => channel switch
    {
        -2 => "inputs: auto (those with a signal)",
        -1 => "inputs: all mixed",
        _ => $"input {channel + 1}",
    };

    private void NoteGain(string what, float value, ref float lastLogged)
    {
        // Changes smaller than 0.1 are not logged and lastLogged stays put, so a slow drag from
        // 0.30 to 0.45 is logged once as "0.30 -> 0.45" when it crosses the step.
        if (!_broadcasting || Math.Abs(value - lastLogged) < GainLogStep) return;

        LogAction($"{what} gain {lastLogged:0.00} -> {value:0.00}");
        lastLogged = value;
    }

    public int BitRateKbps
    {
        get => _bitRateKbps;
        set
        {
            // Not normalised, unlike SampleRate; any value other than the current one is stored
            // and saved as it is.
            if (value == _bitRateKbps) return;
            _bitRateKbps = value;
            SaveSettings();
        }
    }

    public bool DetailedDiagnostics
    {
        get => _settings.DetailedDiagnostics;
        set
        {
            if (value == _settings.DetailedDiagnostics) return;
            _settings.DetailedDiagnostics = value;
            SaveSettings();
        }
    }

    /// <summary>The folder <c>logs/broadcast.log</c> is written to; created if it does not exist yet.</summary>
    public string LogFolder
    {
        get
        {
            try
            {
                Directory.CreateDirectory(_log.Folder);
            }
            catch
            {
                // Opening a folder we cannot create fails at the button; nothing to do here.
            }

            return _log.Folder;
        }
    }

    /// <summary>Persists everything that applies before a broadcast, including the last mic and crowd gains.</summary>
    public void SaveSettings()
    {
        _settings.BitRateKbps = _bitRateKbps;
        _settings.SampleRate = _sampleRate;
        _settings.MicGain = _micGain;
        _settings.CrowdGain = _crowdGain;
        try { _settingsManager.SaveSettings(_settings); }
        catch (Exception ex) { _setStatus($"Couldn't save settings: {ex.Message}"); }
    }

    /// <summary>The crowd bed last used on this instance, or null.</summary>
    public string? SavedCrowdBedFor(string instance) =>
        instance != null && _settings.CrowdBedByInstance.TryGetValue(instance, out var name) ? name : null;

    /// <summary>Remembers the crowd bed used on this instance so the next run starts with it.</summary>
    public void RememberCrowdBed(string instance, string name)
    {
        if (instance == null || name == null || SavedCrowdBedFor(instance) == name) return;
        _settings.CrowdBedByInstance[instance] = name;
        SaveSettings();
    }

    public int SampleRate
    {
        get => _sampleRate;
        set
        {
            // Normalised before the comparison, so a raw value that maps to the current rate
            // neither saves nor reloads the bed.
            value = AudioQuality.NormaliseSampleRate(value);
            if (value == _sampleRate) return;
            _sampleRate = value;
            SaveSettings();

            // A loaded crowd bed is decoded at this rate, so it is loaded again.
            if (string.IsNullOrEmpty(_crowdPath)) return;

            // Passing the current name makes SetCrowdBed skip its "crowd bed ->" log line, and the
            // key is passed back so it survives the reload.
            SetCrowdBed(_crowdPath, CrowdBedName, CrowdBedKey);
        }
    }

    /// <summary>After a broadcast, when conditions point at a different quality than was in use.</summary>
    public event Action<QualitySuggestion>? QualitySuggested;

    public bool IsBroadcasting => _broadcasting;

    /// <summary>True while a broadcast is being stopped.</summary>
    public bool IsStopping => _stoppingBroadcast;
    public BroadcastAudioGraph? Graph => _graph;

    public event Action? Changed;
    public event Action<double>? MeterChanged;
    public event Action<IReadOnlyList<StatsSegment>>? StatsChanged;
    public event Action? GainsChanged;
    public event Action<string>? CrowdBedRequested;
    public event Action? PreviewChanged;
    public event Action<byte[], int>? PcmCaptured;

    // 0..1.5 linear.
    private float _micGain = 1f;

    public float MicGain
    {
        get => _micGain;
        set
        {
            _micGain = value;
            NoteGain("mic", value, ref _lastLoggedMicGain);
            // During snippet playback the graph's gains are left alone; only the stored value
            // changes here.
            if (_graph != null && !_graph.SnippetPlaybackActive) _graph.MicGain = value;
        }
    }

    private float _crowdGain = 0.3f;

    public float CrowdGain
    {
        get => _crowdGain;
        set
        {
            _crowdGain = value;
            NoteGain("crowd", value, ref _lastLoggedCrowdGain);
            // As with the mic, the graph is not touched while a snippet plays, but the preview
            // volume still follows the new value.
            if (_graph != null && !_graph.SnippetPlaybackActive) _graph.CrowdGain = value;
            if (_crowdPreviewVol is not null) _crowdPreviewVol.Volume = value;
        }
    }

    public string? CrowdBedName { get; private set; }

    /// <summary>The stable key for the current crowd bed (its blob path), or null.</summary>
    public string? CrowdBedKey { get; private set; }

    /// <summary>
    /// What was loaded as the Crowd Bed - its Key when it came from the data centre, else its name -
    /// or null with no crowd bed. A file import has no Key, so it goes by name.
    /// </summary>
    public string? CrowdBedReportedAs =>
        !string.IsNullOrEmpty(_crowdPath) ? CrowdBedKey ?? CrowdBedName : null;

    /// <summary>
    /// The instance changed, so the next Start switches the player to live again.
    /// </summary>
    public void ResetAutoLive() => _autoWentLive = false;

    public async Task StartAsync(int deviceId, int channel, string instance)
    {
        _settings.DeviceId = deviceId;
        _settings.DeviceName = _audio.GetInputDevices().FirstOrDefault(d => d.Id == deviceId)?.Name;
        _settings.InputChannel = channel;
        _settings.Instance = instance;
        SaveSettings();

        // Set before the log is begun and the graph is started, so that status and progress
        // callbacks from the start onwards are logged.
        _broadcasting = true;
        Changed?.Invoke();
        _resources = new SystemLoadSampler();

        // Begin replaces the previous broadcast's log file, so each broadcast gets a fresh log.
        _log.Begin(new[]
        {
            $"App version:   {typeof(BroadcastController).Assembly.GetName().Version}",
            $"System:        {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), {Environment.ProcessorCount} CPUs",
            $"Instance:      {instance}",
            $"Input device:  {_settings.DeviceName ?? $"#{deviceId}"}, {ChannelText(channel)}",
            $"Sample rate:   {SampleRate} Hz",
            $"Bit rate:      {BitRateKbps} kbps",
            $"Live control:  {(_live.IsConnected ? "connected" : "not connected")}",
            "Diagnostics:   " + (DetailedDiagnostics ? "detailed (includes a scan of busy programs and the Wi-Fi signal)" : "basic"),
            $"Speed 1.00x is healthy; under {StreamStats.SlowSpeed:0.00}x the connection is not keeping up in real time and audio will drop out.",
        });

        _graph = new BroadcastAudioGraph(_audio.CreateCapture(), SampleRate);
        _graph.PcmAvailable += OnPcm;
        _graph.LevelUpdated += OnLevel;
        _graph.MicLevelUpdated += OnMicLevel;
        // The crowd samples must already be decoded at SampleRate, the same rate the graph is
        // built with here.
        _graph.Start(deviceId, channel, _crowdSamples, _micGain, _crowdGain);
        _quality.Start(DateTime.UtcNow, BitRateKbps);
        _publisher.Start(instance, BitRateKbps, SampleRate);

        // Server view and speed window start empty for each broadcast, so nothing from the
        // previous one is compared or averaged in.
        _server = new ServerView();
        _speedWindow = new SpeedWindow();
        _lastServerSnapshotUtc = DateTime.UtcNow;
        if (_live.CurrentPlayback is { } playback)
            if (_server.OnPlayback(playback) is { } playbackChange)
                _log.Write(playbackChange);
        if (_live.CurrentMetrics is { } metrics)
            if (_server.OnMetrics(metrics) is { } metricsChange)
                _log.Write(metricsChange);
        _network.Start(_log.Write, DetailedDiagnostics);
        _system.Start(_log.Write, () => _publisher.ProcessId, DetailedDiagnostics);
        // The baselines for NoteGain are reset, so the first logged change is measured against the
        // gains in use at the start.
        _lastLoggedMicGain = _micGain;
        _lastLoggedCrowdGain = _crowdGain;
        _lastSnippetActive = false;
        _lastStruggling = null;
        RefreshPreviewState();

        // The player is switched to live only once per instance; ResetAutoLive and EndAsync clear
        // the flag again.
        if (_live.IsConnected && !_autoWentLive)
        {
            _autoWentLive = true;
            // The item playing before the switch is kept so EndAsync can return to it when the
            // server has no default item.
            _clipBeforeLive = _live.CurrentPlayback?.CurrentItem ?? _live.CurrentMetrics?.CurrentItem;
            await _live.SwitchToAsync("live", "broadcast:start", TimeSpan.FromSeconds(5));
        }
    }

    // Runs on the audio thread.

    private void OnPcm(byte[] buffer, int count)
    {
        PcmCaptured?.Invoke(buffer, count);
        _publisher.Write(buffer, count);
    }

    private void OnLevel(float peak, float rms)
    {
        // A peak of 0 is treated as the floor because Log10(0) is negative infinity. For example,
        // a peak of 0.1 gives -20 dB.
        double db = peak > 0 ? Math.Clamp(20 * Math.Log10(peak), MeterMinDb, MeterMaxDb) : MeterMinDb;
        // Jumps up to a new peak at once and falls back smoothly.
        _meterPeakDb = db > _meterPeakDb ? db : _meterPeakDb * 0.85 + db * 0.15;

        // Maps -40..0 dB onto 0..1, so -20 dB is shown as 0.5.
        _ui.Post(() => MeterChanged?.Invoke((_meterPeakDb - MeterMinDb) / (MeterMaxDb - MeterMinDb)));
    }

    private void OnMicLevel(float peak, float rms)
    {
        double db = peak > 0 ? Math.Clamp(20 * Math.Log10(peak), MeterMinDb, MeterMaxDb) : MeterMinDb;
        _micPeakDb = db > _micPeakDb ? db : _micPeakDb * 0.85 + db * 0.15;
    }

    private void OnFfmpegProgress(FfmpegProgress p)
    {
        // The string "N/A" and an empty speed both count as unknown rather than as a parse
        // failure.
        double? speed = string.IsNullOrEmpty(p.Speed) || p.Speed == "N/A" ? null : StreamStats.ParseSpeedFactor(p.Speed);
        double? recent = p.OutTimeUs is { } outTimeUs
            ? _speedWindow.Add(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency, outTimeUs)
            : null;
        var speedFactor = recent ?? speed;               // the recent window when there is one, else ffmpeg's own figure
        // For the first 10 seconds of the ffmpeg process, speed readings are not treated as
        // settled, so start-up slowness raises no alarm.
        bool settled = DateTime.UtcNow - _publisher.ProcessStartedUtc > SpeedSettleTime;

        _quality.OnProgress(DateTime.UtcNow, speedFactor);
        _log.Progress(p.Bitrate, p.Speed, p.TotalSize, speedFactor, settled, ProgressDetails, recent);

        // A snippet mutes the live mic and crowd, so its start and end go into the log.
        bool snippet = _graph?.SnippetPlaybackActive ?? false;
        if (snippet != _lastSnippetActive)
        {
            _lastSnippetActive = snippet;
            LogAction(snippet
                ? "snippet playback started (live mic and crowd muted)"
                : "snippet playback ended, back on live mic");
        }

        // What the server reported as playing, right alongside the local numbers it should match -
        // that is what makes a disagreement between the two visible in one log.
        if (DateTime.UtcNow - _lastServerSnapshotUtc >= ServerSnapshotInterval)
        {
            _lastServerSnapshotUtc = DateTime.UtcNow;
            _log.Write($"server view: {_server.Describe()}");
        }

        // This call is synchronous, so the stats are applied on the UI thread before the next
        // progress tick.
        _ui.Invoke(() => StatsChanged?.Invoke(StreamStats.Segments(p.Bitrate, p.Speed, p.TotalSize, BitRateKbps, settled, recent)));

        // Fire and forget: the task is not awaited, and PushTelemetryAsync catches its own
        // exceptions.
        PushTelemetryAsync(p.Bitrate, speedFactor);
    }

    // Detail lines in the FFmpeg progress block. The peaks run -40..0 dB like the output meter.
    private IEnumerable<string> ProgressDetails()
    {
        yield return _resources.Describe(_publisher.ProcessId);

        // The audio graph's health, when it has something to report.
        if (_graph?.Health.Describe() is { } health)
            yield return health;

        // Gains, peaks and the loaded crowd bed.
        yield return $"levels: mic gain {_micGain:0.00}, crowd gain {_crowdGain:0.00}, mic peak {_micPeakDb:0} dB, output peak {_meterPeakDb:0} dB, crowd bed {(CrowdBedName ?? "None")}";
    }

    // Logs only CHANGES to the struggling flag - every push already reaches the server for the
    // Controller, so logging each one too would bury the log.
    private void NoteStruggling(string? reason)
    {
        // The flag's status (flagged or not) is unchanged, but a new reason is still stored
        // without logging, so a switch between two reasons stays silent.
        if ((reason is null) == (_lastStruggling is null))
        {
            _lastStruggling = reason;
            return;
        }

        _lastStruggling = reason;
        _log.Write(reason is null ? "controller: no longer flagged as struggling" : $"controller: flagged as struggling: {reason}");
    }

    /// <summary>
    /// Reports this publisher to everyone watching the broadcast through the Controller. Silently
    /// skipped when the live-control connection is down; the connection's own reconnect brings it back.
    /// </summary>
    private async Task PushTelemetryAsync(string? bitrate, double? speedFactor)
    {
        // Pushes are also skipped during a stop, because EndAsync clears _broadcasting first.
        if (!_live.IsConnected || !_broadcasting) 
            return;

        try
        {
            var struggling = StreamStats.StrugglingReason(speedFactor, DateTime.UtcNow - _publisher.ProcessStartedUtc > SpeedSettleTime, new[] { _graph?.Health.Problem, _network.Warning, _system.Warning });
            NoteStruggling(struggling);

            var update = _ui.Invoke(() => new PublisherTelemetryUpdate(
                _settings.Instance,
                Source: "Encoder",
                BitrateBps: string.IsNullOrEmpty(bitrate) || bitrate == "N/A" ? null : StreamStats.ParseKbitsPerSecondToBps(bitrate),
                SpeedFactor: speedFactor,
                RttMs: _network.LastRttMs,
                PacketLossPercent: null,
                JitterMs: _network.JitterMs,
                MicLevelDb: _micPeakDb,
                OutputLevelDb: _meterPeakDb,
                MicGain: _micGain,
                CrowdGain: _crowdGain,
                CrowdBedName: CrowdBedReportedAs,
                IsPlayingSnippet: _graph?.SnippetPlaybackActive ?? false,
                BroadcastUser: null,
                TimestampUtc: DateTime.UtcNow,
                ServerReceivedUtc: default,
                IsStruggling: struggling is not null,
                StrugglingReason: struggling));
            await _live.PushTelemetryAsync(update);
        }
        catch (Exception ex)
        {
            // Failures are logged at most once every 30 seconds, so a dead hub does not flood the
            // log on every progress tick.
            if (DateTime.UtcNow - _lastTelemetryErrorLogUtc >= ServerSnapshotInterval)
            {
                _lastTelemetryErrorLogUtc = DateTime.UtcNow;
                _log.Write($"hub: telemetry push failed: {ex.Message}");
            }
        }
    }

    /// <summary>A staffer changed a gain or the crowd bed remotely.</summary>
    private void OnGainCommand(GainCommand cmd)
    {
        // Commands for other instances are ignored and leave no trace in the log.
        if (cmd.PublishingPoint != _settings.Instance)
            return;

        LogAction($"remote command from Controller: mic gain {cmd.MicGain?.ToString("0.00") ?? "-"}, crowd gain {cmd.CrowdGain?.ToString("0.00") ?? "-"}, crowd bed {(string.IsNullOrEmpty(cmd.CrowdBedName) ? "-" : cmd.CrowdBedName)}");

        // Remote values are clamped here, because the MicGain and CrowdGain setters do not clamp.
        if (cmd.MicGain is { } m) MicGain = Math.Clamp(m, GainMin, GainMax);
        if (cmd.CrowdGain is { } c) CrowdGain = Math.Clamp(c, GainMin, GainMax);

        GainsChanged?.Invoke();

        if (!string.IsNullOrEmpty(cmd.CrowdBedName))
            CrowdBedRequested?.Invoke(cmd.CrowdBedName);
    }

    /// <summary>
    /// Ends the broadcast and moves the player back to its default item, or else to the clip it was
    /// on when this broadcast started - provided the player is still on "live" by the time we get
    /// there, which means nobody has already moved it elsewhere.
    ///
    /// <paramref name="restorePreviousClip" /> is false when the broadcast is being handed over to a
    /// snippet rather than truly finishing: no quality suggestion is made and the player is left as it is.
    /// </summary>
    public async Task EndAsync(bool restorePreviousClip = true)
    {
        // Clearing this first stops the telemetry pushes and link logging, and the publisher sees
        // it through its delegate before the process is stopped.
        _broadcasting = false;   // before Changed and the process stop
        _stoppingBroadcast = true;
        // Cleared so the next Start switches the player to live again.
        _autoWentLive = false;

        _ui.Invoke(() => Changed?.Invoke());
        _setStatus("Stopping…");
        _ui.Invoke(() => StatsChanged?.Invoke(Array.Empty<StatsSegment>()));

        // Runs on the thread pool, so the graph and process teardown does not block the UI thread.
        await Task.Run(StopBroadcast);

        // The log closes here, so the server switch below and any actions after it are not
        // recorded.
        _log.End(restorePreviousClip ? "Broadcast stopped" : "Broadcast handed over to a snippet");

        _stoppingBroadcast = false;
        SaveSettings();
        _ui.Invoke(() => Changed?.Invoke());

        // Advice only - evaluated after the stop, and never applied from here.
        if (restorePreviousClip && _quality.Evaluate() is { } suggestion)
            _ui.Invoke(() => QualitySuggested?.Invoke(suggestion));

        var playback = _live.CurrentPlayback;
        var current = playback?.CurrentItem;

        // The server's default item when it has one, else whatever the player was on before going live.
        var target = !string.IsNullOrEmpty(playback?.DefaultItem) ? playback.DefaultItem : _clipBeforeLive;
        // An unknown current item counts as live, so the restore can still happen.
        bool currentIsLive = string.IsNullOrEmpty(current) || current == "live";
        // The switch is sent only if nobody has moved the player off live, and never to "live"
        // itself.
        if (restorePreviousClip && currentIsLive && _live.IsConnected && !string.IsNullOrEmpty(target) && target != "live")
            await _live.SendSwitchCommandAsync(target, _settings.Instance, "broadcast:end");

        _clipBeforeLive = null;
    }

    private void StopBroadcast()
    {
        _broadcasting = false;
        _network.Stop();
        _system.Stop();
        _graph?.Dispose();
        _graph = null;
        _publisher.Stop();
    }

    /// <param name="key">The data centre's stable key for the file, when it came from there.</param>
    public void SetCrowdBed(string? path, string? name, string? key = null)
    {
        if (name != CrowdBedName)
            LogAction($"crowd bed -> {name ?? "None"}");

        CrowdBedName = name;
        // A key is kept only when there is a path; clearing the bed also clears its key.
        CrowdBedKey = string.IsNullOrEmpty(path) ? null : key;

        if (!string.IsNullOrEmpty(path))
        {
            try
            {
                // If the load throws, the previous samples, path and key stay in effect, while the
                // name has already changed.
                _crowdSamples = BroadcastAudioGraph.LoadCrowdBed(path, SampleRate);
                _crowdPath = path;
                _graph?.SetCrowd(_crowdSamples);
                _crowdPreviewProvider?.SetData(_crowdSamples);
            }
            catch (Exception ex)
            {
                _setStatus($"Crowd bed load failed: {ex.Message}");
            }
        }
        else
        {
            // Clearing the bed also stops any preview, since there would be nothing left to play.
            _crowdPath = null!;
            _crowdSamples = [];
            _graph?.SetCrowd(_crowdSamples);
            StopPreview();
        }

        RefreshPreviewState();
    }

    // ---- Crowd bed preview ---------------------------------------------------------------------
    // Plays the loaded clip on its own output so the operator can hear exactly what the bed sounds like
    // and how loud it is without going to air. Monitored over headphones, or not at all.

    private bool HeadphonesOk => _audio.IsDefaultOutputHeadphones();

    /// <summary>True while the crowd bed preview is playing.</summary>
    public bool PreviewPlaying => _crowdPreviewOut is not null;

    /// <summary>True when the preview can genuinely be heard - a loaded bed and a monitoring path that
    /// will not feed the broadcast mic. The view binds its button to exactly this.</summary>
    public bool PreviewEnabled { get; private set; }

    /// <summary>Why the preview is or isn't available; bound to the button's tooltip.</summary>
    public string PreviewTooltip { get; private set; } = "Preview crowd bed locally";

    /// <summary>Starts or stops the local crowd-bed preview.</summary>
    public void TogglePreview()
    {
        if (_crowdPreviewOut is not null)
        {
            StopPreview();
            return;
        }

        // With no bed loaded the click does nothing, and the button is disabled in that state
        // anyway.
        if (_crowdSamples.Length == 0) 
            return;

        if (!HeadphonesOk)
        {
            // Refresh instead of silently ignoring the click: the tooltip explains why.
            RefreshPreviewState();
            return;
        }

        try
        {
            // The preview gets its own provider over the same samples, so SetCrowdBed can swap its
            // data while it plays.
            _crowdPreviewProvider = new CrowdBedProvider(_crowdSamples, SampleRate);
            _crowdPreviewVol = new NAudio.Wave.SampleProviders.VolumeSampleProvider(_crowdPreviewProvider)
            {
                Volume = _crowdGain,
            };
            _crowdPreviewOut = _audio.CreatePlayer(_crowdPreviewVol);
            _crowdPreviewOut.Play();
            PreviewChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _setStatus($"Couldn't preview crowd bed: {ex.Message}");
            // Clears any partly built player so PreviewPlaying reads false again.
            StopPreview();
        }
    }

    /// <summary>Stops the preview (quietly).</summary>
    public void StopPreview()
    {
        _crowdPreviewOut?.Stop();
        _crowdPreviewOut?.Dispose();
        _crowdPreviewOut = null;
        _crowdPreviewProvider = null;
        _crowdPreviewVol = null;
        PreviewChanged?.Invoke();
    }

    /// <summary>
    /// Recomputes <see cref="PreviewEnabled" /> and <see cref="PreviewTooltip" /> for the current
    /// device and headphone state, and tears down a playing preview the moment it stops being safe.
    /// </summary>
    public void RefreshPreviewState()
    {
        bool headphones = HeadphonesOk;

        // The headphones may have been unplugged since the preview started, so it is stopped
        // before the speakers can feed the mic.
        if (_crowdPreviewOut is not null && !headphones)
            StopPreview();

        PreviewEnabled = _crowdSamples.Length != 0 && headphones;
        // The button is only ever enabled over headphones: speaker audio could reach the mic.
        PreviewTooltip = headphones
            ? "Preview crowd bed locally"
            : "Requires headphones your computer recognises — crowd noise played through speakers could be picked up by the mic and doubled in the broadcast. (Headphones plugged into an audio interface can't be detected.)";

        PreviewChanged?.Invoke();
    }
}
