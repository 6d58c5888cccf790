/*
 * States a recording can be in. Available is 0, the enum's default value.
 */
namespace SolnoNix.Shared.ViewModels;

public enum RecordingAvailability
{
    Available,
    Archived,
    Restoring
}
