using System.Diagnostics;
using SolnoNix.Encoder.Core.Broadcast;
using SolnoNix.Encoder.Core.Hub;
using SolnoNix.Encoder.Core.Snippet;
using SolnoNix.Shared.ViewModels;
using Xunit;

namespace SolnoNix.Encoder.Tests;

/// <summary>The rules the jobs rest on: the connection verdict, which clips a level shows, the card's status and the snippet's clip name.</summary>
public sealed class RuleTests
{
    [Fact]
    public void ConnectionCheckRanksFailuresBeforeTimings()
    {
        // With no answers at all, the verdict is err and no bit rate is recommended.
        Assert.Equal(("err", (int?)null), Verdict(null, null));
        // Two failed attempts are err even when every answer is fast.
        Assert.Equal(("err", (int?)64), Verdict(null, null, 5, 5));
        // One failure among four fast answers lowers the verdict to warn, with 64 kbps
        // recommended.
        Assert.Equal(("warn", (int?)64), Verdict(null, 5, 5, 5));
        // Two fast answers and one 400 ms answer still give warn.
        Assert.Equal(("warn", (int?)64), Verdict(5, 5, 400));
        // Every answer at 310 ms is err even though none failed.
        Assert.Equal(("err", (int?)64), Verdict(310, 310, 310));
        // The upper middle of an even count is the median: 90, under the 120 ms warning.
        var good = ConnectionCheck.Evaluate([40, 60, 90, 200]);
        Assert.Equal("ok", good.Severity);
        // The summary gives the median as typical and the slowest answer, here 200 ms, as worst.
        Assert.StartsWith("Reached the server: 90 ms typical, 200 ms worst", good.Summary);

        static (string, int?) Verdict(params double?[] rtt)
        {
            var result = ConnectionCheck.Evaluate(rtt);
            return (result.Severity, result.RecommendedKbps);
        }
    }

    [Fact]
    public void QualitySuggestionStepsDownAfterTroubleAndUpOnlyAfterALongCleanSession()
    {
        var t0 = DateTime.UtcNow;
        QualitySuggestion? After(int kbps, TimeSpan length, double speed, int reconnects = 0)
        {
            var tracker = new SessionQualityTracker();
            tracker.Start(t0, kbps);
            for (int i = 0; i < reconnects; i++) tracker.OnReconnect();
            tracker.OnProgress(t0 + length / 2, 1.0);
            tracker.OnProgress(t0 + length, speed);
            return tracker.Evaluate();
        }

        // One reconnect during a five-minute session at 96 kbps steps the suggestion down to 64.
        Assert.Equal(64, After(96, TimeSpan.FromMinutes(5), 1.0, reconnects: 1)?.NewKbps);
        // At 64 kbps, trouble still yields a suggestion, but without a new rate.
        var lowest = After(64, TimeSpan.FromMinutes(5), 0.5);
        Assert.NotNull(lowest);
        Assert.Null(lowest.NewKbps);
        // Three clean minutes at 96 step the rate up to 128, while one clean minute gives no
        // suggestion at all.
        Assert.Equal(128, After(96, TimeSpan.FromMinutes(3), 1.0)?.NewKbps);
        Assert.Null(After(96, TimeSpan.FromMinutes(1), 1.0));
        // A clean session at 160 gives no suggestion.
        Assert.Null(After(160, TimeSpan.FromMinutes(3), 1.0));
    }

