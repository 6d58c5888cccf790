/*
 * Immutable venue status snapshot with four health items, a quality label and nullable stream rate
 * and server round-trip figures; an omitted Events stays null and an omitted ReceivedUtc is
 * DateTime.MinValue.
 */
namespace SolnoNix.Shared.ViewModels
{
    public sealed record VenueStatusReport(string Stream, string State, VenueHealthItem Network, VenueHealthItem Camera,
        VenueHealthItem Sound, VenueHealthItem Encoding, string Quality, double? StreamKbps,
        double? ServerRttMs, string AppVersion, System.DateTime VenueUtc, VenueTimelineEvent[]? Events = null, System.DateTime ReceivedUtc = default);
}
