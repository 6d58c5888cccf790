/*
 * Holds a user's email and push notification switches, the email address and the VAPID public key
 * used for web push.
 */
namespace SolnoNix.Shared.ViewModels;

public class NotificationSettingsViewModel {
  public bool EmailEnabled { get; set; }
  public string Email { get; set; } = string.Empty;
  public bool PushEnabled { get; set; }
  public string VapidPublicKey { get; set; } = string.Empty;
}
