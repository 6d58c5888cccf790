using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Encoder.Platform.Mac;

/// <summary>
/// Encrypts secrets with AES-GCM under a random key kept in the user's login keychain (through the
/// system's security tool), so the protected text is only readable by this user, like DPAPI on
/// Windows. The output is base64 of nonce, tag and ciphertext.
/// </summary>
public sealed class KeychainSecretStore : ISecretStore
{
    const string Service = "SolnoNix.Encoder";
    const string Account = "secret-store-key";
    const int NonceSize = 12, TagSize = 16;

    public string? Protect(string? plainText)
    {
        if (plainText is null) return null;
        var plain = Encoding.UTF8.GetBytes(plainText);
        var data = new byte[NonceSize + TagSize + plain.Length];
        var nonce = data.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, plain, data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(data);
    }

    /// <summary>Throws when the text wasn't protected with this user's key or was altered.</summary>
    public string? Unprotect(string? protectedText)
    {
        if (protectedText is null) return null;
        var data = Convert.FromBase64String(protectedText);
        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    static byte[] Key()
    {
        var (code, text) = Security("find-generic-password", "-s", Service, "-a", Account, "-w");
        if (code == 0) return Convert.FromBase64String(text.Trim());
        // Only a missing item (errSecItemNotFound, exit 44) makes a new key; replacing the key on any
        // other failure, such as access being denied, would lose every secret protected so far.
        if (code != 44) throw new CryptographicException("Keychain: " + text.Trim());
        var key = RandomNumberGenerator.GetBytes(32);
        (code, text) = Security("add-generic-password", "-U", "-s", Service, "-a", Account, "-w", Convert.ToBase64String(key));
        if (code != 0) throw new CryptographicException("Keychain: " + text.Trim());
        return key;
    }

    /// <summary>Runs the security tool; returns its exit code and its output, or its errors on failure.</summary>
    static (int Code, string Text) Security(params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo("/usr/bin/security", args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        var output = p.StandardOutput.ReadToEnd();
        var errors = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, p.ExitCode == 0 ? output : errors);
    }
}
