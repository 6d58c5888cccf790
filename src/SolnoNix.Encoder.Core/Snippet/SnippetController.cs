using SolnoNix.Encoder.Core.Audio;
using SolnoNix.Encoder.Core.Broadcast;
using SolnoNix.Encoder.Core.Hub;
using SolnoNix.Encoder.Core.Platform;
using SolnoNix.Encoder.Core.Settings;
using SolnoNix.Shared.ViewModels;

namespace SolnoNix.Encoder.Core.Snippet;

/// <summary>
/// Records a one-off live "snippet" clip from the broadcast's captured audio, plays it back locally, uploads it
/// and switches the stream onto it once the server has transcoded it.
/// </summary>
/// <remarks>
/// The recording stays available for saving after the switch: once Wowza confirms the snippet, the broadcast is
/// ended and the popup closes automatically after <see cref="SnippetPostSwitchWindow"/>.
/// </remarks>
public sealed class SnippetController
{
    private readonly BroadcastController _broadcast;
    private readonly LiveControlService _live;
    private readonly BespokeUploader _uploader;
    private readonly UserSettings _settings;
    private readonly IUiDispatcher _ui;
    /// <summary>Sets the host's status line. Core never references the window's controls directly.</summary>
    private readonly Action<string> _setStatus;

    private volatile SnippetPhase _snippetPhase = SnippetPhase.None;
    private int _snippetSessionToken;
    private IDisposable? _snippetRecordTimer;
    private DateTime _snippetRecordingStartedUtc;
    private MemoryStream? _snippetPcm;
    private string? _snippetTargetClip;
    private byte[]? _snippetRecordedPcm;
    private int _snippetSampleRate = AudioQuality.DefaultSampleRate;
    private bool _snippetLiveRecoveryIssued;
    // True once the stream has been seen on the "live" item during this snippet - only then is a later non-"live"
    // item read as someone else having switched the stream.
    private bool _snippetSawLive;
    /// <summary>
    /// <see cref="BroadcastController"/>'s PCM event fires on an audio thread. This lock keeps captured writes and
    /// the recording stream's hand-off from interleaving.
    /// </summary>
    private readonly Lock _snippetLock = new();

    public SnippetController(
        BroadcastController broadcast,
        LiveControlService live,
        BespokeUploader uploader,
        UserSettings settings,
        IUiDispatcher ui,
        Action<string> setStatus)
    {
        _broadcast = broadcast;
        _live = live;
        _uploader = uploader;
        _settings = settings;
        _ui = ui;
        _setStatus = setStatus;

        _broadcast.PcmCaptured += OnPcm;
        _live.PlaybackApplied += OnPlaybackApplied;
        _live.HoldingClipReceived += OnHoldingClipReceived;
    }

    public SnippetPhase Phase => _snippetPhase;

    /// <summary>A snippet recording started - the window shows its popup.</summary>
    public event Action? Opened;
    /// <summary>The status panel's content/look changed - the window mirrors it on its own panel.</summary>
    public event Action<SnippetDisplay>? DisplayChanged;
    public event Action<string>? TimerChanged;
    public event Action<string>? CancelTextChanged;
    /// <summary>Popup must be hidden; the flag tells whether to close it.</summary>
    public event Action<bool>? Closed;
    /// <summary>Something visible changed.</summary>
    public event Action? Changed;

    /// <summary>Only taps into capture while a snippet is recording - otherwise bails immediately.</summary>
    private void OnPcm(byte[] buffer, int count)
    {
        // Cheap unlocked early-out so the audio thread takes the lock only while recording; the
        // lock still guards the actual write.
        if (_snippetPhase != SnippetPhase.Recording) { return; }
        lock (_snippetLock)
        {
            try { _snippetPcm?.Write(buffer, 0, count); }
            catch
            {
                // Stream already disposed - swallow rather than letting an audio thread crash the whole process.
            }
        }
    }

