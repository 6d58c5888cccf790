/*
 * Pairs the most recent venue status report with an array of timeline events.
 */
namespace SolnoNix.Shared.ViewModels
{
    public sealed record VenueMonitorView(VenueStatusReport Latest, VenueTimelineEvent[] Events);
}
