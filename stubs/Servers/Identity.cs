/*
 * Stands in for the identity server the encoder signs in against: an OpenID Connect provider for
 * the public client "mod-encoder" (authorization code flow with PKCE, DPoP-bound tokens, rotating
 * refresh tokens). The authorize endpoint signs in the test user from standins.json without a
 * form; tokens are RS256 JWTs carrying that user's profile, roles, stream grants and
 * language/sport pairs. Also serves discovery, the key set, user info, the sign-out redirect and
 * the two account pages the app links to.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using SolnoNix.Shared.Helpers;

namespace SolnoNix.Stubs.Servers;

public sealed class Identity
{
    public const string ClientId = "mod-encoder";
    public const string ApiAudience = "mod-api";
    static readonly string[] KnownScopes = ["openid", "profile", "offline_access", "mod-api", "streams", "roles", "commentators", "languagesports"];
    static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    static readonly TimeSpan ProofClockSkew = TimeSpan.FromMinutes(5);

    readonly StandInState _state;
    readonly JsonWebTokenHandler _handler = new();
    readonly SigningCredentials _signing;
    readonly ConcurrentDictionary<string, CodeGrant> _codes = new();
    readonly ConcurrentDictionary<string, RefreshGrant> _refreshTokens = new();

    /// <summary>What an issued code was granted for; Jkt is the dpop_jkt the authorize request named, if any.</summary>
    sealed record CodeGrant(string RedirectUri, string Challenge, string[] Scopes, string? Nonce, string Sid, string? Jkt, DateTime ExpiresUtc);
    /// <summary>A live refresh token; Jkt binds it to the proof key it was issued to.</summary>
    sealed record RefreshGrant(string[] Scopes, string Sid, string? Jkt);

    public Identity(StandInState state)
    {
        _state = state;
        SigningKey = new RsaSecurityKey(RSA.Create(2048));
        SigningKey.KeyId = Base64UrlEncoder.Encode(SigningKey.ComputeJwkThumbprint());
        _signing = new SigningCredentials(SigningKey, SecurityAlgorithms.RsaSha256);
    }

    /// <summary>A fresh key each start, so tokens from an earlier run are refused.</summary>
    public RsaSecurityKey SigningKey { get; }

    /// <summary>This server's own origin (e.g. http://127.0.0.1:5081), set once it listens.</summary>
    public string Issuer { get; internal set; } = "";

    /// <summary>How the API and the user info endpoint check an access token.</summary>
    public TokenValidationParameters AccessTokenParameters => new()
    {
        ValidIssuer = Issuer,
        ValidAudience = ApiAudience,
        IssuerSigningKey = SigningKey,
        NameClaimType = "name",
        RoleClaimType = "role",
    };

    public void Map(WebApplication app)
    {
        app.MapGet("/.well-known/openid-configuration", () => Results.Json(new
        {
            issuer = Issuer,
            authorization_endpoint = Issuer + "/connect/authorize",
            token_endpoint = Issuer + "/connect/token",
            userinfo_endpoint = Issuer + "/connect/userinfo",
            end_session_endpoint = Issuer + "/connect/endsession",
            jwks_uri = Issuer + "/.well-known/openid-configuration/jwks",
            scopes_supported = KnownScopes,
            claims_supported = new[] { "sub", "name", "given_name", "family_name", "preferred_username", "email", "role", "streams", LanguageSport.ClaimType },
            response_types_supported = new[] { "code" },
            response_modes_supported = new[] { "query" },
            grant_types_supported = new[] { "authorization_code", "refresh_token" },
            subject_types_supported = new[] { "public" },
            id_token_signing_alg_values_supported = new[] { SecurityAlgorithms.RsaSha256 },
            code_challenge_methods_supported = new[] { "S256" },
            token_endpoint_auth_methods_supported = new[] { "none" },
            dpop_signing_alg_values_supported = new[] { "RS256", "PS256", "ES256" },
            authorization_response_iss_parameter_supported = true,
        }));

        app.MapGet("/.well-known/openid-configuration/jwks", () =>
        {
            RSAParameters key = SigningKey.Rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[] { new { kty = "RSA", use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = SigningKey.KeyId, n = Base64UrlEncoder.Encode(key.Modulus), e = Base64UrlEncoder.Encode(key.Exponent) } },
            });
        });

        app.MapGet("/connect/authorize", Authorize);
        app.MapPost("/connect/token", TokenAsync);
        app.MapMethods("/connect/userinfo", ["GET", "POST"], UserInfoAsync);
        app.MapGet("/connect/endsession", EndSessionAsync);

        var user = _state.Settings.User;
        app.MapGet("/Account/ChangePassword", () => Page(200, "Change password",
            $"Signed in as {user.UserName} ({user.Email}). The stand-in identity server keeps no passwords, so there is nothing to change here."));
        app.MapGet("/Account/ExternalLogins", () => Page(200, "External logins",
            $"No external (single sign-on) logins are linked to {user.Email}."));
    }

    /// <summary>Signs the test user straight in and sends the browser back to the app's loopback listener with a code.</summary>
    IResult Authorize(HttpRequest r)
    {
        var q = r.Query;
        // Without a known client and a loopback redirect there is nowhere safe to send an error,
        // so those two are answered with a page, like a real server does.
        if (q["client_id"] != ClientId) return Page(400, "Sign-in error", "invalid_client: unknown client_id.");
        string redirect = q["redirect_uri"].ToString();
        if (!IsLoopback(redirect, "/signin")) return Page(400, "Sign-in error", "invalid_request: redirect_uri must be http://127.0.0.1:{port}/signin.");

        string? state = q["state"];
        IResult Back(Dictionary<string, string?> values)
        {
            values["state"] = state;
            values["iss"] = Issuer;
            return Results.Redirect(QueryHelpers.AddQueryString(redirect, values));
        }

        string[] scopes = q["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (q["response_type"] != "code") return Back(new() { ["error"] = "unsupported_response_type" });
        if (!scopes.Contains("openid") || scopes.Except(KnownScopes).Any()) return Back(new() { ["error"] = "invalid_scope" });
        if (q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"])) return Back(new() { ["error"] = "invalid_request", ["error_description"] = "PKCE with S256 is required." });

        string code = NewHandle();
        _codes[code] = new CodeGrant(redirect, q["code_challenge"]!, scopes, q["nonce"], NewHandle(), q["dpop_jkt"], DateTime.UtcNow.AddMinutes(5));
        _state.Log($"identity: signed in {_state.Settings.User.UserName} for {redirect}");
        return Back(new() { ["code"] = code });
    }

    async Task<IResult> TokenAsync(HttpRequest r)
    {
        var form = await r.ReadFormAsync();
        if (form["client_id"] != ClientId) return TokenError(401, "invalid_client", "Unknown client_id.");
        var (jkt, proofError) = await CheckProofAsync(r, null);
        if (proofError is not null) return TokenError(400, "invalid_dpop_proof", proofError);

        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                // TryRemove makes every code single-use, whether or not the exchange succeeds.
                if (!_codes.TryRemove(form["code"].ToString(), out var code) || code.ExpiresUtc < DateTime.UtcNow)
                    return TokenError(400, "invalid_grant", "The code is unknown, used or expired.");
                if (code.RedirectUri != form["redirect_uri"])
                    return TokenError(400, "invalid_grant", "redirect_uri doesn't match the authorize request.");
                if (Hash(form["code_verifier"].ToString()) != code.Challenge)
                    return TokenError(400, "invalid_grant", "The PKCE code_verifier doesn't match the code_challenge.");
                if (code.Jkt is not null && code.Jkt != jkt)
                    return TokenError(400, "invalid_grant", "The DPoP key isn't the one named at authorize.");
                return Issue(code.Scopes, code.Sid, code.Nonce, jkt, withIdToken: true);

            case "refresh_token":
                // Rotation: the presented token is spent here and a new one goes back with the answer.
                if (!_refreshTokens.TryRemove(form["refresh_token"].ToString(), out var grant))
                    return TokenError(400, "invalid_grant", "The refresh token is unknown, used or revoked.");
                if (grant.Jkt is not null && grant.Jkt != jkt)
                    return TokenError(400, "invalid_grant", "The refresh token is bound to another DPoP key.");
                return Issue(grant.Scopes, grant.Sid, null, jkt, withIdToken: false);

            default:
                return TokenError(400, "unsupported_grant_type", "Only authorization_code and refresh_token are supported.");
        }
    }

    IResult Issue(string[] scopes, string sid, string? nonce, string? jkt, bool withIdToken)
    {
        var now = DateTime.UtcNow;
        var access = UserClaims(scopes);
        access["client_id"] = ClientId;
        access["scope"] = string.Join(' ', scopes);
        access["sid"] = sid;
        access["jti"] = NewHandle();
        if (jkt is not null) access["cnf"] = new Dictionary<string, object> { ["jkt"] = jkt };
        string accessToken = Sign(access, ApiAudience, now, AccessTokenLifetime, "at+jwt");

        var response = new Dictionary<string, object>
        {
            ["access_token"] = accessToken,
            ["token_type"] = jkt is null ? "Bearer" : "DPoP",
            ["expires_in"] = (int)AccessTokenLifetime.TotalSeconds,
            ["scope"] = string.Join(' ', scopes),
        };
        if (withIdToken)
        {
            var id = UserClaims(scopes);
            id["sid"] = sid;
            id["auth_time"] = new DateTimeOffset(now).ToUnixTimeSeconds();
            // at_hash: left half of the SHA-256 of the access token (OIDC core 3.1.3.6).
            id["at_hash"] = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(accessToken))[..16]);
            if (nonce is not null) id["nonce"] = nonce;
            response["id_token"] = Sign(id, ClientId, now, TimeSpan.FromHours(1), null);
        }
        if (scopes.Contains("offline_access"))
        {
            string refresh = NewHandle();
            _refreshTokens[refresh] = new RefreshGrant(scopes, sid, jkt);
            response["refresh_token"] = refresh;
        }
        return Results.Json(response);
    }

    async Task<IResult> UserInfoAsync(HttpRequest r)
    {
        string[] auth = r.Headers.Authorization.ToString().Split(' ', 2);
        if (auth.Length != 2 || auth[0] is not ("Bearer" or "DPoP")) return Results.Unauthorized();
        var result = await _handler.ValidateTokenAsync(auth[1], AccessTokenParameters);
        if (!result.IsValid) return Results.Unauthorized();

        string? cnf = result.ClaimsIdentity.FindFirst("cnf")?.Value;
        string? bound = cnf is null ? null : JsonDocument.Parse(cnf).RootElement.GetProperty("jkt").GetString();
        // A DPoP-bound token is only good together with a proof made with its key.
        if (bound is not null || auth[0] == "DPoP")
        {
            var (jkt, error) = await CheckProofAsync(r, auth[0] == "DPoP" ? auth[1] : null);
            if (error is not null || jkt is null || jkt != bound) return Results.Unauthorized();
        }
        string[] scopes = (result.ClaimsIdentity.FindFirst("scope")?.Value ?? "").Split(' ');
        return Results.Json(UserClaims(scopes));
    }

    /// <summary>Ends the sign-in session the id token names (its refresh tokens stop working) and
    /// sends the browser back to the app's loopback listener.</summary>
    async Task<IResult> EndSessionAsync(HttpRequest r)
    {
        string redirect = r.Query["post_logout_redirect_uri"].ToString();
        if (!IsLoopback(redirect, "/signout")) return Page(400, "Sign-out error", "post_logout_redirect_uri must be http://127.0.0.1:{port}/signout.");
        var hint = await _handler.ValidateTokenAsync(r.Query["id_token_hint"].ToString(), new TokenValidationParameters
        {
            ValidIssuer = Issuer, ValidAudience = ClientId, IssuerSigningKey = SigningKey, ValidateLifetime = false,
        });
        if (!hint.IsValid) return Page(400, "Sign-out error", "id_token_hint is missing or wasn't issued here.");

        string? sid = hint.ClaimsIdentity.FindFirst("sid")?.Value;
        foreach (var (token, grant) in _refreshTokens)
            if (grant.Sid == sid) _refreshTokens.TryRemove(token, out _);
        _state.Log($"identity: signed out session {sid}");
        string? state = r.Query["state"];
        return Results.Redirect(state is null ? redirect : QueryHelpers.AddQueryString(redirect, "state", state));
    }

    /// <summary>
    /// Checks the request's DPoP proof (RFC 9449): a JWT of type dpop+jwt signed by the public key in
    /// its header, for this method and URL, made just now, and when an access token goes with it,
    /// naming that token's hash. Returns the key's thumbprint (null without a proof) or the error.
    /// </summary>
    async Task<(string? Jkt, string? Error)> CheckProofAsync(HttpRequest r, string? accessToken)
    {
        string? proof = r.Headers["DPoP"];
        if (string.IsNullOrEmpty(proof)) return accessToken is null ? (null, null) : (null, "A DPoP proof is required.");
        JsonWebToken jwt;
        JsonWebKey key;
        try
        {
            jwt = new JsonWebToken(proof);
            using var header = JsonDocument.Parse(Base64UrlEncoder.Decode(jwt.EncodedHeader));
            key = new JsonWebKey(header.RootElement.GetProperty("jwk").GetRawText());
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException or KeyNotFoundException or SecurityTokenException)
        {
            return (null, "The DPoP proof isn't a JWT with a jwk header.");
        }
        var result = await _handler.ValidateTokenAsync(jwt, new TokenValidationParameters
        {
            ValidateIssuer = false, ValidateAudience = false, ValidateLifetime = false, RequireExpirationTime = false,
            IssuerSigningKey = key, ValidTypes = ["dpop+jwt"],
        });
        if (!result.IsValid) return (null, "The DPoP proof is invalid: " + result.Exception?.Message);

        string url = $"{r.Scheme}://{r.Host}{r.PathBase}{r.Path}";
        if (!jwt.TryGetPayloadValue("htm", out string htm) || htm != r.Method) return (null, "The DPoP proof's htm doesn't match the request method.");
        if (!jwt.TryGetPayloadValue("htu", out string htu) || !string.Equals(htu.Split('?', '#')[0], url, StringComparison.OrdinalIgnoreCase))
            return (null, "The DPoP proof's htu doesn't match the request URL.");
        if ((DateTime.UtcNow - jwt.IssuedAt).Duration() > ProofClockSkew) return (null, "The DPoP proof's iat is too far from now.");
        if (accessToken is not null && (!jwt.TryGetPayloadValue("ath", out string ath) || ath != Hash(accessToken)))
            return (null, "The DPoP proof's ath doesn't match the access token.");
        return (Base64UrlEncoder.Encode(key.ComputeJwkThumbprint()), null);
    }

    /// <summary>The test user's claims for the granted scopes; the profile scope also carries the email.</summary>
    Dictionary<string, object> UserClaims(string[] scopes)
    {
        var user = _state.Settings.User;
        var claims = new Dictionary<string, object> { ["sub"] = user.Subject };
        if (scopes.Contains("profile"))
        {
            claims["name"] = user.Name;
            claims["given_name"] = user.GivenName;
            claims["family_name"] = user.FamilyName;
            claims["preferred_username"] = user.UserName;
            claims["email"] = user.Email;
        }
        if (scopes.Contains("roles")) claims["role"] = user.Roles;
        if (scopes.Contains("streams")) claims["streams"] = user.Streams;
        if (scopes.Contains(LanguageSport.ClaimType)) claims[LanguageSport.ClaimType] = user.LanguageSports;
        return claims;
    }

    string Sign(Dictionary<string, object> claims, string audience, DateTime now, TimeSpan lifetime, string? type) =>
        _handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Issuer, Audience = audience, Claims = claims, IssuedAt = now, NotBefore = now,
            Expires = now + lifetime, SigningCredentials = _signing, TokenType = type,
        });

    /// <summary>Only the app's loopback listener may receive codes and sign-out redirects.</summary>
    static bool IsLoopback(string uri, string path) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == "http" && u.Host == "127.0.0.1"
        && u.AbsolutePath == path && u.Query == "" && u.Fragment == "";

    /// <summary>base64url(SHA-256(text)), as used by PKCE S256 and the DPoP ath claim.</summary>
    static string Hash(string text) => Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(text)));

    static string NewHandle() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

    static IResult TokenError(int status, string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: status);

    static IResult Page(int status, string title, string message) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head>" +
        $"<body style=\"font-family:system-ui,sans-serif\"><h1>{title}</h1><p>{WebUtility.HtmlEncode(message)}</p></body></html>",
        "text/html; charset=utf-8", statusCode: status);
}
