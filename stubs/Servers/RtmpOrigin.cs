/*
 * Stands in for the streaming origin's RTMP ingest (port 1935, rtmp://HOST:1935/commentaries/{instance}).
 * A small TCP front answers the RTMP handshake itself — so the encoder's connection check, which
 * only sends C0+C1 and waits for S0, gets an answer at once — and hands each real publisher to its
 * own ffmpeg in listen mode on a free loopback port, which records the stream (-c copy) to
 * {recordings}/{instance}-{time}.flv. The instance comes from the publisher's "publish" command
 * as it passes through; while a publisher is connected the hub reports that instance connected.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SolnoNix.Stubs.Servers;

public sealed partial class RtmpOrigin : IAsyncDisposable
{
    const int HandshakeSize = 1536;
    readonly StandInState _state;
    readonly TcpListener _listener;
    readonly CancellationTokenSource _stop = new();
    readonly Task _accepting;

    public RtmpOrigin(StandInState state, int port)
    {
        _state = state;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Directory.CreateDirectory(RecordingsDirectory);
        _accepting = AcceptLoopAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string RecordingsDirectory => Path.Combine(_state.DataDirectory, "recordings");

    async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
                _ = ServeAsync(await _listener.AcceptTcpClientAsync(_stop.Token));
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                // Server side of the simple handshake: C0+C1 in, S0+S1+S2 out (S2 echoes C1), C2 in.
                var c0c1 = new byte[1 + HandshakeSize];
                await stream.ReadExactlyAsync(c0c1, _stop.Token);
                if (c0c1[0] != 3) return;
                var s012 = new byte[1 + 2 * HandshakeSize];
                s012[0] = 3;
                Random.Shared.NextBytes(s012.AsSpan(9, HandshakeSize - 8));
                c0c1.AsSpan(1).CopyTo(s012.AsSpan(1 + HandshakeSize));
                await stream.WriteAsync(s012, _stop.Token);
                // A connection check hangs up here; only a publisher sends C2.
                await stream.ReadExactlyAsync(new byte[HandshakeSize], _stop.Token);
                await RecordAsync(stream);
            }
            catch (Exception ex) when (ex is IOException or EndOfStreamException or SocketException or OperationCanceledException) { }
            catch (Exception ex)
            {
                _state.Log($"origin: connection failed: {ex.Message}");
            }
        }
    }

    /// <summary>Relays one publisher through a fresh ffmpeg listener and records what it sends.</summary>
    async Task RecordAsync(NetworkStream publisher)
    {
        int port = FreePort();
        var start = new ProcessStartInfo(_state.Ffmpeg) { RedirectStandardOutput = true, RedirectStandardError = true };
        // ffmpeg's listener only warns when the publisher's stream name differs from "live", so one
        // URL serves every instance; the FLV comes back on stdout to be filed under the instance.
        foreach (var a in (string[])["-hide_banner", "-nostdin", "-listen", "1", "-i", $"rtmp://127.0.0.1:{port}/commentaries/live", "-c", "copy", "-f", "flv", "pipe:1"])
            start.ArgumentList.Add(a);
        using var ffmpeg = Process.Start(start)!;
        string? instance = null;
        try
        {
            using var back = await ConnectAsync(port, ffmpeg);
            var origin = back.GetStream();
            // Client side of the handshake towards ffmpeg: C0+C1 out, S0+S1+S2 in, C2 (echoing S1) out.
            var c0c1 = new byte[1 + HandshakeSize];
            c0c1[0] = 3;
            await origin.WriteAsync(c0c1);
            var s012 = new byte[1 + 2 * HandshakeSize];
            await origin.ReadExactlyAsync(s012);
            await origin.WriteAsync(s012.AsMemory(1, HandshakeSize));

            // The recording is named after the instance and the moment its publish came in.
            var published = new TaskCompletionSource<(string Instance, DateTime Utc)>(TaskCreationOptions.RunContinuationsAsynchronously);
            var recording = SaveAsync(ffmpeg, published.Task);
            var format = ReadFormatAsync(ffmpeg, published.Task);
            var up = RelayPublisherAsync(publisher, origin, _stop.Token, name =>
            {
                instance = name;
                published.TrySetResult((name, DateTime.UtcNow));
                _state.Log($"origin: receiving commentaries/{name}");
                return _state.SetOriginInputAsync(name, receiving: true);
            });
            var down = origin.CopyToAsync(publisher, _stop.Token);
            await Task.WhenAny(up, down);
            back.Close();
            published.TrySetResult(("unknown", DateTime.UtcNow));
            // Once its input ends ffmpeg finishes the file and exits on its own.
            await ffmpeg.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
            await Task.WhenAll(recording, format);
        }
        finally
        {
            if (!ffmpeg.HasExited) ffmpeg.Kill();
            if (instance is not null)
            {
                _state.Log($"origin: commentaries/{instance} ended");
                await _state.SetOriginInputAsync(instance, receiving: false);
            }
        }
    }

    /// <summary>Copies publisher bytes to ffmpeg, watching for the AMF0 "publish" command to learn the stream name.</summary>
    static async Task RelayPublisherAsync(NetworkStream from, NetworkStream to, CancellationToken token, Func<string, Task> publishing)
    {
        var buffer = new byte[64 * 1024];
        var seen = new MemoryStream();
        bool found = false;
        int read;
        while ((read = await from.ReadAsync(buffer, token)) > 0)
        {
            if (!found && seen.Length < 1024 * 1024)
            {
                seen.Write(buffer, 0, read);
                if (PublishName(seen.GetBuffer().AsSpan(0, (int)seen.Length)) is { } name)
                {
                    found = true;
                    await publishing(name);
                }
            }
            await to.WriteAsync(buffer.AsMemory(0, read), token);
        }
    }

    /// <summary>
    /// The stream name of a "publish" command: string "publish", number (transaction id), null,
    /// then the name as a string, any "?query" dropped. The command is small enough never to span
    /// an RTMP chunk boundary.
    /// </summary>
    static string? PublishName(ReadOnlySpan<byte> data)
    {
        int at = data.IndexOf("\u0002\u0000\u0007publish"u8);
        if (at < 0) return null;
        var rest = data[(at + 10)..];
        if (rest.Length < 13 || rest[0] != 0 || rest[9] != 5 || rest[10] != 2) return null;
        int length = (rest[11] << 8) | rest[12];
        if (rest.Length < 13 + length) return null;
        return Encoding.UTF8.GetString(rest.Slice(13, length)).Split('?')[0];
    }

    /// <summary>Writes ffmpeg's FLV output to the recording, named once the instance is known.</summary>
    async Task SaveAsync(Process ffmpeg, Task<(string Instance, DateTime Utc)> published)
    {
        var output = ffmpeg.StandardOutput.BaseStream;
        var buffer = new byte[64 * 1024];
        int read = await output.ReadAsync(buffer);
        if (read == 0) return;
        var (instance, utc) = await published;
        string path = Path.Combine(RecordingsDirectory, $"{instance}-{utc:yyyyMMdd-HHmmss}.flv");
        await using (var file = File.Create(path))
        {
            do await file.WriteAsync(buffer.AsMemory(0, read));
            while ((read = await output.ReadAsync(buffer)) > 0);
        }
        _state.Log($"origin: recorded {path} ({new FileInfo(path).Length} bytes)");
    }

    /// <summary>Reads ffmpeg's log for the incoming audio's codec, rate and bit rate (the first "Audio:" line is the input's).</summary>
    async Task ReadFormatAsync(Process ffmpeg, Task<(string Instance, DateTime Utc)> published)
    {
        bool reported = false;
        string? line;
        while ((line = await ffmpeg.StandardError.ReadLineAsync()) is not null)
        {
            if (reported || AudioLine().Match(line) is not { Success: true } m) continue;
            reported = true;
            int kbps = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
            await _state.SetOriginFormatAsync((await published).Instance, m.Groups[1].Value, kbps * 1000, int.Parse(m.Groups[2].Value));
        }
    }

    [GeneratedRegex(@"Audio: (\w+).*?, (\d+) Hz(?:.*?, (\d+) kb/s)?")]
    private static partial Regex AudioLine();

    /// <summary>ffmpeg's listener accepts exactly one connection, so the first connect that succeeds is the relay.</summary>
    static async Task<TcpClient> ConnectAsync(int port, Process ffmpeg)
    {
        for (int attempt = 0; ; attempt++)
        {
            var client = new TcpClient { NoDelay = true };
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, port);
                return client;
            }
            catch (SocketException) when (attempt < 100 && !ffmpeg.HasExited)
            {
                client.Dispose();
                await Task.Delay(50);
            }
        }
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _accepting;
    }
}
