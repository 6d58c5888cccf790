using System.Diagnostics;
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Encoder.Platform.Windows;

/// <summary>Opens URLs in the default browser and folders in Explorer through the shell.</summary>
public sealed class ShellBrowserLauncher : IBrowserLauncher
{
    // The shell picks the handler for the address, so the same call serves URLs and folders.
    public void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
