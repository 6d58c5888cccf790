namespace SolnoNix.Shared.ViewModels;

/// <summary>One broadcast (show) found in the bucket — the group the player page lists.</summary>
public class RecordingEventViewModel
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;
    public string App { get; set; } = string.Empty;
    public string PublishingPoint { get; set; } = string.Empty;
    public string StreamName { get; set; } = string.Empty;

    /// <summary>ISO 639-1 language code matching the file prefix ("hr" in hr-20260131-2200-...).</summary>
    public string Language { get; set; } = string.Empty;

    /// <summary>
    /// StartTime and EndTime carry no DateTimeKind rule here; both default to DateTime.MinValue.
    /// </summary>
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
}
