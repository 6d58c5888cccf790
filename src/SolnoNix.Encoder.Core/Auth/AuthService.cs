using System.IO;
using System.Net.Http;
using System.Security.Claims;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.DPoP;
using Duende.IdentityModel.OidcClient.Results;
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Encoder.Core.Auth;

/// <summary>
/// OIDC login against the MOD identity server: a loopback HTTP listener
/// (LoopbackCallbackListener) catches the browser redirect, and the browser is opened
/// via IBrowserLauncher.
/// </summary>
public sealed class AuthService
{
    private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan LogoutTimeout = TimeSpan.FromSeconds(20);

    private readonly EncoderEndpoints _endpoints;
    private readonly ISecretStore _secrets;
    private readonly SessionStore _sessions;
    private readonly IBrowserLauncher _browser;
    private readonly string _proofKeyPath;

    private OidcClient? _oidcClient;
    private string? _cachedAccessToken;
    private DateTimeOffset _cachedAccessTokenExpiry = DateTimeOffset.MinValue;

    public AuthService(EncoderEndpoints endpoints, ISecretStore secrets, SessionStore sessions,
                       IBrowserLauncher browser, string proofKeyPath)
    {
        _endpoints = endpoints;
        _secrets = secrets;
        _sessions = sessions;
        _browser = browser;
        _proofKeyPath = proofKeyPath;
    }

    public Session? Session { get; private set; }
    public bool IsLoggedIn => Session is not null;

    /// <summary>Non-fatal problems (e.g. logged out locally despite a server-side sign-out
    /// failure) worth showing the user but that don't justify blocking the UI.</summary>
    public event Action<string>? Status;

    /// <summary>The stored refresh token stopped being usable (revoked or expired) —
    /// the session was cleared and the UI should fall back to the login card.</summary>
    public event Action? SessionLost;

    public string ChangePasswordUrl => _endpoints.Identity + "/Account/ChangePassword";
    public string ManageSsoUrl => _endpoints.Identity + "/Account/ExternalLogins";

    /// <summary>Restore a previous session if one is cached and a DPoP handler can be
    /// built for its refresh token. Returns a message to show on the login card, or null
    /// (session already set) on success.</summary>
    public string? Initialize()
    {
        // The proof key may be regenerated here, which deletes any stored session, so this runs
        // before the session is read.
        string proofKey = InitializeOidcClient();
        try
        {
            Session? restored = _sessions.Get();
            // A session is restored only when it has a refresh token and a DPoP handler can be
            // built from it.
            if (restored?.RefreshToken is not null
                && OidcClientExtensions.CreateDPoPHandler(_oidcClient!, proofKey, restored.RefreshToken) is not null)
            {
                Session = restored;
                return null;
            }
            // No cached session — steady state on a first run, not an error.
            return "Log in to load your publishing points.";
        }
        catch (Exception ex)
        {
            // A session that cannot be restored is dropped so the next start does not fail the
            // same way.
            _sessions.Delete();
            return $"Couldn't restore previous login ({ex.Message}) — please log in again.";
        }
    }

    private string InitializeOidcClient()
    {
        var options = new OidcClientOptions
        {
            Authority = _endpoints.Identity,
            ClientId = "mod-encoder",
            Scope = "openid profile offline_access mod-api streams roles commentators languagesports",
            RedirectUri = "http://127.0.0.1/signin",
            PostLogoutRedirectUri = "http://127.0.0.1/signout",
        };

        string proofKey = GetProofKey();
        // Tokens are bound to this key, so the same key has to be reused on every run to keep a
        // session alive.
        options.ConfigureDPoP(proofKey);
        _oidcClient = new OidcClient(options);
        return proofKey;
    }

    private string GetProofKey()
    {
        if (File.Exists(_proofKeyPath))
        {
            try
            {
                string protectedText = File.ReadAllText(_proofKeyPath);
                return _secrets.Unprotect(protectedText);
            }
            catch
            {
                // Corrupt/undecryptable — proceed to regenerate (refresh tokens are bound
                // to the key, so existing tokens must be discarded too).
                File.Delete(_proofKeyPath);
                // Refresh tokens are bound to the lost key, so the stored session is removed along
                // with it.
                _sessions.Delete();
            }
        }

        string key = JsonWebKeys.CreateRsaJson("PS256");
        Directory.CreateDirectory(Path.GetDirectoryName(_proofKeyPath)!);
        File.WriteAllText(_proofKeyPath, _secrets.Protect(key));
        // Every new key makes the old tokens unusable, so any stored session goes too.
        _sessions.Delete();
        return key;
    }

