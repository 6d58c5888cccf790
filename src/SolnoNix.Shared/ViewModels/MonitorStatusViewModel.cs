/*
 * Reports monitor status at its generation time. It lists live monitor claims, each with an owner,
 * a claim time and remaining lease seconds, plus active alerts and recently cleared alerts.
 */
namespace SolnoNix.Shared.ViewModels;

public class MonitorStatusViewModel {
  public DateTime GeneratedUtc { get; set; }
  public List<LiveMonitorClaimViewModel> LiveMonitors { get; set; } = new();
  public List<MonitorAlertViewModel> ActiveAlerts { get; set; } = new();
  public List<MonitorAlertViewModel> RecentlyClearedAlerts { get; set; } = new();
}

public class LiveMonitorClaimViewModel {
  public string PublishingPoint { get; set; } = "";
  public string OwnerId { get; set; } = "";
  public DateTime ClaimedUtc { get; set; }
  /// <summary>
  /// A double, so the remaining lease can include fractions of a second.
  /// </summary>
  public double LeaseSecondsRemaining { get; set; }
}
