namespace SolnoNix.Shared.ViewModels;

/// <summary>Live telemetry the publishing App page streams to the dashboard preview over P2P.
/// Mirrors the server-side telemetry snapshot (PA-63): the meters + quality stats are kept
/// current whether or not anyone is viewing, because the App remembers its settings across the
/// stream and this is just its live state.</summary>
/// <param name="PublishingPoint">external name, e.g. "MOD-4"</param>
/// <param name="Source">Off | Silence | Tone | Playlist | External (P2P URL) | Microphone</param>
/// <param name="BitrateBps">null when not streaming</param>
/// <param name="SpeedFactor">send throttle factor; null when not streaming</param>
/// <param name="RttMs">congestion signals</param>
/// <param name="PacketLossPercent">congestion signals</param>
/// <param name="JitterMs">congestion signals</param>
/// <param name="MicLevelDb">raw mic meter (-inf when no device / off)</param>
/// <param name="OutputLevelDb">post-processing composite meter</param>
/// <param name="MicGain">null when no mic device is available</param>
/// <param name="CrowdGain">null unless the crowd bed is available</param>
/// <param name="CrowdBedName">null when no crowd bed is available</param>
/// <param name="IsPlayingSnippet">the goal/yellow snippet injector is open</param>
/// <param name="BroadcastUser">the broadcasting user; null when no publish is active</param>
/// <param name="TimestampUtc">UTC timestamp when the App recorded the snapshot; display/debug ordering only</param>
/// <param name="ServerReceivedUtc">UTC timestamp when MOD applied/received the update; drives staleness + emit cadence</param>
/// <param name="IsStruggling">structured struggling flag (PA-66) — gain below threshold or congestion budget exhausted while still pushing</param>
/// <param name="StrugglingReason">null when healthy; populated with the human cause when struggling</param>
public sealed record PublisherTelemetryUpdate(
    string PublishingPoint,
    string Source,
    double? BitrateBps,
    double? SpeedFactor,
    double? RttMs,
    double? PacketLossPercent,
    double? JitterMs,
    double? MicLevelDb,
    double? OutputLevelDb,
    float? MicGain,
    float? CrowdGain,
    string CrowdBedName,
    bool IsPlayingSnippet,
    string BroadcastUser,
    DateTime TimestampUtc,
    DateTime ServerReceivedUtc,
    bool IsStruggling = false,
    string? StrugglingReason = null);
