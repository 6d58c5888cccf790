using System.Text.Json;

using SolnoNix.Shared.ViewModels;

using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;



namespace SolnoNix.Encoder.Core.Hub;

// Encoder-side StreamHub client: an authenticated SignalR connection that
// relays hub broadcasts as events and forwards commands and telemetry.
public sealed class StreamHubClient : IAsyncDisposable
{
    private readonly HubConnection _connection;

    public event Action<PlaybackStateUpdate>? PlaybackStateUpdated;
    public event Action<StreamMetricsUpdate>? StreamUpdated;
    public event Action<FeedbackViewModel>? FeedbackReceived;
    public event Action<GainCommand>? GainCommandReceived;
    public event Action<string>? StopPublisherReceived;
    public event Action<WhatsOnViewModel>? WhatsOnUpdated;
    public event Action<HoldingClipViewModel>? HoldingClipReceived;

    // The most recent disconnect error, captured by the Closed handler so
    // IsAccessDeniedAsync can still see it after the connection has gone
    // to Disconnected.
    private Exception? _lastCloseError;

    public StreamHubClient(string apiBaseUrl, Func<Task<string?>> getAccessToken)
    {
        // The hub authorises the connection from the bearer JWT supplied by
        // the access token provider.
        _connection = new HubConnectionBuilder()
            .WithUrl($"{apiBaseUrl}/streamhub?app=encoder", options =>
            {
                // The provider is called by the client each time it connects, so a refreshed token
                // is used on every reconnect.
                options.AccessTokenProvider = getAccessToken;
            })
            .AddJsonProtocol(o => o.PayloadSerializerOptions.PropertyNameCaseInsensitive = true)
            .WithAutomaticReconnect(new KeepTryingRetryPolicy())
            .Build();

        // These string names must match the hub's broadcast method names exactly, or the messages
        // are silently not delivered. Each event is raised only when something has subscribed.
        _connection.On<PlaybackStateUpdate>("PlaybackStateUpdate", u => this.PlaybackStateUpdated?.Invoke(u));
        _connection.On<StreamMetricsUpdate>("StreamUpdate", u => this.StreamUpdated?.Invoke(u));
        _connection.On<FeedbackViewModel>("ReturnFeedback", f => this.FeedbackReceived?.Invoke(f));
        _connection.On<GainCommand>("GainCommand", c => this.GainCommandReceived?.Invoke(c));
        _connection.On<string>("StopPublisher", p => this.StopPublisherReceived?.Invoke(p));
        _connection.On<WhatsOnViewModel>("ReturnWhatsOn", w => this.WhatsOnUpdated?.Invoke(w));
        _connection.On<HoldingClipViewModel>("ReturnHoldingClip", c => this.HoldingClipReceived?.Invoke(c));

        // Closed is the only place the disconnect error is kept. Without this field,
        // IsAccessDeniedAsync could not see a denial that surfaced as the close reason rather than
        // as the thrown exception.
        _connection.Closed += e => { _lastCloseError = e; ConnectionEvent?.Invoke("connection closed" + (e == null ? "" : ": " + e.Message)); return Task.CompletedTask; };
        _connection.Reconnecting += e => { ConnectionEvent?.Invoke("connection lost, reconnecting" + (e == null ? "" : ": " + e.Message)); return Task.CompletedTask; };
        // ConnectionEvent is raised before Reconnected, so a log line precedes any follow-up work
        // by subscribers.
        _connection.Reconnected += _ => { ConnectionEvent?.Invoke("reconnected"); Reconnected?.Invoke(); return Task.CompletedTask; };
    }

    public event Action? Reconnected;
    public event Action<string>? ConnectionEvent;

    public Task StartAsync(CancellationToken ct = default) => _connection.StartAsync(ct);

    /// <summary>
    /// Only Connected counts, so this is false while Connecting or Reconnecting.
    /// </summary>
    public bool IsConnected => _connection.State == HubConnectionState.Connected;

    // True if the connection attempt failed because the hub denied the
    // caller -- i.e. the user has no playlist control access. The denial
    // arrives as an exception whose message contains the
    // NoPlaylistControlAccess code, checked across the exception's inner
    // chain because the client may wrap it.
    public async Task<bool> IsAccessDeniedAsync(Exception ex)
    {
        // Poll briefly (up to ~1 s) for the connection to settle to
        // Disconnected so the Closed handler has recorded its error.
        for (int i = 0; i < 20 && _connection.State != HubConnectionState.Disconnected; i++)
            await Task.Delay(50);
        // The passed exception is checked first. A denial found in either it or the recorded close
        // error counts.
        return IsAccessDenied(ex) || IsAccessDenied(_lastCloseError);
    }

    /// <summary>
    /// The recursion walks the InnerException chain and ends on null. The match is a case-sensitive
    /// substring test on each message.
    /// </summary>
    internal static bool IsAccessDenied(Exception? e) =>
        e != null && (e.Message.Contains("NoPlaylistControlAccess") || IsAccessDenied(e.InnerException));

    // SignalR's stock retry policy gives up after a fixed number of attempts;
    // this one keeps retrying, backing off to every 30 seconds.
    private sealed class KeepTryingRetryPolicy : IRetryPolicy
    {
        /// <summary>
        /// This policy never returns null, so automatic reconnection never gives up on its own.
        /// Retries run immediately, then after 2, 5 and 10 seconds, then every 30 seconds.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext context) =>
            context.PreviousRetryCount switch
            {
                0 => TimeSpan.Zero,
                1 => TimeSpan.FromSeconds(2),
                2 => TimeSpan.FromSeconds(5),
                3 => TimeSpan.FromSeconds(10),
                _ => TimeSpan.FromSeconds(30),
            };
    }

    /// <summary>
    /// The hub may return null, and callers must handle it.
    /// </summary>
    public Task<InitialStateViewModel?> GetInitialStateAsync() =>
        _connection.InvokeAsync<InitialStateViewModel?>("GetInitialState");

    // Routes through SendCommandWithReason; a null reason lets the hub's
    // optional reason parameter keep its default.
    public Task SendCommandAsync(string commandName, string pubPointName, string? reason = null) =>
        _connection.InvokeAsync("SendCommandWithReason", commandName, pubPointName, reason);

    public Task PushTelemetryAsync(PublisherTelemetryUpdate telemetry) =>
        _connection.InvokeAsync("PushTelemetry", telemetry);

    /// <summary>
    /// Disposing stops the connection. No further events or invocations should be expected after
    /// this.
    /// </summary>
    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}