    public void StartRecording()
    {
        if (!_broadcast.IsBroadcasting || _broadcast.Graph is null || _snippetPhase != SnippetPhase.None) { return; }

        _broadcast.LogAction("snippet recording started");
        // Each session gets a fresh token; timers, awaits and callbacks from an earlier session
        // compare against it and no-op once it has moved on.
        var token = ++_snippetSessionToken;
        _snippetPhase = SnippetPhase.Recording;
        _snippetPcm = new MemoryStream();
        _snippetRecordedPcm = null;
        _snippetTargetClip = null;
        // If the stream is already on "live" when recording starts, a later switch elsewhere
        // counts as someone else moving the stream.
        _snippetSawLive = _live.CurrentPlayback?.CurrentItem == "live";
        _snippetRecordingStartedUtc = DateTime.UtcNow;

        Opened?.Invoke();
        DisplayChanged?.Invoke(new SnippetDisplay("RECORDING SNIPPET", "accent", "", true));
        TimerChanged?.Invoke("00:00");
        Changed?.Invoke();

        _snippetRecordTimer = _ui.StartTimer(TimeSpan.FromMilliseconds(250), () => SnippetRecordTimer_Tick(token));
    }

    private void SnippetRecordTimer_Tick(int token)
    {
        if (token != _snippetSessionToken || _snippetPhase != SnippetPhase.Recording) { return; }
        var elapsed = DateTime.UtcNow - _snippetRecordingStartedUtc;
        TimerChanged?.Invoke($"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}");
        if (elapsed >= TimeSpan.FromSeconds(_settings.SnippetMaxRecordingSeconds))
        {
            // Fire-and-forget; Abort inside bumps the token and sets the phase to None, so later
            // ticks of this timer return early.
            _ = SnippetRecordingTimedOutAsync();
        }
    }

    private async Task SnippetRecordingTimedOutAsync()
    {
        var instance = _settings.Instance;
        // Remember the default item before aborting - it decides between reverting and plain back-to-live.
        var defaultItem = _live.CurrentPlayback?.DefaultItem;
        // Abort clears the phase and playback state, so the default item must be read before it
        // runs.
        Abort(closePopup: true);

        // An empty or "live" default has nothing to revert to, so the broadcast keeps running on
        // live.
        if (string.IsNullOrEmpty(defaultItem) || defaultItem == "live")
        {
            _setStatus("Snippet recording timed out without being confirmed — back to live.");
            return;
        }

        _setStatus("Snippet recording timed out without being confirmed — reverting to the default clip and ending the broadcast.");
        await _live.SendSwitchCommandAsync(defaultItem, instance, "snippet:record-timeout");
        if (_broadcast.IsBroadcasting) { await _broadcast.EndAsync(false); }
    }

    /// <summary>Shows elapsed-vs-total while the clip loops.</summary>
    private void StartLoopTimer(int token, TimeSpan length)
    {
        if (length <= TimeSpan.Zero) { return; }
        var startedUtc = DateTime.UtcNow;
        var total = FormatClock(length);
        TimerChanged?.Invoke("00:00 / " + total);
        _snippetRecordTimer = _ui.StartTimer(TimeSpan.FromMilliseconds(250), () =>
        {
            // Snippet moved on or was closed - stop painting the old countdown.
            if (token != _snippetSessionToken || _snippetPhase is SnippetPhase.None or SnippetPhase.Recording or SnippetPhase.Finished) { return; }
            // Elapsed time wraps modulo the clip length to follow the looping playback, e.g. 7.5 s
            // into a 3 s clip shows 00:01.
            var elapsed = TimeSpan.FromTicks((DateTime.UtcNow - startedUtc).Ticks % length.Ticks);
            TimerChanged?.Invoke(FormatClock(elapsed) + " / " + total);
        });
    }

    private static string FormatClock(TimeSpan t) => $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";

