/*
 * Describes a crowd bed for playback. It has a WAV URL, an MP3 URL, a version and optional
 * duration and loudness values. Both URLs share one expiry time.
 */
namespace SolnoNix.Shared.ViewModels;

public class CrowdBedViewModel {
  public string Key { get; set; } = string.Empty;
  public string Name { get; set; } = string.Empty;
  public string WavUrl { get; set; } = string.Empty;
  public string Mp3Url { get; set; } = string.Empty;
  public int Version { get; set; }
  public double? DurationSeconds { get; set; }
  public double? TargetLufs { get; set; }
  public DateTime UrlsExpireUtc { get; set; }
}
