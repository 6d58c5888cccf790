/*
 * Connects to a stream hub, keeps the latest playback state and stream metrics per publishing
 * point, and turns them into an instance list, switch buttons and a details panel for whichever
 * instance is selected. ConnectAsync wires the hub's events, loads the initial snapshot and starts
 * a ten-minute refresh loop; DisconnectAsync tears all of that down and empties every cache. The
 * hub handlers other than ConnectionEvent are posted through the UI dispatcher before they touch
 * shared state. Commands go out through SendSwitchCommandAsync, while _pendingClip and
 * StartingInstance mark optimistic state until hub updates, a danger feedback or a timeout clear
 * them. Changed tells the view and tray to re-read everything.
 */
using SolnoNix.Encoder.Core.Auth;
using SolnoNix.Encoder.Core.Platform;
using SolnoNix.Shared.ViewModels;
using SolnoNix.Encoder.Core.Settings;

namespace SolnoNix.Encoder.Core.Hub;

/// <summary>
/// Hub connection plus the selected instance: initial state, per publishing point live
/// state, and the switch/start/stop commands.
/// All state gets published through Changed; the view and tray render from it.
/// </summary>
public sealed class LiveControlService
{
    private EncoderEndpoints _endpoints;
    private AuthService _auth;
    private UserSettings _settings;
    private IUiDispatcher _ui;
    /// <summary>
    /// Single sink for user-facing status text: connect failures, hub feedback messages, command
    /// failures and the start timeout all go through it.
    /// </summary>
    private Action<string> _setStatus;

    public LiveControlService(
        EncoderEndpoints endpoints, AuthService auth,
        UserSettings settings, IUiDispatcher ui, Action<string> setStatus)
    {
        _endpoints = endpoints;
        _auth = auth;
        _settings = settings;
        _ui = ui;
        _setStatus = setStatus;
        // Starts empty so readers get an empty list, not null, before the first connect.
        Instances = Array.Empty<InstanceOption>();
    }

    /// <summary>
    /// Null before ConnectAsync and after DisconnectAsync; IsConnected, commands and telemetry all
    /// treat null as disconnected.
    /// </summary>
    private StreamHubClient? _streamHub;
    /// <summary>
    /// Latest hub snapshot; instance population, button building and details return early or empty
    /// while it is null.
    /// </summary>
    private InitialStateViewModel? _initialState;
    /// <summary>
    /// Keyed by the update's PublishingPoint, which the handlers compare with SelectedInstance and
    /// CurrentPlayback looks up by instance name, so updates for unselected instances are still
    /// kept for later selection.
    /// </summary>
    private readonly Dictionary<string, PlaybackStateUpdate> _playbackByInstance = new();
    private readonly Dictionary<string, StreamMetricsUpdate> _metricsByInstance = new();
    /// <summary>
    /// Optimistic marker for the clip just requested; cleared when playback reports it as the
    /// current item, on danger feedback, after its timeout, or whenever the instance list is
    /// rebuilt or reselected.
    /// </summary>
    private string? _pendingClip;
    private const int SportLanguageLevel = 1;
    /// <summary>
    /// Cycles 1→2→3→0→1 through CycleSwitchLevel and is passed to ClipLogic.VisibleAt; at 3 the
    /// stop button appears.
    /// </summary>
    private int _switchLevel = SportLanguageLevel;

    /// <summary>
    /// Comparing with true maps a null hub to false.
    /// </summary>
    public bool IsConnected => _streamHub?.IsConnected == true;
    public string? SelectedInstance { get; private set; }
    public IReadOnlyList<InstanceOption> Instances { get; private set; }
    public bool StartingInstance { get; private set; }

    /// <summary>Live playback state for the selected instance.</summary>
    public PlaybackStateUpdate? CurrentPlayback =>
        SelectedInstance == null ? null : _playbackByInstance.GetValueOrDefault(SelectedInstance);

    /// <summary>Live stream metrics for the selected instance.</summary>
    public StreamMetricsUpdate? CurrentMetrics =>
        SelectedInstance == null ? null : _metricsByInstance.GetValueOrDefault(SelectedInstance);

