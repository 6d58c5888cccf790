namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>The power source; null fields were not reported by the platform.</summary>
public sealed record PowerInfo(bool? OnMains, int? BatteryPercent, bool BatterySaver);
