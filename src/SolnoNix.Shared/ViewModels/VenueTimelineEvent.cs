/*
 * Immutable record for one timeline entry: a time, a kind string and text; nothing checks that
 * AtUtc is UTC.
 */
using System;

#nullable enable

namespace SolnoNix.Shared.ViewModels
{
    public sealed record VenueTimelineEvent(DateTime AtUtc, string Kind, string Text);
}
