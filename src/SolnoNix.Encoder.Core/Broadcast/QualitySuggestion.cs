namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// Advice to change the bit rate; a null NewKbps carries only the message.
/// </summary>
public sealed record QualitySuggestion(int? NewKbps, string Message);
