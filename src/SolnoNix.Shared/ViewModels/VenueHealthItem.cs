/*
 * Immutable record pairing a level string with display text, compared by value.
 */
#nullable enable

namespace SolnoNix.Shared.ViewModels
{
    public sealed record VenueHealthItem(string Level, string Text);
}
