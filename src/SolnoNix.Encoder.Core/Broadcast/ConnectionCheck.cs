using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>A pre-flight "can you hold the link?" check.</summary>
/// <param name="Summary">A plain-English result to show the operator.</param>
/// <param name="Severity">ok / warn / err.</param>
/// <param name="RecommendedKbps">The most forgiving preset this connection supports, when warned.</param>
public sealed record ConnectionCheckResult(
	string Summary,
	string Severity,
	int? RecommendedKbps,
	IReadOnlyList<double?>? Samples = null);

/// <summary>
/// Probes for connection steadiness the way a publisher actually uses it: the start of an RTMP
/// handshake with the ingest, a few times, and the spread of how long that takes. A stable link
/// answers in a fixed time every attempt; a weak or congested one shows up as slow and variable
/// answers (and here, outright failed ones).
/// </summary>
public static class ConnectionCheck
{
	/// <summary>The streaming origin; SOLNONIX_ORIGIN_HOST points it elsewhere, e.g. at a stand-in on this machine.</summary>
	public static readonly string Host = Environment.GetEnvironmentVariable("SOLNONIX_ORIGIN_HOST") ?? "origin.streaming.example";
	public const int Port = 1935;

	public static async Task<ConnectionCheckResult> RunAsync(int attempts = 8, string? host = null, int port = Port, CancellationToken ct = default)
	{
		host ??= Host;
		var samples = new List<double?>();
		for (var i = 0; i < attempts; i++)
		{
			samples.Add(await HandshakeAsync(host, port, ct));
			// The pause goes between attempts only, so the last sample returns without an extra
			// wait.
			if (i < attempts - 1) await Task.Delay(400, ct);
		}
		return Evaluate(samples);
	}

	private static async Task<double?> HandshakeAsync(string host, int port, CancellationToken ct)
		=> (await ProbeAsync(host, port, ct)).Rtt;

	/// <summary>
	/// Opens the RTMP handshake: sends C0+C1 and times how long the server takes to answer with S0.
	/// RTMP is the session itself, it can't ride along the way an HTTP API test does: an ingest
	/// that isn't getting RTMP data doesn't listen on the RTMP socket at all. A bare TCP connect
	/// isn't the handshake either, so the timing covers the server's first RTMP reply.
	/// ms = null on failure, with the local source address when TCP got as far as connecting
	/// (so the summary can say which network path it tried).
	/// </summary>
	internal static async Task<(double? Rtt, IPAddress? LocalAddress)> ProbeAsync(string host, int port, CancellationToken ct)
	{
		IPAddress? local = null;
		try
		{
			using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// Each attempt is capped at 4 seconds, which covers both the connect and the read;
			// caller cancellation also ends it.
			cts.CancelAfter(TimeSpan.FromSeconds(4));
			using var client = new TcpClient { NoDelay = true };
			await client.ConnectAsync(host, port, cts.Token);
			local = (client.Client.LocalEndPoint as IPEndPoint)?.Address;
			var stream = client.GetStream();
			var c0c1 = new byte[1 + 1536];
			c0c1[0] = 3;
			// Offset 9 skips C0 and C1's eight-byte time and zero fields, which stay zero from the
			// array allocation.
			Random.Shared.NextBytes(c0c1.AsSpan(1 + 8)); // C1 random bytes; the header word stays 0 = "simple" handshake
			// The clock starts after connect, so the timing covers only the wait for the server's
			// first RTMP byte.
			var sw = Stopwatch.StartNew();
			await stream.WriteAsync(c0c1, cts.Token);
			var s0 = new byte[1];
			var read = await stream.ReadAsync(s0, cts.Token);
			sw.Stop();
			// A reply other than version 3, or a closed stream, counts as a failure just like a
			// timeout.
			return (read == 1 && s0[0] == 3 ? sw.Elapsed.TotalMilliseconds : null, local);
		}
		catch { return (null, local); }
	}

	/// <summary>Turns the handshake timings into wording and a recommendation. Exposed so the rules are testable without the network.</summary>
	public static ConnectionCheckResult Evaluate(IReadOnlyList<double?> rttMs)
	{
		// Only successful probes are ranked, sorted ascending so the middle and last entries give
		// the median and worst.
		var ok = rttMs.Where(r => r.HasValue).Select(r => r!.Value).OrderBy(r => r).ToList();
		var failed = rttMs.Count - ok.Count;
		if (ok.Count == 0)
			return new ConnectionCheckResult("Couldn't reach the streaming server. Check your internet connection, and that your network allows port 1935.", "err", null, rttMs);

		// For an even count this takes the upper middle: with 4 timings [40, 60, 90, 200] the
		// median is 90.
		var median = ok[ok.Count / 2];
		var worst = ok[^1];
		var line = $"Reached the server: {median:0} ms typical, {worst:0} ms worst";

		// The err checks run before the warn checks, so one bad figure outranks any good ones; two
		// failures are err even when every timing is fast.
		if (failed >= 2 || median > 300 || worst > 800)
			return new ConnectionCheckResult(line + (failed > 0 ? $", {failed} of {rttMs.Count} attempts failed" : "") + ". The connection looks unreliable: use 64 kbps, and a cable if you can.", "err", 64, rttMs);
		if (failed == 1 || median > 120 || worst > 350)
			return new ConnectionCheckResult(line + ". A little slow or uneven: 64 or 96 kbps will be safest.", "warn", 64, rttMs);
		return new ConnectionCheckResult(line + ". The connection looks good for 96 kbps.", "ok", null, rttMs);
	}
}
