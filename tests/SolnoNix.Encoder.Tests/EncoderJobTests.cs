using System.Diagnostics;
using SolnoNix.Encoder.Core.Broadcast;
using Xunit;

namespace SolnoNix.Encoder.Tests;

/// <summary>The jobs end to end: the encoder as App joins it, against the stand-in servers.</summary>
[Collection("stand-ins")]
public sealed class EncoderJobTests(StandInsFixture standIns)
{
    [Fact]
    public async Task SignInListsInstancesIsRestoredOnTheNextStartAndSignsOut()
    {
        var first = standIns.NewEncoder("restore");
        first.Initialize();
        await first.LoginAsync();
        Assert.True(first.Auth.IsLoggedIn);
        Assert.NotEmpty(first.Live.Instances);
        // The first encoder shuts down before the second one opens the same folder.
        first.Shutdown();

        // The next start presents the stored refresh token, which the first run has rotated.
        var next = standIns.NewEncoder("restore");
        next.Initialize();
        // This encoder never calls LoginAsync; it counts as signed in only because of what the
        // first run stored.
        Assert.True(next.Auth.IsLoggedIn);
        Assert.NotNull(await next.Auth.GetAccessTokenAsync());

        await next.LogoutAsync();
        Assert.False(next.Auth.IsLoggedIn);
        // Signing out removes the session file and sends the browser to the end-session endpoint,
        // which the stub launcher records in BrowserLog.
        Assert.False(File.Exists(Path.Combine(standIns.Root, "restore", "session")));
        Assert.Contains("/connect/endsession", File.ReadAllText(standIns.BrowserLog));
    }

    [Fact]
    public async Task CrowdBedsSyncIntoTheCacheAndTheChoiceIsRestoredPerInstanceOnTheNextStart()
    {
        var first = standIns.NewEncoder("crowd");
        IReadOnlyList<Core.Audio.CrowdBedEntry>? synced = null;
        // The handler is attached before Initialize so that the sync during sign-in is captured.
        first.CrowdBedsChanged += beds => synced = beds;
        first.Initialize();
        await first.LoginAsync();
        Assert.NotNull(synced);
        Assert.NotEmpty(synced);
        // Every synced bed must already point to a file on disk, which is how the cache is
        // checked.
        Assert.All(synced, bed => Assert.True(File.Exists(bed.Path), bed.Path));
        var instance = first.Live.Instances[0].Instance;
        first.Broadcast.RememberCrowdBed(instance, synced[^1].Key!);

        // This encoder is neither initialized nor signed in, so the saved choice and the cached
        // list can come only from the files on disk.
        var next = standIns.NewEncoder("crowd");
        Assert.Equal(synced[^1].Key, next.Broadcast.SavedCrowdBedFor(instance));
        Assert.Equal(synced.Select(b => b.Key), next.CrowdBeds.LoadCached().Select(b => b.Key));
    }

