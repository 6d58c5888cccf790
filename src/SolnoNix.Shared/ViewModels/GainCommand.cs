/*
 * Sets gains for one publishing point. Any gain or the crowd bed name may be null.
 */
namespace SolnoNix.Shared.ViewModels;

public sealed record GainCommand(string PublishingPoint, float? MicGain, float? CrowdGain, string? CrowdBedName);
