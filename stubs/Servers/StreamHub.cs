/*
 * Stands in for the API's SignalR stream hub (/streamhub): signed-in clients get the initial state
 * for the publishing points their stream grants cover, switch them with SendCommandWithReason
 * (which needs the Playlist Control role) and push publisher telemetry; live updates reach them
 * through the per-publishing-point groups joined on connect.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using SolnoNix.Shared.Enumerations;
using SolnoNix.Shared.Helpers;
using SolnoNix.Shared.ViewModels;

namespace SolnoNix.Stubs.Servers;

[Authorize]
public sealed class StreamHub(StandInState state) : Hub
{
    public override async Task OnConnectedAsync()
    {
        foreach (var p in state.Granted(Grants(Context.User!)))
            await Groups.AddToGroupAsync(Context.ConnectionId, StandInState.Group(p.Instance));
        state.Log($"hub: {Who(Context.User!)} connected (app={Context.GetHttpContext()?.Request.Query["app"]})");
    }

    public InitialStateViewModel GetInitialState()
    {
        RequirePlaylistControl();
        return state.InitialState(Grants(Context.User!));
    }

    public async Task SendCommandWithReason(string command, string pubPoint, string? reason)
    {
        RequirePlaylistControl();
        string? refused = await state.SendCommandAsync(command, pubPoint, reason, Grants(Context.User!), Who(Context.User!));
        if (refused is not null)
            await Clients.Caller.SendAsync("ReturnFeedback", new FeedbackViewModel { Severity = "danger", Message = refused });
    }

    public void PushTelemetry(PublisherTelemetryUpdate telemetry) =>
        state.StoreTelemetry(telemetry with { ServerReceivedUtc = DateTime.UtcNow });

    /// <summary>The client recognises this refusal by the NoPlaylistControlAccess code in the message.</summary>
    void RequirePlaylistControl()
    {
        if (!Context.User!.IsInRole(RoleType.PlaylistControlAccess.GetStringValue()!))
            throw new HubException("NoPlaylistControlAccess: your account doesn't have Playlist Control access.");
    }

    internal static StreamGrants Grants(ClaimsPrincipal user) => StreamGrants.Parse(user.FindFirst("streams")?.Value);

    internal static string Who(ClaimsPrincipal user) =>
        user.FindFirst("preferred_username")?.Value ?? user.FindFirst("sub")?.Value ?? "unknown user";
}
