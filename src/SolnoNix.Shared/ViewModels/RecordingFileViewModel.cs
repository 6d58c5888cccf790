namespace SolnoNix.Shared.ViewModels;

/// <summary>One recorded file inside an event (part / video media).</summary>
public class RecordingFileViewModel
{
    /// <summary>
    /// Key is the identifier the file is addressed by; it defaults to an empty string, never null.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public DateTime FinishedUtc { get; set; }
    public string Extension { get; set; } = string.Empty;
    public bool IsVideo { get; set; }
    /// <summary>
    /// Declared as long, so sizes beyond 2 GiB fit.
    /// </summary>
    public long SizeBytes { get; set; }
    /// <summary>
    /// Availability is a separate property, so keep it consistent with this value when either is
    /// set.
    /// </summary>
    public string StorageClass { get; set; } = string.Empty;

    /// <summary>
    /// Whether the file's bytes can be played or transferred by the platform, derived from
    /// <see cref="StorageClass"/>: S3 Standard / Standard-IA are instantly readable; Glacier is
    /// restore-required (needs the PA-19 restore workflow); S3 Intelligent-Tiering moves across
    /// tiers on its own (Frequent/Infrequent Access tiers are instantly readable, Archive/Deep
    /// Archive tiers need a restore). Drives whether the page offers previews/downloads for a
    /// file or only says when it can be fetched. A file whose class is absent from a listing is
    /// reported as
    /// <see cref="RecordingAvailability.Unknown"/>.
    /// </summary>
    public RecordingAvailability Availability { get; set; }
}
