namespace SolnoNix.Encoder.Core;

/// <summary>
/// A snapshot of what the window's controls depend on: sign-in, the selected instance, and the
/// broadcast. <see cref="EncoderController.GetControlState"/> builds a fresh one on every change.
/// </summary>
public sealed record ControlState(
    bool IsLoggedIn,
    bool IsLoggingIn,
    bool IsConnected,
    bool HasInstance,
    bool InstanceRunning,
    bool StartingInstance,
    bool IsLive,
    bool IsStopping,
    bool IsSnippetActive)
{
    public bool CanBroadcast => IsLoggedIn && HasInstance && !IsLive && !IsStopping;
    public bool CanStop => IsLive && !IsStopping;
    public bool CanStartInstance => HasInstance && !InstanceRunning && !StartingInstance;
    public bool CanRecordSnippet => IsLive && !IsStopping && !IsSnippetActive;
}
