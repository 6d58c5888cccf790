/*
 * Chooses one audio, secret-store and browser implementation per operating system and bundles them
 * into an immutable record. Create is the only construction path: Windows and macOS each get their
 * own set of three, Linux gets the stand-ins from stubs/Platform, and any other OS fails fast with
 * PlatformNotSupportedException instead of getting a partial set.
 */
using SolnoNix.Encoder.Core.Platform;
using SolnoNix.Encoder.Platform.Mac;
using SolnoNix.Encoder.Platform.Windows;
using SolnoNix.Stubs.Platform;

namespace SolnoNix.Encoder.Desktop;

/// <summary>
/// The OS services the desktop shell needs, gathered in one place so screens receive a single
/// dependency instead of three. The concrete types live in different projects - Core deliberately
/// has no idea which OS it runs on - and this is the only place that knows which set to build.
/// </summary>
public sealed record DesktopPlatform(
    IAudioPlatform Audio,
    ISecretStore Secrets,
    IBrowserLauncher Browser
)
{
    public static DesktopPlatform Create()
    {
        if (OperatingSystem.IsWindows())
        {
            // Removes the URL scheme left registered by earlier installs.
            LegacyUrlScheme.Remove();

            // The scheme cleanup above runs on every Windows start, before the services are built.
            return new DesktopPlatform(new WindowsAudioPlatform(), new DpapiSecretStore(), new ShellBrowserLauncher());
        }

        if (OperatingSystem.IsMacOS())
            return new DesktopPlatform(new PortAudioPlatform(), new KeychainSecretStore(), new MacBrowserLauncher());

        if (OperatingSystem.IsLinux())
            return new DesktopPlatform(new StubAudioPlatform(), new StubSecretStore(), new StubBrowserLauncher());

        throw new PlatformNotSupportedException("The Broadcast Encoder doesn't support this operating system yet.");
    }
}
