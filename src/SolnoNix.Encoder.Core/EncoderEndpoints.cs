namespace SolnoNix.Encoder.Core;

/// <summary>
/// The server addresses one encoder talks to: the API (hub, crowd beds, snippets), the identity
/// server, and the update feed.
/// </summary>
public sealed record EncoderEndpoints(string Api, string Identity, string UpdateFeed);
