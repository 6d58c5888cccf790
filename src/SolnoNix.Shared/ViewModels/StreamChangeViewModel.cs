namespace SolnoNix.Shared.ViewModels;

/// <summary>One stream-change event as the dashboard shows it (PA-62). <see cref="Outcome"/>
/// reuses the change-log web-service vocabulary (Accepted / NotReported / Denied …) — the
/// in-process feed derives the same values from the result code. MOD does not yet report
/// per-source samples, so the rows are timeline events without a waveform (PA-67 scope).</summary>
public class StreamChangeViewModel
{
    /// <summary>Change-log row id; 0 for in-process events (not yet persisted — PA-62
    /// add-on). The dashboard never renders the id.</summary>
    public long Id { get; set; }

    /// <summary>
    /// Named as UTC; setting a local time here would misorder rows on the timeline.
    /// </summary>
    public DateTime OccurredUtc { get; set; }
    public string PublishingPoint { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;

    /// <summary>skip / back / time / restart / stop.</summary>
    public string Command { get; set; }

    /// <summary>player | operator | policy.</summary>
    public string? Reason { get; set; }

    /// <summary>
    /// Nullable, yet it starts as an empty string rather than null, so check for both when deciding
    /// whether an outcome is present.
    /// </summary>
    public string? Outcome { get; set; } = string.Empty;

    /// <summary>Short human verb, pre-rendered by the server — the shared viewer markup only
    /// arrives with PA-65 on the web side, so the LAN page gets a plain string now.</summary>
    public string? Detail { get; set; }

    public string? FromItem { get; set; }
    public string? ToItem { get; set; }
    /// <summary>
    /// FromItem, ToItem, UserName and App may be null for events that lack them.
    /// </summary>
    public string? UserName { get; set; }
    public string? App { get; set; }

    /// <summary>True when the server holds captured probe audio for this row (64-bit PCM
    /// fragments uploaded by the smf.exe probe — PA-74; the windowed logdata endpoint
    /// decodes them into a waveform, null until a fragment lands).</summary>
    public bool HasLog { get; set; }
}
