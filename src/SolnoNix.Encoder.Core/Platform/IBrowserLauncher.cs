namespace SolnoNix.Encoder.Core.Platform;

/// <summary>Opens the OIDC sign-in URL in a browser.</summary>
public interface IBrowserLauncher
{
    /// <summary>
    /// url is the OIDC sign-in address to show the user.
    /// </summary>
    void Open(string url);
}
