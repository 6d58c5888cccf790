/*
 * Bundles one server snapshot: publishing points, what's on, holding clips, the latest metrics,
 * playback states and the server's UTC time.
 */
namespace SolnoNix.Shared.ViewModels;

public sealed record InitialStateViewModel(PublishingPointViewModel[] PublishingPoints, WhatsOnViewModel[] WhatsOn, HoldingClipViewModel[] HoldingClips, StreamMetricsUpdate[] LatestStreamMetrics, PlaybackStateUpdate[] LatestPlaybackStates, DateTime ServerTimeUtc);