    /// <summary>Perform interactive login via browser loopback redirect. Returns an error
    /// message for the UI, or null on success (Session set, tokens persisted).</summary>
    public async Task<string?> LoginAsync()
    {
        using LoopbackCallbackListener listener = new(
            "/signin", "You're signed in to the Broadcast Encoder. You can close this tab.");

        // The redirect has to carry the port the listener was given, which changes on every login.
        _oidcClient!.Options.RedirectUri = listener.RedirectUri;
        AuthorizeState state = await _oidcClient.PrepareLoginAsync();
        if (string.IsNullOrEmpty(state.StartUrl))
        {
            // Resets to a new key and client so the next attempt starts clean.
            File.Delete(_proofKeyPath);
            InitializeOidcClient();
            return "Couldn't start login — please click Log In again.";
        }

        _browser.Open(state.StartUrl);

        string response;
        try
        {
            response = await listener.WaitForCallbackAsync(LoginTimeout);
        }
        catch (TimeoutException)
        {
            return "Login timed out — please click Log In again.";
        }

        LoginResult result = await _oidcClient.ProcessResponseAsync(response, state);
        // Without a refresh token the session could not be kept, so the login counts as failed.
        if (result.RefreshTokenHandler == null)
        {
            return "Login didn't grant a refresh token (offline_access) — try again.";
        }

        _sessions.Store(result);
        // Read back from the store so the in-memory Session is the same as what a restart would
        // restore.
        Session = _sessions.Get();
        return null;
    }

    public async Task LogoutAsync()
    {
        if (Session is not null)
        {
            try
            {
                using LoopbackCallbackListener listener = new(
                    "/signout", "You're signed out of the Broadcast Encoder. You can close this tab.");
                _oidcClient!.Options.PostLogoutRedirectUri = listener.RedirectUri;

                LogoutRequest logoutRequest = new()
                {
                    IdTokenHint = Session.IdToken,
                };
                string logoutUrl = await _oidcClient.PrepareLogoutAsync(logoutRequest);

                _browser.Open(logoutUrl);
                await listener.WaitForCallbackAsync(LogoutTimeout);
            }
            catch (Exception ex)
            {
                // The browser step is best-effort — the local session is cleared below
                // either way.
                Status?.Invoke("Couldn't fully sign out server-side (" + ex.Message + ") — logged out locally anyway.");
            }
        }

        // Local state is cleared even when the server-side sign-out failed or timed out.
        _sessions.Delete();
        Session = null;
        _cachedAccessToken = null;
        _cachedAccessTokenExpiry = DateTimeOffset.MinValue;
    }

    /// <summary>Returns a valid access token, refreshing if needed. Null if not logged in
    /// or the refresh token has been revoked/expired (in which case Session is cleared).</summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        Session? session = Session;
        // Without a refresh token no access token can be got, so null means logged out.
        if (session?.RefreshToken is null)
        {
            return null;
        }

        // Refresh a little early rather than risk presenting a just-expired token.
        if (_cachedAccessToken is not null
            && DateTimeOffset.UtcNow < _cachedAccessTokenExpiry - TimeSpan.FromSeconds(30))
        {
            return _cachedAccessToken;
        }

        RefreshTokenResult result = await _oidcClient!.RefreshTokenAsync(session.RefreshToken);
        if (result.IsError)
        {
            Status?.Invoke(("Couldn't refresh login: " + result.Error + " " + result.ErrorDescription).Trim());

            // 'invalid_grant' is the token endpoint's definitive "this refresh token is no
            // longer valid" answer (RFC 6749) — not a transient network blip — so clear the
            // session and notify the UI to show the login card. Other errors may heal on
            // their own and keep the still-possibly-good session.
            if (result.Error == "invalid_grant")
            {
                _sessions.Delete();
                Session = null;
                SessionLost?.Invoke();
            }
            return null;
        }

        _cachedAccessToken = result.AccessToken;
        // ExpiresIn is in seconds; 3600 gives a reuse window of 59.5 minutes with the 30 s margin.
        _cachedAccessTokenExpiry = DateTimeOffset.UtcNow.AddSeconds(result.ExpiresIn);
        // Rotated refresh tokens replace the old one; when none comes back the current one is
        // kept.
        if (!string.IsNullOrEmpty(result.RefreshToken))
        {
            // The spent token is refused on the next start, so the store gets the new one too.
            session.RefreshToken = result.RefreshToken;
            _sessions.Store(session);
        }
        return _cachedAccessToken;
    }
}
