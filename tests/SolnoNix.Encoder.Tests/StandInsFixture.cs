using NAudio.Wave;
using SolnoNix.Encoder.Core;
using SolnoNix.Encoder.Core.Platform;
using SolnoNix.Stubs.Platform;
using SolnoNix.Stubs.Servers;
using Velopack;
using Xunit;

namespace SolnoNix.Encoder.Tests;

/// <summary>Starts the stand-in servers once for the tests that talk to them, with a tone WAV as the stand-in input.</summary>
public sealed class StandInsFixture : IAsyncLifetime
{
    public string Root { get; } = Directory.CreateTempSubdirectory("solnonix-tests-").FullName;
    public StandInHost Host { get; private set; } = null!;
    public string BrowserLog => Path.Combine(Root, "browser.log");

    public async Task InitializeAsync()
    {
        // As Program.Main does first, so the update manager can tell a dev run.
        VelopackApp.Build().Run();
        var wav = Path.Combine(Root, "input.wav");
        using (var writer = new WaveFileWriter(wav, new WaveFormat(48000, 16, 1)))
            for (int i = 0; i < 48000; i++) writer.WriteSample(0.5f * MathF.Sin(i * 2 * MathF.PI * 440 / 48000));
        Environment.SetEnvironmentVariable("SOLNONIX_STUB_INPUT_WAV", wav);
        Environment.SetEnvironmentVariable("SOLNONIX_STUB_BROWSER_LOG", BrowserLog);
        Environment.SetEnvironmentVariable("SOLNONIX_ORIGIN_HOST", "127.0.0.1");
        Host = await StandIns.StartAsync(new StandInOptions { ApiPort = 0, IdentityPort = 0, DataDirectory = Path.Combine(Root, "servers"), Log = _ => { } });
    }

    /// <summary>An encoder as App builds it, on the stand-in platform, keeping its files under the named folder;
    /// ffmpeg is Debian's, which the desktop build links beside the program.</summary>
    public EncoderController NewEncoder(string name, string ffmpeg = "/usr/bin/ffmpeg")
    {
        var dir = Path.Combine(Root, name);
        return new EncoderController(new EncoderEndpoints(Host.ApiUrl, Host.IdentityUrl, Host.UpdateFeedUrl),
            new EncoderPaths(Path.Combine(dir, "session"), Path.Combine(dir, "proofkey"), Path.Combine(dir, "UserSettings.json"), ffmpeg, dir),
            new StubAudioPlatform(), new StubSecretStore(), new StubBrowserLauncher(), new InlineUi());
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();

    sealed class InlineUi : IUiDispatcher
    {
        public void Invoke(Action action) => action();
        public T Invoke<T>(Func<T> func) => func();
        public void Post(Action action) => action();
        public IDisposable StartTimer(TimeSpan interval, Action tick) => new Timer(_ => tick(), null, interval, interval);
    }
}

[CollectionDefinition("stand-ins")]
public sealed class StandInsCollection : ICollectionFixture<StandInsFixture>;
