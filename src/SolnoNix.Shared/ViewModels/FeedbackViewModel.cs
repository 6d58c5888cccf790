/*
 * Carries an optional severity and message, and either may be null.
 */
namespace SolnoNix.Shared.ViewModels;

public class FeedbackViewModel {
  public string? Severity { get; set; }
  public string? Message { get; set; }
}