    [Fact]
    public async Task BroadcastSendsTheChosenInputToTheOriginStopEndsItAndTheNextStartRestoresIt()
    {
        var encoder = standIns.NewEncoder("broadcast");
        var status = "";
        encoder.StatusChanged += text => status = text;
        encoder.Initialize();
        await encoder.LoginAsync();
        encoder.SelectInstance(encoder.Live.Instances[0].Instance);
        // The four-channel stand-in mixer, its third channel, at 128 kbps and 48 kHz.
        encoder.SelectInputDevice(1);
        encoder.SelectInputChannel(2);
        encoder.Broadcast.BitRateKbps = 128;
        encoder.Broadcast.SampleRate = 48000;
        await encoder.BroadcastAsync();
        Assert.True(encoder.Broadcast.IsBroadcasting, status);

        var clock = Stopwatch.StartNew();
        FileInfo? recording = null;
        // The loop ends once the first recording passes 8000 bytes, or after 20 seconds; null
        // recording counts as not yet there.
        while (clock.Elapsed < TimeSpan.FromSeconds(20) && !(recording?.Length > 8000))
        {
            await Task.Delay(250);
            recording = Directory.Exists(standIns.Host.RecordingsDirectory)
                ? new DirectoryInfo(standIns.Host.RecordingsDirectory).GetFiles().FirstOrDefault() : null;
            // FileInfo keeps the length it had when created, so Refresh re-reads it before the
            // next check.
            recording?.Refresh();
        }
        // Stopping comes before the assertions, so a failing check still ends the broadcast first.
        await encoder.StopAsync();

        Assert.True(recording?.Length > 8000, "the origin recorded no audio");
        Assert.False(encoder.Broadcast.IsBroadcasting);
        // The stop is written to the broadcast log in the encoder's own logs folder.
        Assert.Contains("Broadcast stopped", File.ReadAllText(Path.Combine(standIns.Root, "broadcast", "logs", BroadcastLog.FileName)));

        // The next start restores the input and the rates.
        var next = standIns.NewEncoder("broadcast");
        Assert.Equal("Stand-in mixer", next.Settings.DeviceName);
        Assert.Equal(2, next.SelectedInputChannel);
        Assert.Equal((128, 48000), (next.Broadcast.BitRateKbps, next.Broadcast.SampleRate));

        // Without ffmpeg the start fails, and the input it opened is released with it.
        var noFfmpeg = standIns.NewEncoder("no-ffmpeg", ffmpeg: Path.Combine(standIns.Root, "no-ffmpeg"));
        noFfmpeg.Initialize();
        await noFfmpeg.LoginAsync();
        noFfmpeg.SelectInstance(noFfmpeg.Live.Instances[0].Instance);
        noFfmpeg.SelectInputDevice(0);
        await noFfmpeg.BroadcastAsync();
        Assert.False(noFfmpeg.Broadcast.IsBroadcasting);
        // A null Graph shows that the audio input opened for the failed start was released.
        Assert.Null(noFfmpeg.Broadcast.Graph);
    }

    [Fact]
    public async Task SnippetUploadsAndTheStreamSwitchesToItsHoldingClip()
    {
        var encoder = standIns.NewEncoder("snippet");
        var titles = new List<string>();
        encoder.Snippet.DisplayChanged += d => titles.Add(d.Title);
        encoder.Initialize();
        await encoder.LoginAsync();
        var instance = encoder.Live.Instances[0].Instance;
        encoder.SelectInstance(instance);
        encoder.SelectInputDevice(0);
        // The instance is started and switched to "live" before broadcasting, so the snippet has a
        // live stream to switch away from.
        await encoder.Live.StartInstanceAsync();
        await encoder.Live.SwitchToAsync("live");
        await encoder.BroadcastAsync();
        await Task.Delay(1500);
        encoder.Snippet.StartRecording();
        await Task.Delay(1500);
        await encoder.Snippet.StopRecordingAsync();

        var clock = Stopwatch.StartNew();
        // The wait also ends on "SNIPPET ENDED", so a failed snippet doesn't use the full 20
        // seconds; the assertion below then requires "SWITCHED".
        while (clock.Elapsed < TimeSpan.FromSeconds(20) && !titles.Contains("SWITCHED") && !titles.Contains("SNIPPET ENDED"))
            await Task.Delay(250);
        await encoder.StopAsync();

        Assert.Contains("SWITCHED", titles);
        // After switching, the stream must be playing the snippet's holding clip.
        Assert.Equal("example-bespoke1", encoder.Live.CurrentPlayback?.CurrentItem);
    }

    [Fact]
    public async Task RemoteGainCommandsApplyClampedToThisInstanceOnly()
    {
        var encoder = standIns.NewEncoder("gain");
        encoder.Initialize();
        await encoder.LoginAsync();
        // Choosing a point other than the one selected on connect makes it the encoder's own.
        var instance = encoder.Live.Instances.First(i => i.Instance != encoder.Live.SelectedInstance && i.Instance != "radio-1").Instance;
        encoder.SelectInstance(instance);
        var applied = new TaskCompletionSource();
        // The completion source is set on the first GainsChanged and ignores any later ones.
        encoder.Broadcast.GainsChanged += () => applied.TrySetResult();

        // This gain goes to radio-1, which the test never selects; if the encoder applied it,
        // GainsChanged would fire with 0.1 and the mic assertion would fail.
        await standIns.Host.State.SendGainAsync("radio-1", 0.1f, 0.1f, null);
        // A mic gain of 9 is out of range and must be clamped to GainMax; the crowd gain of 0.4
        // must pass unchanged.
        await standIns.Host.State.SendGainAsync(instance, 9f, 0.4f, null);
        await applied.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The gains are compared to three decimal places.
        Assert.Equal(BroadcastController.GainMax, encoder.Broadcast.MicGain, 3);
        Assert.Equal(0.4f, encoder.Broadcast.CrowdGain, 3);
    }

