/*
 * Starts the stand-ins for the servers the encoder talks to, in this process: the identity server
 * (default http://127.0.0.1:5081), the API with its stream hub, crowd beds, snippet routes and the
 * update feed at /updates (default http://127.0.0.1:5080), and the RTMP origin (127.0.0.1:1935).
 * Ports may be 0 so tests can host everything on free ports.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.FileProviders;

namespace SolnoNix.Stubs.Servers;

public sealed record StandInOptions
{
    public int ApiPort { get; init; } = 5080;
    public int IdentityPort { get; init; } = 5081;
    public int RtmpPort { get; init; } = 1935;
    /// <summary>Recordings, uploads, clips and crowd beds go here; its updates/ folder is the update feed, served as releases are put into it.</summary>
    public string DataDirectory { get; init; } = Environment.GetEnvironmentVariable("SOLNONIX_STUB_DATA")
                                                 ?? Path.Combine(Path.GetTempPath(), "solnonix-stand-ins");
    /// <summary>The test user and the publishing points; read from SettingsFile when not given.</summary>
    public StandInSettings? Settings { get; init; }
    public string SettingsFile { get; init; } = Path.Combine(AppContext.BaseDirectory, "standins.json");
    public string Ffmpeg { get; init; } = "ffmpeg";
    public Action<string> Log { get; init; } = line => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
}

/// <summary>The running stand-ins; disposing stops them.</summary>
public sealed class StandInHost(StandInState state, Identity identity, WebApplication identityApp, WebApplication api, RtmpOrigin origin) : IAsyncDisposable
{
    public StandInState State => state;
    public Identity Identity => identity;
    public string IdentityUrl => identity.Issuer;
    public string ApiUrl { get; } = api.Urls.First();
    public string UpdateFeedUrl => ApiUrl + "/updates";
    public int RtmpPort => origin.Port;
    public string RecordingsDirectory => origin.RecordingsDirectory;
    /// <summary>Fires on Ctrl+C or SIGTERM, which the hosts catch.</summary>
    public CancellationToken Stopping => api.Lifetime.ApplicationStopping;

    public async ValueTask DisposeAsync()
    {
        await origin.DisposeAsync();
        await api.DisposeAsync();
        await identityApp.DisposeAsync();
    }
}

public static class StandIns
{
    public static async Task<StandInHost> StartAsync(StandInOptions options)
    {
        Directory.CreateDirectory(options.DataDirectory);
        var state = new StandInState(options.Settings ?? StandInSettings.Load(options.SettingsFile), options.DataDirectory, options.Ffmpeg, options.Log);
        state.CrowdBeds.Seed();
        var identity = new Identity(state);

        var identityApp = Build(options.IdentityPort, _ => { });
        identity.Map(identityApp);
        await identityApp.StartAsync();
        identity.Issuer = identityApp.Urls.First();

        var api = Build(options.ApiPort, services =>
        {
            services.AddSingleton(state);
            services.AddSignalR();
            services.AddAuthorization();
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
            {
                // Options are built on first use, after the identity server knows its address.
                o.MapInboundClaims = false;
                o.TokenValidationParameters = identity.AccessTokenParameters;
                // Browsers can't set headers on a WebSocket, so the hub also takes ?access_token=.
                o.Events = new JwtBearerEvents
                {
                    OnMessageReceived = c =>
                    {
                        if (c.Request.Path.StartsWithSegments("/streamhub") && c.Request.Query["access_token"] is { Count: > 0 } token)
                            c.Token = token;
                        return Task.CompletedTask;
                    },
                };
            });
        });
        api.UseAuthentication();
        api.UseAuthorization();
        api.MapHub<StreamHub>("/streamhub");
        CrowdBedStore.Map(api, state);
        Snippets.Map(api, state);
        UploadStore.Map(api, state);
        api.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(state.CrowdBeds.ServedDirectory), RequestPath = "/files/crowdbeds",
        });
        string feed = Path.GetFullPath(Path.Combine(options.DataDirectory, "updates"));
        Directory.CreateDirectory(feed);
        api.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(feed), RequestPath = "/updates", ServeUnknownFileTypes = true,
        });
        await api.StartAsync();
        state.Hub = api.Services.GetRequiredService<IHubContext<StreamHub>>();

        var origin = new RtmpOrigin(state, options.RtmpPort);
        var host = new StandInHost(state, identity, identityApp, api, origin);
        state.Log($"stand-ins up: identity {host.IdentityUrl}, api {host.ApiUrl}, update feed {host.UpdateFeedUrl}, rtmp 127.0.0.1:{host.RtmpPort}, data {options.DataDirectory}");
        return host;
    }

    static WebApplication Build(int port, Action<IServiceCollection> services)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // The key ring is only for ASP.NET's own cookies, which these stand-ins don't use.
        builder.Logging.AddFilter("Microsoft.AspNetCore.DataProtection", LogLevel.Error);
        services(builder.Services);
        return builder.Build();
    }
}
