namespace SolnoNix.Encoder.Core.Hub;

/// <summary>
/// One entry of the instance picker: the publishing point's instance name and its display label.
/// </summary>
public sealed record InstanceOption(string Instance, string Label);
