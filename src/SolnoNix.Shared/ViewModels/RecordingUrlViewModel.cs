namespace SolnoNix.Shared.ViewModels;

public class RecordingUrlViewModel
{
    /// <summary>
    /// Empty string by default; a client should not treat an empty Url as usable.
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>When the signed URL stops working (UTC). Clients re-request on demand.</summary>
    public DateTime ExpiresUtc { get; set; }
}
