/*
 * Defines the shapes used to administer crowd beds. The admin view reports a bed's status, any
 * error, its revision and whether it is serving. The create and replace requests carry a required
 * file name of at most 200 characters. The upload response returns a URL, its expiry time and
 * headers sent back with it.
 */
using System.ComponentModel.DataAnnotations;

namespace SolnoNix.Shared.ViewModels;

public class CrowdBedAdminViewModel {
  public int Id { get; set; }
  public string Key { get; set; } = string.Empty;
  public string Name { get; set; } = string.Empty;
  public int SortOrder { get; set; }
  public bool IsEnabled { get; set; }
  public string Status { get; set; } = string.Empty;
  public string? ErrorMessage { get; set; }
  public int Revision { get; set; }
  public bool IsServing { get; set; }
  public double? DurationSeconds { get; set; }
  public double? TargetLufs { get; set; }
  public string? UploadedBy { get; set; }
  public DateTime CreatedUtc { get; set; }
  public DateTime UpdatedUtc { get; set; }
}

/// <summary>
/// Both fields are required, and the name may have at most 100 characters.
/// </summary>
public class CrowdBedCreateRequest {
  [Required, MaxLength(100)]
  public string Name { get; set; } = string.Empty;
  [Required, MaxLength(200)]
  public string FileName { get; set; } = string.Empty;
}

/// <summary>
/// Every field is nullable, so an update request can leave out any of them. A null name also passes
/// the 100-character limit.
/// </summary>
public class CrowdBedUpdateRequest {
  [MaxLength(100)]
  public string? Name { get; set; }
  public int? SortOrder { get; set; }
  public bool? IsEnabled { get; set; }
}

public class CrowdBedReplaceRequest {
  [Required, MaxLength(200)]
  public string FileName { get; set; } = string.Empty;
}

public class CrowdBedUploadResponse {
  public int Id { get; set; }
  public string Url { get; set; } = string.Empty;
  public DateTime ExpiresUtc { get; set; }
  /// <summary>
  /// Starts as an empty dictionary, so a response can carry no extra headers.
  /// </summary>
  public Dictionary<string, string> RequiredHeaders { get; set; } = new();
}
