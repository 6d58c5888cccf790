namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// One piece of the stats strip; Severity colours it, and null leaves the normal colour.
/// </summary>
public sealed record StatsSegment(string Text, string? Severity);
