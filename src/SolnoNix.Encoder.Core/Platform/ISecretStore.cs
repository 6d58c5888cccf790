namespace SolnoNix.Encoder.Core.Platform;

/// <summary>Encrypts short secrets for at-rest storage.</summary>
public interface ISecretStore
{
    /// <summary>
    /// Both directions accept and may return null.
    /// </summary>
    string? Protect(string? plainText);
    string? Unprotect(string? protectedText);
}
