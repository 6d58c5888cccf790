/*
 * Holds one company's editable settings, with `Name` and `Instance` marked required and every
 * string given a non-null default.
 */
using System.ComponentModel.DataAnnotations;

namespace SolnoNix.Shared.ViewModels;

public class CompanyAdminViewModel {
  public int Id { get; set; }
  [Required]
  public string Name { get; set; } = "";
  /// <summary>
  /// Both ids are nullable, so a company can have neither.
  /// </summary>
  public int? ICSId { get; set; }
  public int? ModGovId { get; set; }
  public int FeedVersion { get; set; }
  public bool IsDemo { get; set; }
  public bool CacheFeed { get; set; }
  public bool IsEnabled { get; set; }
  [Required]
  public string Instance { get; set; } = "";
  /// <summary>
  /// Defaults to the text "None" rather than to an empty string.
  /// </summary>
  public string CustomIdType { get; set; } = "None";
  public string PlayerPage { get; set; } = "";
  public string IndexPage { get; set; } = "";
  public string LayoutPage { get; set; } = "";
  public string StatsUrl { get; set; } = "";
}