    [Fact]
    public void SwitchLevelsWidenFromThePublishingPointToTheWholeApp()
    {
        HoldingClipViewModel Clip(string name, int pubPoint = 0, int sport = 0, int language = 0, int app = 1, bool test = false) =>
            new() { Name = name, PublishingPointId = pubPoint, SportId = sport, LanguageId = language, StreamingAppId = app, IsTest = test };
        HoldingClipViewModel[] clips =
        [
            Clip("own", pubPoint: 7), Clip("sport-language", sport: 2, language: 3), Clip("sport", sport: 2, language: 9),
            Clip("other", sport: 5), Clip("other-app", pubPoint: 7, app: 4), Clip("any-app", pubPoint: 7, app: 0), Clip("test", pubPoint: 7, test: true), Clip(""),
        ];
        string[] At(int level, bool test = false) =>
            ClipLogic.VisibleAt(level, clips, streamingAppId: 1, sportId: 2, languageId: 3, pubPointId: 7, test).Select(c => c.Name).ToArray();

        // "other-app" (app 4) never shows, the unnamed clip never shows, and "test" shows only
        // when test clips are asked for.
        Assert.Equal(["own", "any-app"], At(0));
        Assert.Equal(["own", "sport-language", "any-app"], At(1));
        Assert.Equal(["own", "sport-language", "sport", "any-app"], At(2));
        Assert.Equal(["own", "sport-language", "sport", "other", "any-app"], At(3));
        Assert.Equal(["own", "any-app", "test"], At(0, test: true));
    }

    [Fact]
    public void StreamStatusFollowsRunningConnectionAndTheItemPlayed()
    {
        var now = DateTime.UtcNow;
        // When not running, the status depends on the start time: five minutes ago gives NOT
        // STARTED as err, and an hour ahead gives SCHEDULED.
        Assert.Equal(("NOT STARTED", "err"), ClipLogic.StreamStatus(false, false, null, null, null, 0, now.AddMinutes(-5), null));
        Assert.Equal(("SCHEDULED", "normal"), ClipLogic.StreamStatus(false, false, null, null, null, 0, now.AddHours(1), null));
        // Running without a connection waits for the encoder.
        Assert.Equal(("WAITING FOR ENCODER", "warn"), ClipLogic.StreamStatus(true, false, "live", null, null, 0, null, null));
        // With "live" as the third argument and "clip" as the fourth, the status is SWITCHING TO
        // clip even though aac audio at 96000 is present.
        Assert.Equal(("SWITCHING TO clip", "warn"), ClipLogic.StreamStatus(true, true, "live", "clip", "aac", 96000, null, null));
        // With "live" in both places and no codec or rate, the stream is live with no audio.
        Assert.Equal(("LIVE — NO AUDIO", "warn"), ClipLogic.StreamStatus(true, true, "live", "live", null, 0, null, null));
        // With a clip as the third argument, the stream is holding on it.
        Assert.Equal(("HOLDING: clip", "accent"), ClipLogic.StreamStatus(true, true, "clip", null, null, 0, null, null));
    }

    [Fact]
    public void AutoChannelsDropAQuietChannelOnlyAfterFiveSecondsOfSignalElsewhere()
    {
        var auto = new Core.Audio.AutoChannelSelector(3);
        // -10 dB, -30 dB (inside the 25 dB window) and -40 dB (outside it).
        double[] speech = [0.316, 0.0316, 0.01];
        // Four one-second observations make four seconds of signal elsewhere, under five, so all
        // three channels stay active.
        for (int i = 0; i < 4; i++) auto.Observe(speech, 1);
        Assert.Equal(3, auto.ActiveCount);
        // A silent bus is no evidence against any channel.
        for (int i = 0; i < 10; i++) auto.Observe([0, 0, 0], 1);
        Assert.True(auto.IsActive(2));
        // This fifth second of signal drops channel 2, which sits 30 dB below the loudest channel
        // and outside the 25 dB window.
        auto.Observe(speech, 1);
        Assert.Equal([true, true, false], Enumerable.Range(0, 3).Select(auto.IsActive));
        // Any signal brings it back at once.
        auto.Observe([0.316, 0, 0.1], 0.1);
        Assert.True(auto.IsActive(2));
    }

