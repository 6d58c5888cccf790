using Duende.IdentityModel.OidcClient;
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Encoder.Core.Auth;

/// <summary>
/// A logged-in user's tokens and identity claims.
/// </summary>
public class Session
{
    /// <summary>
    /// Never null by default, so FindClaim can search it without a null check.
    /// </summary>
    public IEnumerable<ClaimData> Claims { get; set; } = [];
    public string? IdToken { get; set; }
    public string? RefreshToken { get; set; }

    /// <summary>
    /// When a claim type appears more than once, the first value wins.
    /// </summary>
    public string? FindClaim(string type) => Claims.FirstOrDefault(c => c.Type == type)?.Value;

    /// <summary>Label for the UI: given name, else full name, else username, else email,
    /// else a generic fallback.
    /// </summary>
    public string DisplayName =>
        FindClaim("given_name") ??
        FindClaim("name") ??
        FindClaim("preferred_username") ??
        FindClaim("email") ??
        "unknown user";
}