    public async Task StopRecordingAsync()
    {
        // The token is captured before any await so results of a cancelled or replaced session can
        // be told apart after the upload.
        var token = _snippetSessionToken;
        if (_snippetPhase != SnippetPhase.Recording) { return; }

        _snippetRecordTimer?.Dispose();
        byte[] pcm;
        lock (_snippetLock)
        {
            // The buffer is taken and detached under the lock so no OnPcm write lands after the
            // copy.
            pcm = _snippetPcm?.ToArray() ?? Array.Empty<byte>();
            _snippetPcm = null;
        }
        // The recording is kept for saving even if the upload later fails; an empty one is stored
        // as null.
        _snippetRecordedPcm = pcm.Length > 0 ? pcm : null;
        _snippetSampleRate = _broadcast.SampleRate;

        if (pcm.Length == 0)
        {
            Abort(closePopup: true);
            _setStatus("Snippet recording was empty — nothing to switch to.");
            return;
        }

        // Duration assumes 16-bit mono PCM: 2 bytes per sample, so 176400 bytes at 44100 Hz is 2
        // s.
        _broadcast.LogAction($"snippet recording stopped, {pcm.Length / 2.0 / _broadcast.SampleRate:0.#} s, playing it and uploading");

        // Play it back immediately - don't wait on the network.
        _broadcast.Graph?.SetSnippetAudio(WavUtil.Pcm16ToFloat(pcm));
        _broadcast.Graph?.EnterSnippetPlayback();
        _snippetPhase = SnippetPhase.Uploading;
        // Raw-PCM duration drives the looping countdown.
        StartLoopTimer(token, TimeSpan.FromSeconds(pcm.Length / 2.0 / _snippetSampleRate));
        DisplayChanged?.Invoke(new SnippetDisplay("PLAYING SNIPPET", "accent", "Uploading…", false));
        Changed?.Invoke();

        var instance = _settings.Instance;
        // The name is built before the upload so the holding-clip event can later be matched
        // against it.
        var clipName = BespokeUploader.BuildBespokeHoldingClipName(instance);
        try
        {
            await _uploader.UploadSnippetAsync(pcm, _snippetSampleRate, instance);
        }
        catch (Exception ex)
        {
            // A cancel during the upload leaves the popup state to Abort; a failure in the current
            // session stays in Uploading with an error shown.
            if (token != _snippetSessionToken) { return; }
            DisplayChanged?.Invoke(new SnippetDisplay("UPLOAD FAILED", "err", ex.Message, false));
            return;
        }

        if (token != _snippetSessionToken) { return; }
        // The target is set only after a successful upload, so OnHoldingClipReceived cannot match
        // an unfinished clip.
        _snippetTargetClip = clipName;
        _snippetPhase = SnippetPhase.WaitingForTranscode;
        DisplayChanged?.Invoke(new SnippetDisplay("PLAYING SNIPPET", "accent", "Transcoding — this can take a little while…", false));
    }

    /// <summary>A holding-clip event arrived - when it is our snippet's transcoded clip, clear the origin cache and
    /// switch the stream onto it. The switch confirmation comes back via <see cref="OnPlaybackApplied"/>.</summary>
    private async void OnHoldingClipReceived(HoldingClipViewModel clip)
    {
        // Re-checking the phase and clip name lets late duplicates for the same snippet simply no-op.
        if (_snippetPhase != SnippetPhase.WaitingForTranscode || clip.Name != _snippetTargetClip) { return; }
        var token = _snippetSessionToken;
        // Moving to Switching before the await means a duplicate holding-clip event arriving
        // meanwhile fails the phase check.
        _snippetPhase = SnippetPhase.Switching;
        DisplayChanged?.Invoke(new SnippetDisplay("PLAYING SNIPPET", "accent", "Switching…", false));

        await _uploader.ClearOriginCacheAsync(_settings.Instance);

        // Re-checked after the await - a Stop/Cancel in the meantime must not get a switch command sent afterwards.
        if (token != _snippetSessionToken) { return; }
        _ = _live.SendSwitchCommandAsync(_snippetTargetClip!, _settings.Instance, "snippet:switching");
        // The timeout only updates the display; a confirmation arriving after it is still handled
        // by OnPlaybackApplied.
        _ = SnippetSwitchTimeoutAsync(token, _snippetTargetClip!);
    }

    /// <summary>If Wowza hasn't confirmed the snippet within <see cref="SnippetSwitchTimeout"/>, tell the user
    /// instead of sitting on "Switching…" forever. A confirmation arriving later is still handled.</summary>
    private async Task SnippetSwitchTimeoutAsync(int token, string clipName)
    {
        await Task.Delay(SnippetSwitchTimeout);
        // Only warns if this exact switch is still pending; any phase change, new session or other
        // clip makes it a no-op.
        if (token != _snippetSessionToken || _snippetPhase != SnippetPhase.Switching || _snippetTargetClip != clipName) { return; }
        DisplayChanged?.Invoke(new SnippetDisplay("SWITCH NOT CONFIRMED", "warn", "Wowza hasn't confirmed the switch yet — still playing the snippet locally. You can keep waiting, or Cancel to go back to mic.", false));
    }