    [Fact]
    public async Task TheAudioGraphReportsAMuteInputSurvivesAFailedStartAndACrowdSwapMidRead()
    {
        var capture = new FailingOnceCapture();
        var graph = new Core.Audio.BroadcastAudioGraph(capture, 48000);
        var buffers = 0;
        graph.PcmAvailable += (_, _) => buffers++;
        // The first Start throws from the capture; the second must succeed on the same graph.
        Assert.Throws<InvalidOperationException>(() => graph.Start(0, -1, [], 1, 1));
        graph.Start(0, -1, [], 1, 1);
        Assert.NotNull(graph.Health.Describe());
        // Before any audio arrives, the graph's health already reports a problem.
        Assert.NotNull(graph.Health.Problem);
        // One delivered buffer of 960 bytes raises PcmAvailable once.
        capture.Deliver(new byte[960]);
        Assert.Equal(1, buffers);

        // A shorter bed swapped in while the mixer reads must not leave it reading past the end.
        var bed = new Core.Audio.CrowdBedProvider(new float[48000], 48000);
        var clock = Stopwatch.StartNew();
        // For one second, the reader reads 4800 samples (0.1 s) at a time.
        var reading = Task.Run(() => { var buffer = new float[4800]; while (clock.ElapsedMilliseconds < 1000) bed.Read(buffer, 0, buffer.Length); });
        float[] longBed = new float[48000], shortBed = new float[10];
        // The long and short beds are swapped back and forth until the reader stops; any exception
        // from Read comes out of the await below.
        while (!reading.IsCompleted) { bed.SetData(longBed); Thread.SpinWait(1000); bed.SetData(shortBed); Thread.SpinWait(1000); }
        await reading;
    }

    sealed class FailingOnceCapture : Core.Platform.IAudioCapture
    {
        bool _failed;
        public event Action<byte[], int>? DataAvailable;
        /// <summary>
        /// The assignment inside the condition sets _failed, so only the first Start throws.
        /// </summary>
        public void Start(int deviceId, int channel, int sampleRate) { if (!_failed && (_failed = true)) throw new InvalidOperationException("device busy"); }
        public void Deliver(byte[] pcm) => DataAvailable?.Invoke(pcm, pcm.Length);
        public void Stop() { }
        public void Dispose() { }
    }

    [Fact]
    public void LegacyFilesMoveOrCopyOnlyWhenTheNewFileIsMissing()
    {
        var dir = Directory.CreateTempSubdirectory("solnonix-legacy-").FullName;
        string Old(string name) { var path = Path.Combine(dir, "old-" + name); File.WriteAllText(path, "old"); return path; }
        string New(string name) => Path.Combine(dir, "new", name);

        var moved = Old("settings");
        Core.Settings.LegacyFiles.MigrateIfMissing(moved, New("settings"));
        // By default the old file is moved: it is gone, and the new file has its content.
        Assert.Equal((false, "old"), (File.Exists(moved), File.ReadAllText(New("settings"))));

        var copied = Old("session");
        Core.Settings.LegacyFiles.MigrateIfMissing(copied, New("session"), keepOriginal: true);
        // With keepOriginal, the file is copied and both exist.
        Assert.True(File.Exists(copied) && File.Exists(New("session")));

        var stale = Old("key");
        File.WriteAllText(New("key"), "current");
        Core.Settings.LegacyFiles.MigrateIfMissing(stale, New("key"));
        // An existing new file is left as it is, and the old file stays too.
        Assert.Equal((true, "current"), (File.Exists(stale), File.ReadAllText(New("key"))));
    }

    [Fact]
    public void SnippetClipNameTakesTheInstanceNumberOnlyFromAPlainSuffix()
    {
        // A plain number after the last dash becomes the clip's number: "cam-2" gives
        // "cam-bespoke2".
        Assert.Equal("cam-bespoke2", BespokeUploader.BuildBespokeHoldingClipName("cam-2"));
        // With no plain number after the dash, the whole name is kept and "-bespoke" is added.
        Assert.Equal("cam-x-bespoke", BespokeUploader.BuildBespokeHoldingClipName("cam-x"));
        // The number is taken even when nothing comes before the dash.
        Assert.Equal("-2-bespoke", BespokeUploader.BuildBespokeHoldingClipName("-2"));
        // An empty suffix counts as no number, so the whole name is kept.
        Assert.Equal("cam--bespoke", BespokeUploader.BuildBespokeHoldingClipName("cam-"));
    }
}
