/*
 * Reports AWS, Fastly and health-check status. Each source has its own availability flag and its
 * own list, and every list starts empty rather than null.
 */
namespace SolnoNix.Shared.ViewModels;

public class ExternalStatusViewModel {
  public bool AwsAvailable { get; set; }
  public bool FastlyAvailable { get; set; }
  public bool HealthChecksAvailable { get; set; }
  public List<ExternalStatusIncidentViewModel> Aws { get; set; } = new();
  public List<ExternalStatusIncidentViewModel> Fastly { get; set; } = new();
  public List<HealthCheckViewModel> HealthChecks { get; set; } = new();
}

public class ExternalStatusIncidentViewModel {
  public string Title { get; set; } = "";
  public string? Url { get; set; }
  public DateTime LastUpdateUtc { get; set; }
}
