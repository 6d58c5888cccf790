/*
 * Deletes a per-user URL scheme registration from the registry, ignoring a missing key and any
 * error.
 */
using Microsoft.Win32;

namespace SolnoNix.Encoder.Platform.Windows;

public static class LegacyUrlScheme
{
    public static void Remove()
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\mod.encoder.app", throwOnMissingSubKey: false); } catch { }
    }
}
