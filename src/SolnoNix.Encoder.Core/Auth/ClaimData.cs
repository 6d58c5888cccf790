namespace SolnoNix.Encoder.Core.Auth;

/// <summary>
/// A serializable copy of one identity claim, kept with the stored session.
/// </summary>
public record ClaimData(string Type, string Value);
