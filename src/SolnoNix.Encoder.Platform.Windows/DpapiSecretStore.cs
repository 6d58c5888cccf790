/*
 * Encrypts and decrypts strings with Windows DPAPI scoped to the current user, converting text
 * through UTF-8 and carrying the ciphertext as Base64 text.
 */
using System.Security.Cryptography;
using System.Text;
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Encoder.Platform.Windows;

public sealed class DpapiSecretStore : ISecretStore
{
    public string Protect(string plainText) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser));

    public string Unprotect(string protectedText)
    {
        // Throws if the input isn't valid Base64 or can't be decrypted for this user.
        var data = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(data);
    }
}
