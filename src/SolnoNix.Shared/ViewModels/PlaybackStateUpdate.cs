/*
 * Immutable record of one publishing point's playback items, codec, rates and status flags,
 * stamped with server UTC time.
 */
namespace SolnoNix.Shared.ViewModels;

public sealed record PlaybackStateUpdate(
    string PublishingPoint,
    string CurrentItem,
    string RequestedItem,
    string DefaultItem,
    string CurrentItemFileName,
    string CodecName,
    int BitRate,
    int SampleRate,
    bool IsRunning,
    bool IsConnected,
    DateTime ServerTimeUtc);
