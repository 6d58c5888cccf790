/*
 * Stands in for the OS secret store (DPAPI, Keychain) on Linux. NOT security: the protected text
 * is only "stub:" plus the base64 of the plain text, so a test can tell it from the plain text.
 */
using System.Security.Cryptography;
using System.Text;
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Stubs.Platform;

public sealed class StubSecretStore : ISecretStore
{
    const string Prefix = "stub:";

    public string? Protect(string? plainText) =>
        plainText is null ? null : Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));

    /// <summary>Text this store didn't protect throws, as DPAPI does.</summary>
    public string? Unprotect(string? protectedText)
    {
        if (protectedText is null) return null;
        if (!protectedText.StartsWith(Prefix, StringComparison.Ordinal))
            throw new CryptographicException("The data was not protected by this secret store.");
        return Encoding.UTF8.GetString(Convert.FromBase64String(protectedText[Prefix.Length..]));
    }
}
