/*
 * Stands in for the streaming platform's live state behind the API's stream hub: which publishing
 * points run, what each plays (live input or a holding clip), whether the RTMP origin currently
 * receives its encoder, the holding clips and what's on. Every change is pushed to the hub clients
 * granted that publishing point. The staff-side actions (gain command, stop publisher, what's-on
 * change, switching) are public methods here, driven by the operator console or by tests.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR;
using SolnoNix.Shared.Helpers;
using SolnoNix.Shared.ViewModels;

namespace SolnoNix.Stubs.Servers;

public sealed class StandInState
{
    /// <summary>What a started publishing point plays until told otherwise.</summary>
    public const string DefaultItem = "live";

    readonly Lock _gate = new();
    readonly Action<string> _log;
    readonly Dictionary<string, int> _originConnections = new();
    readonly Dictionary<string, string> _clipFiles = new();
    readonly Dictionary<string, PublisherTelemetryUpdate> _telemetry = new();

    internal StandInState(StandInSettings settings, string dataDirectory, string ffmpeg, Action<string> log)
    {
        Settings = settings;
        DataDirectory = dataDirectory;
        Ffmpeg = ffmpeg;
        _log = log;
        CrowdBeds = new CrowdBedStore(this);
    }

    public StandInSettings Settings { get; }
    public string DataDirectory { get; }
    public string Ffmpeg { get; }
    public CrowdBedStore CrowdBeds { get; }
    public UploadStore Uploads { get; } = new();
    internal IHubContext<StreamHub>? Hub { get; set; }

    public void Log(string line) => _log(line);

    /// <summary>Hub connections join one group per publishing point they are granted.</summary>
    internal static string Group(string instance) => "pp:" + instance;

    public PublishingPointViewModel? Find(string instance) =>
        Settings.PublishingPoints.FirstOrDefault(p => p.Instance == instance);

    public IEnumerable<PublishingPointViewModel> Granted(StreamGrants grants) =>
        Settings.PublishingPoints.Where(p => grants.Grants(p.Id, p.StreamingAppId, p.Instance));

    /// <summary>The hub's snapshot, cut down to the publishing points the grants cover.</summary>
    public InitialStateViewModel InitialState(StreamGrants grants)
    {
        lock (_gate)
        {
            var points = Granted(grants).ToArray();
            var ids = points.Select(p => p.Id).ToHashSet();
            var apps = points.Select(p => p.StreamingAppId).ToHashSet();
            return new InitialStateViewModel(
                points,
                Settings.WhatsOn.Where(w => ids.Contains(w.Id)).ToArray(),
                Settings.HoldingClips.Where(c => c.PublishingPointId == 0 ? c.StreamingAppId == 0 || apps.Contains(c.StreamingAppId) : ids.Contains(c.PublishingPointId)).ToArray(),
                points.Select(Metrics).ToArray(),
                points.Select(Playback).ToArray(),
                DateTime.UtcNow);
        }
    }

    /// <summary>
    /// A player command for one publishing point: "start", "stop", "live" or a holding clip name.
    /// Returns the reason it was refused (sent back as danger feedback), or null once applied and
    /// pushed. Null grants means a staff member, who may switch any publishing point.
    /// </summary>
    public async Task<string?> SendCommandAsync(string command, string instance, string? reason, StreamGrants? grants, string who)
    {
        PublishingPointViewModel? p = Find(instance);
        if (p is null || (grants is not null && !grants.Grants(p.Id, p.StreamingAppId, p.Instance)))
            return $"There is no publishing point '{instance}' you can control.";
        lock (_gate)
        {
            switch (command)
            {
                case "start":
                    p.IsRunning = true;
                    p.CurrentItem = p.RequestedItem = DefaultItem;
                    break;
                case "stop":
                    p.IsRunning = false;
                    p.CurrentItem = p.RequestedItem = null;
                    break;
                default:
                    if (!p.IsRunning) return $"{instance} isn't running — start it first.";
                    if (command != "live" && !Settings.HoldingClips.Any(c => c.Name == command && Fits(c, p)))
                        return $"There is no holding clip '{command}' for {instance}.";
                    p.CurrentItem = p.RequestedItem = command;
                    break;
            }
            p.LastUpdate = DateTime.UtcNow;
        }
        Log($"hub: {who} sent '{command}' for {instance}" + (reason is null ? "" : $" ({reason})"));
        await PushAsync(p);
        return null;
    }

    static bool Fits(HoldingClipViewModel c, PublishingPointViewModel p) =>
        (c.StreamingAppId == 0 || c.StreamingAppId == p.StreamingAppId) && (c.PublishingPointId == 0 || c.PublishingPointId == p.Id);

    /// <summary>Staff changed the encoder's gains (null leaves one as it is).</summary>
    public Task SendGainAsync(string instance, float? micGain, float? crowdGain, string? crowdBedName)
    {
        Require(instance);
        Log($"operator: gain for {instance}: mic {micGain?.ToString() ?? "-"}, crowd {crowdGain?.ToString() ?? "-"}, bed {crowdBedName ?? "-"}");
        return ToGroup(instance, "GainCommand", new GainCommand(instance, micGain, crowdGain, crowdBedName));
    }

    /// <summary>Staff told the encoder publishing to this point to stop.</summary>
    public Task StopPublisherAsync(string instance)
    {
        Require(instance);
        Log($"operator: stop publisher on {instance}");
        return ToGroup(instance, "StopPublisher", instance);
    }

    /// <summary>Staff rescheduled what's on a publishing point: the title, from now for two hours.</summary>
    public Task SetWhatsOnAsync(string instance, string title)
    {
        var p = Require(instance);
        WhatsOnViewModel entry;
        lock (_gate)
        {
            var old = Settings.WhatsOn.FirstOrDefault(w => w.Id == p.Id);
            entry = new WhatsOnViewModel
            {
                Id = p.Id, BroadcastTitle = title, BroadcastLanguage = old?.BroadcastLanguage ?? "English",
                BroadcastTime = DateTime.UtcNow, BroadcastEnd = DateTime.UtcNow.AddHours(2), BroadcastDescription = old?.BroadcastDescription,
                AppId = p.StreamingAppId, SportId = old?.SportId ?? 0, LanguageId = old?.LanguageId ?? 0,
            };
            Settings.WhatsOn.RemoveAll(w => w.Id == p.Id);
            Settings.WhatsOn.Add(entry);
        }
        Log($"operator: what's on {instance} is now '{title}'");
        return ToGroup(instance, "ReturnWhatsOn", entry);
    }

    /// <summary>A new (or re-made) holding clip, e.g. a transcoded bespoke; file is what it plays.</summary>
    public Task AddHoldingClipAsync(HoldingClipViewModel clip, string? file)
    {
        var p = Settings.PublishingPoints.FirstOrDefault(x => x.Id == clip.PublishingPointId);
        lock (_gate)
        {
            Settings.HoldingClips.RemoveAll(c => c.Name == clip.Name);
            Settings.HoldingClips.Add(clip);
            if (file is not null) _clipFiles[clip.Name] = file;
        }
        Log($"holding clip '{clip.Name}' is available");
        return p is null ? Hub?.Clients.All.SendAsync("ReturnHoldingClip", clip) ?? Task.CompletedTask
                         : ToGroup(p.Instance, "ReturnHoldingClip", clip);
    }

    /// <summary>The RTMP origin started or stopped receiving a stream for an instance.</summary>
    internal Task SetOriginInputAsync(string instance, bool receiving)
    {
        var p = Find(instance);
        lock (_gate)
        {
            int count = _originConnections.GetValueOrDefault(instance) + (receiving ? 1 : -1);
            _originConnections[instance] = count;
            if (p is null) return Task.CompletedTask;
            p.IsConnected = count > 0;
            if (!p.IsConnected) (p.CodecName, p.BitRate, p.SampleRate) = (null, 0, 0);
            p.LastUpdate = DateTime.UtcNow;
        }
        return PushAsync(p);
    }

    /// <summary>The origin learned the received stream's audio format (e.g. "aac", 96000 bps, 48000 Hz).</summary>
    internal Task SetOriginFormatAsync(string instance, string codec, int bitRate, int sampleRate)
    {
        var p = Find(instance);
        if (p is null) return Task.CompletedTask;
        lock (_gate) (p.CodecName, p.BitRate, p.SampleRate) = ("CODEC_AUDIO_" + codec.ToUpperInvariant(), bitRate, sampleRate);
        return PushAsync(p);
    }

    /// <summary>Whether the origin currently receives a stream for the instance.</summary>
    public bool IsReceiving(string instance)
    {
        lock (_gate) return _originConnections.GetValueOrDefault(instance) > 0;
    }

    public void StoreTelemetry(PublisherTelemetryUpdate update)
    {
        PublisherTelemetryUpdate? previous;
        lock (_gate)
        {
            previous = _telemetry.GetValueOrDefault(update.PublishingPoint);
            _telemetry[update.PublishingPoint] = update;
        }
        // Pushes come every few seconds; only a change of source or health is worth a line.
        if (previous?.Source != update.Source || previous?.IsStruggling != update.IsStruggling)
            Log($"telemetry {update.PublishingPoint}: {update.Source}, {update.BitrateBps?.ToString("0") ?? "-"} bps, mic {update.MicLevelDb?.ToString("0.0") ?? "-"} dB" +
                (update.IsStruggling ? $", struggling: {update.StrugglingReason}" : ""));
    }

    public PublisherTelemetryUpdate? LatestTelemetry(string instance)
    {
        lock (_gate) return _telemetry.GetValueOrDefault(instance);
    }

    /// <summary>Runs ffmpeg to completion; returns its error output when it fails, else null.</summary>
    internal async Task<string?> RunFfmpegAsync(params string[] arguments)
    {
        var start = new ProcessStartInfo(Ffmpeg) { RedirectStandardError = true };
        foreach (var a in (string[])["-hide_banner", "-nostdin", "-loglevel", "error", "-y", .. arguments]) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        string errors = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return process.ExitCode == 0 ? null : errors.Trim();
    }

    PublishingPointViewModel Require(string instance) =>
        Find(instance) ?? throw new ArgumentException($"Unknown publishing point '{instance}'.");

    Task ToGroup(string instance, string method, object message) =>
        Hub?.Clients.Group(Group(instance)).SendAsync(method, message) ?? Task.CompletedTask;

    Task PushAsync(PublishingPointViewModel p)
    {
        PlaybackStateUpdate playback;
        StreamMetricsUpdate metrics;
        lock (_gate) (playback, metrics) = (Playback(p), Metrics(p));
        return Task.WhenAll(ToGroup(p.Instance, "PlaybackStateUpdate", playback), ToGroup(p.Instance, "StreamUpdate", metrics));
    }

    PlaybackStateUpdate Playback(PublishingPointViewModel p) => new(
        p.Instance, p.CurrentItem, p.RequestedItem, DefaultItem,
        p.CurrentItem is null ? null : _clipFiles.GetValueOrDefault(p.CurrentItem),
        p.CodecName, p.BitRate, p.SampleRate, p.IsRunning, p.IsConnected, DateTime.UtcNow);

    // The stand-in measures no loudness or speech, so those readings stay zero.
    StreamMetricsUpdate Metrics(PublishingPointViewModel p) => new(
        p.Instance, p.Name, p.Instance, p.Id, 0, 0, 0, 0, 0, 0,
        Settings.WhatsOn.FirstOrDefault(w => w.Id == p.Id)?.BroadcastLanguage ?? "", null, [],
        DateTime.UtcNow, p.BitRate, p.SampleRate, p.CodecName, p.CurrentItem, p.RequestedItem,
        p.IsRunning, p.IsConnected, p.ConnectionCount);
}