    /// <summary>
    /// True when the selected instance is running, going by its latest playback state,
    /// or its latest stream metrics when there is no playback state.
    /// </summary>
    public bool SelectedInstanceIsRunning =>
        CurrentPlayback?.IsRunning
            ?? CurrentMetrics?.IsRunning ?? false;

    /// <summary>Fires when the instance list (or its selection) changes.</summary>
    public event Action? InstancesChanged;

    /// <summary>Fires whenever anything the view/tray shows has changed.</summary>
    public event Action? Changed;

    /// <summary>Fires when playback state arrives for a selected instance.</summary>
    public event Action<PlaybackStateUpdate>? PlaybackApplied;

    /// <summary>Fires when stream metrics arrive for a selected instance.</summary>
    public event Action<StreamMetricsUpdate>? MetricsApplied;

    /// <summary>Hub connection status messages.</summary>
    public event Action<string>? HubConnectionEvent;

    /// <summary>
    /// Encoder action log lines (command sent / failed, state refresh failed).
    /// </summary>
    public event Action<string>? ActionLogged;

    /// <summary>
    /// Raised unchanged from the hub, on the UI dispatcher.
    /// </summary>
    public event Action<GainCommand>? GainCommandReceived;
    public event Action<string>? StopPublisherReceived;
    public event Action<HoldingClipViewModel>? HoldingClipReceived;

