namespace SolnoNix.Shared.Config;

/// <summary>
/// Service origins for one deployment.
/// </summary>
public class BaseUrlSettings
{
    /// <summary>
    /// Required members must be set at construction or binding; only OriginCacheDelete may be left
    /// null.
    /// </summary>
    public required string Api { get; set; }
    public required string Identity { get; set; }
    public required string ClientParentDomain { get; set; }
    /// <summary>Delivery gateway base.</summary>
    public required string OriginStream { get; set; }
    /// <summary>
    /// Callers must check OriginCacheDelete for null before use.
    /// </summary>
    public required string OriginPlaylistControl { get; set; }
    /// <summary>
    /// Cache flush endpoint; optional, absent when the deployment does not configure it.
    /// </summary>
    public string? OriginCacheDelete { get; set; }
}
