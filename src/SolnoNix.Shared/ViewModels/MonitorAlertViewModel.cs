namespace SolnoNix.Shared.ViewModels;

/// <summary>One stream-monitor alert, active or recently cleared.</summary>
public class MonitorAlertViewModel {
}