    public async Task ConnectAsync()
    {
        try
        {
            // The token getter is passed as a delegate, so the client asks for tokens itself
            // rather than receiving one fixed value.
            _streamHub = new StreamHubClient(_endpoints.Api, _auth.GetAccessTokenAsync);

            _streamHub.PlaybackStateUpdated += u => _ui.Post(() => OnHubPlaybackState(u));
            _streamHub.StreamUpdated += u => _ui.Post(() => OnHubStreamMetrics(u));
            _streamHub.FeedbackReceived += f => _ui.Post(() => OnHubFeedback(f));
            _streamHub.GainCommandReceived += c => _ui.Post(() => GainCommandReceived?.Invoke(c));
            _streamHub.StopPublisherReceived += p => _ui.Post(() => StopPublisherReceived?.Invoke(p));
            _streamHub.WhatsOnUpdated += w => _ui.Post(() => OnHubWhatsOn(w));
            _streamHub.HoldingClipReceived += c => _ui.Post(() => HoldingClipReceived?.Invoke(c));
            // Unlike the handlers above, this one is not posted to the UI dispatcher; subscribers
            // get it on whatever thread the hub raises it.
            _streamHub.ConnectionEvent += msg => HubConnectionEvent?.Invoke(msg);

            // Re-fetch initial state on reconnect to pick up anything that changed meanwhile.
            _streamHub.Reconnected += () => _ui.Post(() => RefreshInitialStateAsync());

            // The refresh loop only starts once the start and the first snapshot both succeed, so
            // a failed connect leaves no timer running.
            await _streamHub.StartAsync();
            LoadInitialState(await _streamHub.GetInitialStateAsync());
            _refreshCts = new CancellationTokenSource();
            _ = RefreshLoopAsync(_refreshCts.Token);
        }
        catch (Exception ex)
        {
            // The access-denied check needs the client, so if construction itself threw the
            // generic message is used; the second argument is true when the client exists but
            // never connected.
            if (_streamHub != null && await _streamHub.IsAccessDeniedAsync(ex))
                _setStatus("Your account doesn't have Playlist Control access. Contact your administrator.");
            else
                _setStatus(HubErrors.ConnectFailure(ex, _streamHub != null && !_streamHub.IsConnected));
        }
    }

    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);
    private CancellationTokenSource? _refreshCts;

    private async Task RefreshLoopAsync(CancellationToken ct)
    {
        try
        {
            // WaitForNextTickAsync throws OperationCanceledException once DisconnectAsync cancels
            // the token, which is swallowed as the normal end of the loop.
            using var timer = new PeriodicTimer(RefreshInterval);
            while (await timer.WaitForNextTickAsync(ct))
                _ui.Post(() => RefreshInitialStateAsync());
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Re-read initial state and fold anything new in (holding clips, what's on, latest
    /// states) without resetting the selected instance or anything the user has touched.
    /// </summary>
    private async Task RefreshInitialStateAsync()
    {
        // The client is captured locally so the check after the await can tell whether
        // DisconnectAsync or a new connect replaced it, in which case the snapshot is dropped.
        var hub = _streamHub;
        if (hub == null || !hub.IsConnected) return;
        try
        {
            var initialState = await hub.GetInitialStateAsync();
            if (!ReferenceEquals(hub, _streamHub)) return;      // disconnected meanwhile
            _initialState = initialState;
            // The indexer overwrites cached entries, unlike TryAdd in LoadInitialState; entries
            // for points missing from the snapshot are left as they were.
            foreach (var state in initialState.LatestPlaybackStates)
                _playbackByInstance[state.PublishingPoint] = state;
            foreach (var metrics in initialState.LatestStreamMetrics)
                _metricsByInstance[metrics.PublishingPoint] = metrics;
            PopulateInstancesFromInitialState();
        }
        catch (Exception ex)
        {
            // Refresh failures only reach the action log, not the status line.
            ActionLogged?.Invoke($"state refresh failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Seed from hub initial state: latest playback/metrics, publishing points, and whatsOn
    /// so instance labels show schedule-equivalent strings from the first screen paint.
    /// </summary>
    internal void LoadInitialState(InitialStateViewModel initialState)
    {
        _initialState = initialState;
        // TryAdd keeps any entry a hub push already stored while the snapshot was being fetched
        // instead of replacing it with snapshot data.
        foreach (var state in initialState.LatestPlaybackStates)
            _playbackByInstance.TryAdd(state.PublishingPoint, state);
        foreach (var metrics in initialState.LatestStreamMetrics)
            _metricsByInstance.TryAdd(metrics.PublishingPoint, metrics);
        PopulateInstancesFromInitialState();
        // The count is of the filtered list, so an account whose points are all outside
        // "commentaries" also gets the not-authorised message.
        _setStatus(Instances.Count > 0
            ? "Ready"
            : "No publishing points are authorised for this account.");
    }

    public async Task DisconnectAsync()
    {
        // The timer is cancelled first so no further refreshes are posted during teardown.
        _refreshCts?.Cancel();
        _refreshCts = null;
        if (_streamHub != null)
        {
            try
            {
                // Dispose errors are swallowed so the state below is always cleared.
                await _streamHub.DisposeAsync();
            }
            catch
            {
            }
            _streamHub = null;
        }

        _initialState = null;
        _playbackByInstance.Clear();
        _metricsByInstance.Clear();
        // Both events fire after clearing so the view and tray blank out instead of showing the
        // old instance.
        Instances = Array.Empty<InstanceOption>();
        SelectedInstance = null;
        InstancesChanged?.Invoke();
        Changed?.Invoke();
    }

    private void PopulateInstancesFromInitialState()
    {
        if (_initialState == null) return;

        // The current selection wins; before anything is selected the saved setting is tried, so
        // the first load restores the remembered instance.
        var previousInstance = SelectedInstance ?? _settings.Instance;

        // Only publishing points whose StreamingApp equals "commentaries", ignoring case, are
        // offered; each is paired with the first WhatsOn entry of the same Id and ordered by
        // Instance.
        var ordered = _initialState.PublishingPoints
            .Where(p => string.Equals(p.StreamingApp, "commentaries", StringComparison.OrdinalIgnoreCase))
            .Select(p => new
            {
                PubPoint = p,
                WhatsOn = _initialState.WhatsOn.FirstOrDefault(w => w.Id == p.Id)
            })
            .OrderBy(x => x.PubPoint.Instance);

        var options = new List<InstanceOption>();
        options.AddRange(ordered.Select(x => new InstanceOption(
            x.PubPoint.Instance,
            InstanceLabel(x.PubPoint, x.WhatsOn))));

        Instances = options;
        // Keeps the previous choice if it is still listed, else falls back to the first entry, or
        // null when the list is empty; e.g. previous "b" with list [a, c] selects "a".
        SelectedInstance = Instances.Any(i => i.Instance == previousInstance)
            ? previousInstance
            : Instances.FirstOrDefault()?.Instance;
        InstancesChanged?.Invoke();
        // This also clears _pendingClip, so every what's-on push and periodic refresh drops any
        // pending marker.
        RefreshForSelectedInstance();
    }

    private static string InstanceLabel(PublishingPointViewModel pp, WhatsOnViewModel? whatsOn)
    {
        // Without a title the label is the bare instance; otherwise "ch1 - Match", or "ch1 - <UTC
        // time> - Match" when a broadcast time is known.
        if (string.IsNullOrEmpty(whatsOn?.BroadcastTitle))
            return pp.Instance;
        var time = whatsOn.BroadcastTime?.ToUniversalTime() is { } utc
            ? ClipLogic.FormatDateTime(utc)
            : null;
        return time is null ? $"{pp.Instance} - {whatsOn.BroadcastTitle}" : $"{pp.Instance} - {time} - {whatsOn.BroadcastTitle}";
    }

    /// <summary>Switched the view's instance dropdown; everything follows it.</summary>
    public void SelectInstance(string instance)
    {
        SelectedInstance = instance;
        // The switch level and starting flag belonged to the previous instance, so both reset on
        // every selection.
        _switchLevel = SportLanguageLevel;
        StartingInstance = false;
        RefreshForSelectedInstance();
    }

    /// <summary>Republish everything for the newly selected instance.</summary>
    private void RefreshForSelectedInstance()
    {
        // Does nothing before the first snapshot; otherwise drops the pending marker and asks the
        // view to re-render.
        if (_initialState == null) return;
        _pendingClip = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Searches all publishing points, not just the "commentaries" ones shown in Instances.
    /// </summary>
    private PublishingPointViewModel? SelectedPubPoint =>
        SelectedInstance != null && _initialState != null
            ? _initialState.PublishingPoints.FirstOrDefault(p => p.Instance == SelectedInstance)
            : null;

    public bool HasSelectedPubPoint => SelectedPubPoint != null;

    internal void OnHubPlaybackState(PlaybackStateUpdate u)
    {
        // Updates without a publishing point are dropped; the rest are cached, but only one for
        // the selected instance clears markers and raises events.
        if (u.PublishingPoint == null) return;
        _playbackByInstance[u.PublishingPoint] = u;
        if (u.PublishingPoint != SelectedInstance) return;
        // The pending marker is cleared once playback confirms the clip is actually on air.
        if (_pendingClip != null && _pendingClip == u.CurrentItem)
            _pendingClip = null;
        if (StartingInstance && u.IsRunning)
            StartingInstance = false;
        PlaybackApplied?.Invoke(u);
        Changed?.Invoke();
    }

    internal void OnHubStreamMetrics(StreamMetricsUpdate u)
    {
        if (u.PublishingPoint == null) return;
        _metricsByInstance[u.PublishingPoint] = u;
        if (u.PublishingPoint != SelectedInstance) return;
        // Metrics can end the starting state but never clear the pending clip; only playback state
        // does that.
        if (StartingInstance && u.IsRunning)
            StartingInstance = false;
        MetricsApplied?.Invoke(u);
        Changed?.Invoke();
    }

    private void OnHubWhatsOn(WhatsOnViewModel u)
    {
        if (_initialState == null) return;
        // The record is copied with the matching WhatsOn entry replaced (the new one goes to the
        // end), then labels are rebuilt from it.
        _initialState = _initialState with
        {
            WhatsOn = _initialState.WhatsOn.Where(w => w.Id != u.Id).Concat(new[] { u }).ToArray()
        };
        PopulateInstancesFromInitialState();
    }

    // A late feedback for a switch that never played (server gave up) still needs
    // to clear the pending marker.
    private void OnHubFeedback(FeedbackViewModel f)
    {
        _setStatus(f.Message);
        // Only "danger" severity clears the marker; other feedback just updates the status.
        if (f.Severity == "danger" && _pendingClip != null)
        {
            _pendingClip = null;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Levels 0 to 2 offer to show more clips; level 3 offers to go back.
    /// </summary>
    public string SwitchLevelLabel => _switchLevel < 3 ? "show more" : "reset";

    public void CycleSwitchLevel()
    {
        // Wraps from 3 to 0, so the cycle runs 1, 2, 3, 0, 1.
        _switchLevel = _switchLevel >= 3 ? 0 : _switchLevel + 1;
        Changed?.Invoke();
    }

    /// <summary>
    /// Buttons for the selected instance's publishing point: live/start first, then stop
    /// (only at the widest level) and, while running, the clips visible at the current level.
    /// Per-clip states come from ClipLogic; the view's cycle button re-grows the list.
    /// </summary>
    public IReadOnlyList<ClipButton> GetSwitchButtons()
    {
        var instance = SelectedInstance;
        var pubPoint = SelectedPubPoint;
        if (instance == null || pubPoint == null || _initialState == null)
            return Array.Empty<ClipButton>();

        var whatsOn = _initialState.WhatsOn.FirstOrDefault(w => w.Id == pubPoint.Id);
        var running = SelectedInstanceIsRunning;
        // Each field prefers playback state and falls back to metrics independently, so one source
        // can supply the item and the other the requested item.
        var currentItem = CurrentPlayback?.CurrentItem ?? CurrentMetrics?.CurrentItem;
        var requestedItem = CurrentPlayback?.RequestedItem ?? CurrentMetrics?.RequestedItem;

        var buttons = new List<ClipButton>();
        void Add(string clipName)
        {
            // A pending clip counts as current at once; with current "live" and pending "clipA",
            // "clipA" is both current and pending while "live" is still current.
            var isCurrent = clipName == currentItem || clipName == _pendingClip;
            var isSelected = !isCurrent && clipName == requestedItem;
            var isPending = clipName == _pendingClip && clipName != currentItem;
            buttons.Add(new ClipButton(clipName, ClipLogic.Label(clipName), isCurrent, isSelected, isPending));
        }

        // An idle instance gets only "start", plus "stop" at level 3; clip buttons appear only
        // while running.
        Add(running ? "live" : "start");
        if (_switchLevel >= 3)
            Add("stop");
        if (!running)
            return buttons;

        // The filter uses 0 for sport and language when nothing is scheduled, and the list is
        // sorted by name case-insensitively.
        foreach (var clip in ClipLogic
                     .VisibleAt(_switchLevel, _initialState.HoldingClips,
                         pubPoint.StreamingAppId, whatsOn?.SportId ?? 0, whatsOn?.LanguageId ?? 0,
                         pubPoint.Id, ClipLogic.IsTestInstance(instance))
                     .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            Add(clip.Name);
        }
        return buttons;
    }

    /// <summary>Click a GetSwitchButtons entry: optimistic pending marker, then the hub call.</summary>
    public async Task SwitchToAsync(string clipName, string? reason = null,
        TimeSpan? pendingTimeout = null)
    {
        var instance = SelectedInstance;
        if (instance == null) return;
        // The marker is set and published before the hub call so the button highlights
        // immediately; the 20-second default timeout runs detached.
        _pendingClip = clipName;
        Changed?.Invoke();
        _ = ClearPendingAfterTimeoutAsync(clipName, pendingTimeout ?? TimeSpan.FromSeconds(20));
        await SendSwitchCommandAsync(clipName, instance, reason);
    }

    private async Task ClearPendingAfterTimeoutAsync(string clipName, TimeSpan timeout)
    {
        await Task.Delay(timeout);
        // Only clears if the marker still names this clip, so an earlier timer does not wipe a
        // later switch to a different clip.
        if (_pendingClip == clipName)
        {
            _pendingClip = null;
            Changed?.Invoke();
        }
    }

    /// <summary>Send any player command ("start", "stop", a holding clip, a local video).</summary>
    public async Task SendSwitchCommandAsync(string clipName, string instance, string? reason = null)
    {
        // Without a hub the command is neither sent nor logged.
        if (_streamHub == null) return;
        // Log every call up front.
        ActionLogged?.Invoke($"sent command '{clipName}' for {instance}");
        try
        {
            await _streamHub.SendCommandAsync(clipName, instance, reason);
        }
        catch (Exception ex)
        {
            ActionLogged?.Invoke($"command '{clipName}' FAILED: {ex.Message}");
            // The null-conditional covers a disconnect that happened during the await.
            _setStatus(HubErrors.CommandFailure(clipName, ex, _streamHub?.IsConnected ?? false));
        }
    }

    /// <summary>"Start" on an idle instance.</summary>
    public async Task StartInstanceAsync()
    {
        var instance = SelectedInstance;
        if (instance == null) return;
        // The flag is published before sending; the 60-second timer starts only after the send
        // returns, and stays detached.
        StartingInstance = true;
        Changed?.Invoke();
        await SendSwitchCommandAsync("start", instance);
        _ = ClearStartingInstanceAfterTimeoutAsync(instance);
    }

    private async Task ClearStartingInstanceAfterTimeoutAsync(string instance)
    {
        await Task.Delay(TimeSpan.FromSeconds(60));
        // The warning only fires if the flag is still set, the same instance is still selected and
        // it still isn't running.
        if (StartingInstance && SelectedInstance == instance && !SelectedInstanceIsRunning)
        {
            StartingInstance = false;
            _setStatus("Instance didn't report as started — try again.");
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Without a hub, telemetry is dropped and a completed task returned.
    /// </summary>
    public Task PushTelemetryAsync(PublisherTelemetryUpdate telemetry) => _streamHub?.PushTelemetryAsync(telemetry) ?? Task.CompletedTask;

    public LiveDetails? GetDetails()
    {
        var instance = SelectedInstance;
        var pubPoint = SelectedPubPoint;
        if (instance == null || pubPoint == null || _initialState == null)
            return null;
        var whatsOn = _initialState.WhatsOn.FirstOrDefault(w => w.Id == pubPoint.Id);
        var running = SelectedInstanceIsRunning;
        var connected = CurrentPlayback?.IsConnected ?? CurrentMetrics?.IsConnected ?? false;
        // The pending clip wins, so details show the requested clip before the hub confirms it.
        var played = _pendingClip ?? CurrentPlayback?.CurrentItem ?? CurrentMetrics?.CurrentItem;
        var selected = CurrentPlayback?.RequestedItem ?? CurrentMetrics?.RequestedItem;
        var codec = CurrentPlayback?.CodecName ?? CurrentMetrics?.CodecName;
        var bitRate = CurrentPlayback?.BitRate ?? CurrentMetrics?.BitRate ?? 0;
        var sampleRate = CurrentPlayback?.SampleRate ?? CurrentMetrics?.SampleRate ?? 0;
        // Connection count only comes from metrics; playback state isn't consulted for it.
        var connections = CurrentMetrics?.Connections ?? 0;

        // Schedule times are converted to UTC before they reach status, formatting and range text.
        DateTime? start = whatsOn?.BroadcastTime?.ToUniversalTime();
        DateTime? end = whatsOn?.BroadcastEnd?.ToUniversalTime();
        var status = ClipLogic.StreamStatus(running, connected, played, selected, codec, bitRate, start, end);

        var chips = new List<StatusChip>();
        // Chips appear only while running: an input chip, then any alerts ClipLogic derives from
        // the metrics.
        if (running)
        {
            chips.Add(new StatusChip(connected ? "INPUT OK" : "NO INPUT", connected ? "live" : "err"));
            foreach (var alert in ClipLogic.StreamAlerts(CurrentMetrics?.ActiveAlerts, connected))
                chips.Add(new StatusChip(alert.Label, alert.Severity));
        }

        // Missing values show "—"; a bitrate of 128000 prints with thousands grouping plus " bps",
        // and "CODEC_AUDIO_AAC" is shown as "AAC".
        return new LiveDetails(
            instance, status.Label, status.Kind == "live",
            string.IsNullOrEmpty(whatsOn?.BroadcastTitle) ? "Nothing scheduled" : whatsOn!.BroadcastTitle!,
            whatsOn?.BroadcastDescription,
            ClipLogic.FormatDate(start),
            string.IsNullOrEmpty(played) ? "—" : played!,
            ClipLogic.FormatRange(start, end),
            bitRate > 0 ? $"{bitRate:N0} bps" : "—",
            sampleRate > 0 ? $"{sampleRate:N0} Hz" : "—",
            string.IsNullOrEmpty(codec) ? "—" : codec!.Replace("CODEC_AUDIO_", ""),
            connections.ToString(),
            chips);
    }
}
