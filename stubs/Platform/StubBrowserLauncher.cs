/*
 * Stands in for the user's browser on Linux. Every URL or folder it is asked to open is appended,
 * one per line, to the log named by SOLNONIX_STUB_BROWSER_LOG (solnonix-stub-browser.log in the
 * temp folder when unset). HTTP(S) addresses are then requested in the background, following
 * redirects, so a sign-in that redirects straight to the program's loopback callback completes;
 * folders and files are only logged.
 */
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Stubs.Platform;

public sealed class StubBrowserLauncher : IBrowserLauncher
{
    // Redirects are followed by hand: HttpClient won't follow one from https to http, which is
    // how an identity server hands back to the loopback callback. Cookies are kept like a browser.
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });
    static readonly object LogLock = new();

    public void Open(string url)
    {
        var log = Environment.GetEnvironmentVariable("SOLNONIX_STUB_BROWSER_LOG") ?? Path.Combine(Path.GetTempPath(), "solnonix-stub-browser.log");
        lock (LogLock) File.AppendAllText(log, url + Environment.NewLine);
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            _ = Task.Run(() => Browse(uri));
    }

    static async Task Browse(Uri uri)
    {
        try
        {
            // A browser gives up after about 20 redirects too.
            for (int hop = 0; hop < 20; hop++)
            {
                using var response = await Http.GetAsync(uri);
                if ((int)response.StatusCode is < 300 or > 399 || response.Headers.Location is not { } next) return;
                uri = new Uri(uri, next);
            }
        }
        catch (HttpRequestException) { } // nothing listening, as a browser would show an error page
    }
}
