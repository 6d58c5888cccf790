/*
 * Holds one user's account details for administration, with data-annotation rules that
 * ASP.NET-style validation checks. Each linked item is a list of ids or string keys: streams,
 * streaming apps, commentators, language sports, companies, roles and SSO logins. Device presence
 * is a last-seen time plus an online flag for the controller and the encoder, but only a last-seen
 * time for the calendar.
 */
using System.ComponentModel.DataAnnotations;

namespace SolnoNix.Shared.ViewModels;

public class AdminUserViewModel {
  public string? UserId { get; set; }
  [Required]
  public string UserName { get; set; }
  [Required]
  public string Email { get; set; }
  /// <summary>
  /// The pattern `\d*` also matches an empty string, so an empty or null phone number passes.
  /// </summary>
  [RegularExpression(@"^\d*$", ErrorMessage = "Phone number must contain only digits")]
  public string? PhoneNumber { get; set; }
  public string? GivenName { get; set; }
  public bool AllowExamples { get; set; }
  public DateTime? ControllerLastSeenUtc { get; set; }
  public bool ControllerOnline { get; set; }
  public DateTime? EncoderLastSeenUtc { get; set; }
  public bool EncoderOnline { get; set; }
  public DateTime? CalendarLastSeenUtc { get; set; }
  /// <summary>
  /// The collections start as empty arrays, so reading them needs no null check unless a sender
  /// sets one to null.
  /// </summary>
  public IEnumerable<int> Streams { get; set; } = Array.Empty<int>();
  public IEnumerable<int> StreamingApps { get; set; } = Array.Empty<int>();
  public IEnumerable<int> Commentators { get; set; } = Array.Empty<int>();
  public IEnumerable<string> LanguageSports { get; set; } = Array.Empty<string>();
  public IEnumerable<int> Companies { get; set; } = Array.Empty<int>();
  public IEnumerable<string> Roles { get; set; } = Array.Empty<string>();
  public IEnumerable<string> SsoLogins { get; set; } = Array.Empty<string>();
  /// <summary>
  /// Defaults to true, so it stays true unless a sender sets it to false.
  /// </summary>
  public bool CanManage { get; set; } = true;
}
