namespace SolnoNix.Shared.ViewModels;

/// <summary>
/// A clip the player can hold on instead of live audio. Zero in an id means "any", so a clip
/// without a sport, language or publishing point is not tied to one.
/// </summary>
public class HoldingClipViewModel
{
    public string Name { get; set; } = "";
    public int StreamingAppId { get; set; }
    public int SportId { get; set; }
    public int LanguageId { get; set; }
    public int PublishingPointId { get; set; }
    /// <summary>Test clips are offered on test instances only.</summary>
    public bool IsTest { get; set; }
}