    private void OnPlaybackApplied(PlaybackStateUpdate u)
    {
        // While waiting for the transcode or the switch: once "live" has been seen, any non-empty item other than
        // our clip means someone else switched the stream, so the snippet ends.
        if (_snippetPhase is SnippetPhase.WaitingForTranscode or SnippetPhase.Switching)
        {
            if (u.CurrentItem == "live")
            {
                _snippetSawLive = true;
            }
            else if (_snippetSawLive && !string.IsNullOrEmpty(u.CurrentItem) && u.CurrentItem != _snippetTargetClip)
            {
                _ = EndBecauseStreamMovedAsync(u.CurrentItem!);
                return;
            }
        }

        // Our clip showing up while switching is the confirmation that ends the broadcast.
        if (_snippetPhase == SnippetPhase.Switching && u.CurrentItem == _snippetTargetClip)
        {
            _ = OnSnippetSwitchConfirmedAsync();
        }
        else if (_snippetPhase == SnippetPhase.Switching
                 && u.CurrentItem != "live"
                 && !_snippetLiveRecoveryIssued)
        {
            // Wowza shows something that is neither our clip nor "live" - force the stream back to live.
            ForceLiveAfterFailedHandoff(u.CurrentItem!);
        }
        else if (_snippetLiveRecoveryIssued && u.CurrentItem == "live")
        {
            // Once live is back, the flag is cleared so a later failed handoff can trigger
            // recovery again.
            _snippetLiveRecoveryIssued = false;
        }
    }

    /// <summary>The stream was switched to another item by someone else - end the snippet, restore the local
    /// graph and keep the recording available for saving.</summary>
    private async Task EndBecauseStreamMovedAsync(string item)
    {
        // Bumping the token stops pending timers and stale switch confirmations from acting on
        // this ended session.
        var token = ++_snippetSessionToken;
        // Read before the phase is overwritten; WaitingForTranscode means the upload already
        // finished.
        var uploadWasDone = _snippetPhase == SnippetPhase.WaitingForTranscode;
        _broadcast.LogAction($"snippet ended: stream switched to '{item}' by someone else (was {_snippetPhase})");
        _snippetPhase = SnippetPhase.Finished;
        _snippetTargetClip = null;
        _snippetRecordTimer?.Dispose();
        _broadcast.Graph?.ExitSnippetPlayback(_broadcast.MicGain, _broadcast.CrowdGain);

        DisplayChanged?.Invoke(new SnippetDisplay("SNIPPET ENDED", "warn",
            $"The stream was switched to {item}, so the snippet is ending" +
            (uploadWasDone
                ? " (your recording was saved to the server). "
                : " (your recording is still saving to the server). ") +
            "Save it below, or Finish — closes automatically in 15s.", false));
        CancelTextChanged?.Invoke("Finished");
        _setStatus($"Stream switched to {item} — snippet ended.");
        Changed?.Invoke();

        await Task.Delay(SnippetPostSwitchWindow);
        // Closes only if nothing else has moved the session on during the wait.
        FinishSnippetSession(token);
    }

    /// <summary>Wowza didn't take our clip - send a best-effort switch back to the "live" item (fire-and-forget)
    /// and tell the user.</summary>
    private void ForceLiveAfterFailedHandoff(string observedItem)
    {
        _snippetLiveRecoveryIssued = true;
        _ = _live.SendSwitchCommandAsync("live", _settings.Instance, "snippet:handoff-failed");
        DisplayChanged?.Invoke(new SnippetDisplay("HANDOFF FAILED", "warn",
            $"Wowza didn't accept the clip (showing \"{observedItem}\") — forced back to live. " +
            "Still broadcasting the snippet — press Return to Live when done, or Stop to end the broadcast.", false));
        _setStatus($"Bespoke handoff failed (Wowza showed \"{observedItem}\") — forced back to live.");
    }

