namespace SolnoNix.Encoder.Core.Hub;

/// <summary>
/// A small badge on the live details card; Severity picks its colour.
/// </summary>
public sealed record StatusChip(string Label, string Severity);
