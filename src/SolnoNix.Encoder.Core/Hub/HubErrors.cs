using Microsoft.AspNetCore.SignalR;

namespace SolnoNix.Encoder.Core.Hub;

/// <summary>Status lines for live-control failures.</summary>
public static class HubErrors
{
    /// <summary>
    /// The hub wraps a server-side failure in a HubException whose message is the server's own;
    /// any other exception is a transport failure.
    /// </summary>
    private static string Reason(Exception ex) =>
        (ex as HubException ?? ex.InnerException as HubException)?.Message ?? ex.Message;

    /// <summary>
    /// Example: a connection that never came up reads "Couldn't connect to live control (…) —
    /// check your internet connection, then log in again."
    /// </summary>
    public static string ConnectFailure(Exception ex, bool notConnected) => notConnected
        ? $"Couldn't connect to live control ({Reason(ex)}) — check your internet connection, then log in again."
        : $"Connected to live control, but couldn't load your publishing points ({Reason(ex)}).";

    public static string CommandFailure(string clipName, Exception ex, bool connected) => connected
        ? $"'{clipName}' failed: {Reason(ex)}"
        : $"'{clipName}' wasn't sent — live control is disconnected and reconnecting.";
}