    /// <summary>Wowza reports our snippet playing - end the broadcast, then let the user save the recording
    /// before the popup closes after <see cref="SnippetPostSwitchWindow"/>.</summary>
    private async Task OnSnippetSwitchConfirmedAsync()
    {
        var token = _snippetSessionToken;
        var confirmedClip = _snippetTargetClip!;
        // Finished is set before awaiting EndAsync so repeated confirmations no longer match the
        // Switching checks.
        _snippetPhase = SnippetPhase.Finished;
        _snippetTargetClip = null;
        _snippetRecordTimer?.Dispose();
        DisplayChanged?.Invoke(new SnippetDisplay("SWITCHED", "accent", "Stopping the live broadcast…", false));

        await _broadcast.EndAsync(false);
        // The user may have closed the popup while the broadcast ended; the later messages then
        // must not show.
        if (token != _snippetSessionToken) { return; }

        DisplayChanged?.Invoke(new SnippetDisplay("SWITCHED", "accent", "Broadcast ended. Save the recording below, or Finish — closes automatically in 15s.", false));
        CancelTextChanged?.Invoke("Finished");
        _setStatus($"Switched to {confirmedClip} — broadcast ended.");

        await Task.Delay(SnippetPostSwitchWindow);
        FinishSnippetSession(token);
    }

    /// <summary>Just closes the popup - the broadcast and the graph's snippet playback were already ended by the
    /// path that set <see cref="SnippetPhase.Finished"/>.</summary>
    private void FinishSnippetSession(int token)
    {
        if (token != _snippetSessionToken || _snippetPhase != SnippetPhase.Finished) { return; }
        // The token bump also cancels the pending delayed close when Finish was pressed by hand.
        _snippetSessionToken++; // make any still-pending timer callback no-op
        _snippetPhase = SnippetPhase.None;
        _snippetRecordedPcm = null;
        Closed?.Invoke(true);
        Changed?.Invoke();
    }

    /// <summary>X / Escape / Cancel. After <see cref="SnippetPhase.Finished"/> this just closes the popup;
    /// before that it is a full <see cref="Abort"/>.</summary>
    public void Cancel()
    {
        if (_snippetPhase == SnippetPhase.Finished)
        {
            // After Finished the broadcast has already ended, so only the popup closes and no
            // switch or status change is made.
            FinishSnippetSession(_snippetSessionToken);
            return;
        }
        Abort(closePopup: false);
    }

    public byte[]? GetRecordedSnippetWav()
    {
        var pcm = _snippetRecordedPcm;
        // Null when nothing was recorded or the session was reset; otherwise the stored PCM
        // wrapped as a WAV at the captured rate.
        return pcm is { Length: > 0 } ? WavUtil.BuildWavFile(pcm, _snippetSampleRate) : null;
    }

    public string SuggestedFileName => $"snippet-{_settings.Instance}-{DateTime.Now:yyyyMMdd-HHmmss}.wav";

    public void Abort(bool closePopup)
    {
        if (_snippetPhase == SnippetPhase.None) { return; }
        _broadcast.LogAction($"snippet ended or cancelled (was {_snippetPhase})");
        // Invalidates every pending timer callback, switch timeout and awaited continuation from
        // this session.
        _snippetSessionToken++;
        _snippetPhase = SnippetPhase.None;
        _snippetTargetClip = null;
        _snippetRecordTimer?.Dispose();
        _snippetRecordTimer = null;
        lock (_snippetLock) { _snippetPcm = null; } // a still-running OnPcm tap must not keep writing into this buffer
        _snippetRecordedPcm = null;
        // Restores the mic and crowd gains from the broadcast so the graph leaves snippet playback
        // at current levels.
        _broadcast.Graph?.ExitSnippetPlayback(_broadcast.MicGain, _broadcast.CrowdGain);
        Closed?.Invoke(closePopup);
        Changed?.Invoke();
        _setStatus("Snippet cancelled — back to live.");
    }

    /// <summary>How long to wait for Wowza to confirm the switch before telling the user.</summary>
    private static readonly TimeSpan SnippetSwitchTimeout = TimeSpan.FromSeconds(20);

    /// <summary>How long after a confirmed switch the operator can still save the recording before the popup
    /// closes automatically.</summary>
    private static readonly TimeSpan SnippetPostSwitchWindow = TimeSpan.FromSeconds(15);
}
