namespace SolnoNix.Shared.ViewModels;

/// <summary>One downloadable release: a project at a version (PA-45).</summary>
public class ReleaseViewModel
{
    /// <summary>
    /// Project and Version together name one release; both default to empty, never null.
    /// </summary>
    public string Project { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;

    /// <summary>When the release record was last written (UTC).</summary>
    public DateTime UploadedUtc { get; set; }
}
