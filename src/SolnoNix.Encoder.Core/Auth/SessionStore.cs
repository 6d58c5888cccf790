using System.IO;
using System.Linq;
using System.Text.Json;
using Duende.IdentityModel.OidcClient;
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Encoder.Core.Auth;

/// <summary>
/// Persists the sign-in session (tokens and claims) to a file, protected by the
/// platform secret store.
/// </summary>
public class SessionStore
{
    private readonly ISecretStore _secrets;
    private readonly string _sessionFile;

    public SessionStore(ISecretStore secrets, string sessionFile)
    {
        _secrets = secrets;
        _sessionFile = sessionFile;
    }

    public void Store(LoginResult loginResult)
    {
        // Only the identity token, refresh token and claims are kept; the access token is not
        // written, so it has to be obtained again after a restart.
        Store(new Session
        {
            IdToken = loginResult.IdentityToken,
            RefreshToken = loginResult.RefreshToken,
            Claims = loginResult.User.Claims.Select(c => new ClaimData(c.Type, c.Value)),
        });
    }

    public void Store(Session session)
    {
        var json = JsonSerializer.Serialize(session);
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionFile)!);
        File.WriteAllText(_sessionFile, _secrets.Protect(json));
    }

    /// <summary>The stored session, or null when none has been saved.</summary>
    public Session? Get()
    {
        if (File.Exists(_sessionFile))
        {
            var protectedJson = File.ReadAllText(_sessionFile);
            // The file holds protected text, so it is unprotected before it is parsed; a file that
            // fails to unprotect or parse throws here instead of returning null.
            return JsonSerializer.Deserialize<Session>(_secrets.Unprotect(protectedJson));
        }
        return null;
    }

    public void Delete()
    {
        File.Delete(_sessionFile);
    }
}
