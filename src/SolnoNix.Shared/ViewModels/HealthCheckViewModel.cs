namespace SolnoNix.Shared.ViewModels;

/// <summary>One external health check in the status overview.</summary>
public class HealthCheckViewModel {
}
