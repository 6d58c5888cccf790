/*
 * Keeps the last values the server reported and turns each playback or metrics update into a
 * one-line list of the fields that changed, or null when none did. Both kinds of update go through
 * Apply, which calls Note per field: Note compares with the default equality comparer, records
 * "name old -> new" and stores the new value through ref. Playback updates pass null for listeners
 * and alerts, so those fields are skipped rather than cleared. Describe prints the stored state
 * with the same Show formatting.
 */
using SolnoNix.Shared.ViewModels;

namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// What the server says it is playing for this broadcast. Each update returns a log line only
/// when something the operator cares about changed, so the log shows the server's side of events.
/// </summary>
public sealed class ServerView
{
    /// <summary>
    /// Null means not yet reported; Show renders it as "?", so the first update reads for example
    /// "playing ? -&gt; x".
    /// </summary>
    private string? _current;
    private string? _requested;
    private bool? _running;
    private bool? _connected;
    private string? _format;
    private int? _connections;
    private string? _alerts;

    public string? OnPlayback(PlaybackStateUpdate u) =>
        Apply("playback", u.CurrentItem, u.RequestedItem, u.IsRunning, u.IsConnected, Format(u.CodecName, u.BitRate, u.SampleRate), null, null);

    public string? OnMetrics(StreamMetricsUpdate u) =>
        Apply("metrics", u.CurrentItem, u.RequestedItem, u.IsRunning, u.IsConnected, Format(u.CodecName, u.BitRate, u.SampleRate),
            u.Connections, u.ActiveAlerts is { Length: > 0 } a ? string.Join(", ", a) : "none");

    private string? Apply(string source, string current, string requested, bool running, bool connected, string format, int? connections, string? alerts)
    {
        var changes = new List<string>();
        Note(changes, "playing", ref _current, current);
        Note(changes, "requested", ref _requested, requested);
        Note(changes, "running", ref _running, running);
        Note(changes, "ingest connected", ref _connected, connected);
        Note(changes, "format", ref _format, format);
        if (connections is not null) Note(changes, "listeners", ref _connections, connections);
        if (alerts is not null) Note(changes, "alerts", ref _alerts, alerts);
        // For example: "server (metrics): listeners 3 -> 4, alerts none -> x".
        return changes.Count == 0 ? null : $"server ({source}): {string.Join(", ", changes)}";
    }

    private static void Note<T>(List<string> changes, string name, ref T last, T value)
    {
        if (EqualityComparer<T>.Default.Equals(last, value)) return;
        changes.Add($"{name} {Show(last)} -> {Show(value)}");
        last = value;
    }

    /// <summary>
    /// An empty string shows as "-", which keeps it distinct from an unreported null shown as "?".
    /// </summary>
    private static string Show(object? value) => value switch
    {
        null => "?",
        bool b => b ? "yes" : "no",
        string { Length: 0 } => "-",
        _ => value.ToString()!,
    };

    /// <summary>
    /// Integer division means 96000 shows as "96" and 95999 as "95", so bit-rate changes within the
    /// same thousand produce no log line.
    /// </summary>
    private static string Format(string codec, int bitRate, int sampleRate) =>
        $"{(string.IsNullOrEmpty(codec) ? "?" : codec)} {bitRate / 1000} kbps {sampleRate} Hz";

    public string Describe() =>
        $"playing {Show(_current)}, requested {Show(_requested)}, running {Show(_running)}, ingest connected {Show(_connected)}, format {Show(_format)}, listeners {Show(_connections)}, alerts {Show(_alerts)}";
}