    [Fact]
    public async Task ADevRunShowsDevBuildNeverTakesBetaAndDoesNotRestart()
    {
        var encoder = standIns.NewEncoder("updates");
        string? version = null;
        encoder.Updates.VersionTextChanged += (text, _) => version = text;
        // The update check runs without Initialize or sign-in.
        await encoder.Updates.CheckAsync();
        encoder.SetInstallBetaVersions(true);

        Assert.Equal("dev build", version);
        Assert.False(encoder.InstallBetaVersions);
        // RestartToUpdate returns false, so a dev run never restarts.
        Assert.False(encoder.RestartToUpdate());
    }

    [Fact]
    public async Task TheWindowsViewModelAppliesASuggestionCopiesDiagnosticsAndOpensTheLogFolder()
    {
        var encoder = standIns.NewEncoder("window");
        var browser = new Stubs.Platform.StubBrowserLauncher();
        var model = new Desktop.ViewModels.MainViewModel(encoder, browser);
        // The copy handler is attached after Activate but before any command runs.
        model.Activate();
        string? copied = null;
        model.CopyToClipboardRequested += report => copied = report;

        model.Suggestion = new QualitySuggestion(64, "Try 64 kbps next time.");
        // Applying the suggestion moves its 64 kbps into the broadcast settings and clears
        // Suggestion.
        model.ApplySuggestionCommand.Execute(null);
        await model.CopyDiagnosticsCommand.ExecuteAsync(null);
        model.ShowBroadcastLogCommand.Execute(null);

        Assert.Null(model.Suggestion);
        Assert.Equal(64, encoder.Broadcast.BitRateKbps);
        Assert.Contains("Bit rate", copied);
        // Opening the log folder goes through a browser launcher, so the folder's path must appear
        // in BrowserLog.
        Assert.Contains(encoder.Broadcast.LogFolder, File.ReadAllText(standIns.BrowserLog));
    }

    [Fact]
    public void TheInputPickerFiltersLoopbackAndMapsChannelChoicesOntoTheEngine()
    {
        var encoder = standIns.NewEncoder("input");
        var model = new Desktop.ViewModels.MainViewModel(encoder, new Stubs.Platform.StubBrowserLauncher());
        // Loopback devices are hidden until ShowLoopbackDevices is turned on.
        Assert.DoesNotContain(model.InputDevices, d => d.IsLoopback);

        // A device of several inputs starts on auto; turning auto off sends the chosen input.
        model.SelectedInputDevice = model.InputDevices.Single(d => d.Channels == 4);
        // Four inputs give five choices; while auto is on, the engine's selected channel is -2.
        Assert.Equal((5, -2), (model.InputChannels.Count, encoder.SelectedInputChannel));
        model.AutoSelectInput = false;
        // "Input 3" maps to zero-based channel 2.
        model.SelectedInputChannel = model.InputChannels.Single(c => c.Label == "Input 3");
        Assert.Equal(2, encoder.SelectedInputChannel);

        model.ShowLoopbackDevices = true;
        // The loopback device can be selected only after loopback devices are shown.
        model.SelectedInputDevice = model.InputDevices.Single(d => d.IsLoopback);
        // Hiding loopback devices again moves off the hidden one, to a single input, which is always mixed.
        model.ShowLoopbackDevices = false;
        Assert.Equal((1, -1), (model.SelectedInputDevice!.Channels, encoder.SelectedInputChannel));
    }

    [Fact]
    public async Task ConnectionCheckReachesTheOriginAndReportsWhenNothingListens()
    {
        // The check connects to the origin's real port and must report ok.
        var reached = await ConnectionCheck.RunAsync(attempts: 2, host: "127.0.0.1", port: standIns.Host.RtmpPort);
        Assert.Equal("ok", reached.Severity);

        // The test expects nothing to listen on port 9, so both attempts fail and the verdict is
        // err.
        var failed = await ConnectionCheck.RunAsync(attempts: 2, host: "127.0.0.1", port: 9);
        Assert.Equal("err", failed.Severity);
        Assert.StartsWith("Couldn't reach the streaming server", failed.Summary);
    }
}
