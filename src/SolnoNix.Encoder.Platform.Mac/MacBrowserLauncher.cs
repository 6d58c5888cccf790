using System.Diagnostics;
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Encoder.Platform.Mac;

/// <summary>Opens URLs in the default browser and folders in Finder through the system's open tool.</summary>
public sealed class MacBrowserLauncher : IBrowserLauncher
{
    // Passed as one argument, so the address needs no quoting.
    public void Open(string url) => Process.Start("/usr/bin/open", new[] { url }).Dispose();
}
