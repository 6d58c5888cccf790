using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SolnoNix.Encoder.Core.Auth;

/// <summary>
/// Minimal HTTP listener on loopback — catches the browser redirect at the end
/// of an OIDC login/logout (the target of "redirect_uri"/"post_logout_redirect_uri") and
/// shows the browser a tidy "you can close this tab" page.
///
/// Deliberately NOT a full HTTP server: reads just the request line of each connection
/// and answers it; the first hit on the expected path completes the wait. Port 0 lets
/// the OS pick a free ephemeral port; callers read RedirectUri before opening the browser.
/// </summary>
public sealed class LoopbackCallbackListener : IDisposable
{
    // A redirect request is tiny; anything much larger is abuse and we stop reading.
    private const int MaxRequestBytes = 16 * 1024;
    private static readonly TimeSpan ConnectionReadTimeout = TimeSpan.FromSeconds(10);

    private readonly TcpListener _listener;
    private readonly string _path;
    private readonly string _origin; // "http://127.0.0.1:<port>" — no trailing slash
    private readonly string _pageMessage;

    /// <summary>Absolute loopback URL to register, e.g. http://127.0.0.1:55123/signin</summary>
    public string RedirectUri { get; }

    /// <summary>
    /// Continuations run asynchronously, so a waiting login does not run on the connection
    /// handler's thread.
    /// </summary>
    private readonly TaskCompletionSource<string> _callback = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stop = new();

    public LoopbackCallbackListener(string path, string pageMessage)
    {
        _path = path;
        _pageMessage = pageMessage;
        // Port 0 makes the OS pick a free port, and binding only to loopback keeps other machines
        // out.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _origin = $"http://127.0.0.1:{port}";
        RedirectUri = _origin + path;

        _ = AcceptLoopAsync(); // fire-and-forget; the loop runs until Dispose
    }

    /// <summary>Resolves with the FULL callback URL (request target resolved against the
    /// loopback origin) of the first hit on the expected path, after answering it.
    /// Throws TimeoutException if nothing arrives within <paramref name="timeout"/>.</summary>
    public Task<string> WaitForCallbackAsync(TimeSpan timeout)
    {
        // On timeout the callback is left pending, so a late redirect can still complete it until
        // Dispose.
        return _callback.Task.WaitAsync(timeout);
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client = await _listener.AcceptTcpClientAsync(_stop.Token);
                // Not awaited, so one slow client cannot hold up the connections after it.
                _ = HandleConnectionAsync(client); // own try/catch inside; can't take the loop with it
            }
        }
        catch
        {
            // Listener stopped or port gone — either way nothing more to do; the wait side's
            // own timeout governs overall failure.
        }
    }

    private async Task HandleConnectionAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // A client that connects and sends nothing is dropped after 10 seconds.
                connectionCts.CancelAfter(ConnectionReadTimeout);
                NetworkStream stream = client.GetStream();
                string? requestLine = await ReadRequestLineAsync(stream, connectionCts.Token);
                if (requestLine is null)
                {
                    return; // client went away / sent nothing usable — wait for the real redirect
                }

                // "GET /signin?code=...&state=... HTTP/1.1"
                string[] parts = requestLine.Split(' ');
                // Only a three-part GET request line is accepted; anything else gets a 404.
                string? target = parts is [string method, _, _] && method == "GET" ? parts[1] : null;
                // The query is removed before comparing, so only the path has to match.
                string? path = target?.Split(['?'], 2)[0];
                if (target is null || path != _path)
                {
                    await WriteResponseAsync(stream, "404 Not Found", "Not found.", connectionCts.Token);
                    return;
                }

                await WriteResponseAsync(stream, "200 OK", _pageMessage, connectionCts.Token);
                // TrySetResult keeps the first callback; later hits still get the page but change
                // nothing.
                _callback.TrySetResult(_origin + target);
            }
            catch
            {
                // Malformed request, a stray non-browser probe, or a read timeout — drop this
                // one connection rather than letting it take the listener (or anything
                // downstream) down. The flow keeps waiting for the real expected path.
            }
        }
    }

    private static async Task<string?> ReadRequestLineAsync(NetworkStream stream, CancellationToken ct)
    {
        // A redirect request always fits well within 16 KB; the cap on total bytes read
        // stops a stray/abusive peer from going on indefinitely.
        byte[] buffer = new byte[MaxRequestBytes];
        int total = 0;
        // Stops at the buffer size; a request with no blank line in 16 KB returns null.
        while (total < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(total), ct);
            if (read == 0)
            {
                break; // EOF
            }
            total += read;

            // Decodes the whole buffer again on each read, which is fine at this small size.
            string text = Encoding.ASCII.GetString(buffer, 0, total);
            if (text.Contains("\r\n\r\n"))
            {
                // Waits for the full header block but returns only the first line.
                return text[..text.IndexOf("\r\n", StringComparison.Ordinal)];
            }
        }
        return null;
    }

    private static async Task WriteResponseAsync(NetworkStream stream, string status, string message, CancellationToken ct)
    {
        // No external assets (fonts, CSS) on purpose — this page must render even if the
        // machine is offline a moment later.
        string html = "<!doctype html><html><head><meta charset=\"utf-8\">" +
                      "<title>MOD Broadcast Encoder</title></head>\r\n" +
                      "<body style=\"font-family:system-ui,sans-serif;background:#161616;color:#eee;" +
                      "display:flex;align-items:center;justify-content:center;height:90vh\">\r\n" +
                      $"<p style=\"font-size:18px\">{WebUtility.HtmlEncode(message)}</p></body></html>";
        byte[] body = Encoding.UTF8.GetBytes(html);
        byte[] header = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\n" +
            "Content-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Cache-Control: no-store\r\n" +
            "Connection: close\r\n" +
            "\r\n");
        // Connection: close is sent and the client is disposed after the response, so each
        // connection serves one request.
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(body, ct);
    }

    public void Dispose()
    {
        // Cancelling first ends the accept loop before the socket closes; waiters then see a
        // cancellation.
        _stop.Cancel();
        _listener.Stop();
        _callback.TrySetCanceled();
    }
}
