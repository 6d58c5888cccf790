using System.Diagnostics;
using SolnoNix.Encoder.Core.Audio;
using SolnoNix.Encoder.Core.Auth;
using SolnoNix.Encoder.Core.Broadcast;
using SolnoNix.Encoder.Core.Hub;
using SolnoNix.Encoder.Core.Platform;
using SolnoNix.Encoder.Core.Settings;
using SolnoNix.Encoder.Core.Snippet;

namespace SolnoNix.Encoder.Core;

/// <summary>
/// The engine the window drives: it builds the parts (settings, sign-in, live control, broadcast,
/// crowd beds, snippets, updates), joins their events, and forwards the view's commands to them.
/// Status and state notices are posted to the UI thread.
/// </summary>
public sealed class EncoderController
{
    private readonly IUiDispatcher _ui;
    private int? _deviceId;
    private bool _loggingIn;

    public EncoderController(EncoderEndpoints endpoints, EncoderPaths paths, IAudioPlatform audio,
                             ISecretStore secrets, IBrowserLauncher browser, IUiDispatcher ui)
    {
        _ui = ui;
        Audio = audio;
        var settingsManager = new SettingsManager<UserSettings>(paths.SettingsFile);
        UserSettings? saved = null;
        // A corrupt settings file starts the app on defaults; the next save replaces it.
        try { saved = settingsManager.LoadSettings(); } catch { }
        Settings = saved ?? new UserSettings();
        SelectedInputChannel = Settings.InputChannel;

        Auth = new AuthService(endpoints, secrets, new SessionStore(secrets, paths.Session), browser, paths.ProofKeyFile);
        Live = new LiveControlService(endpoints, Auth, Settings, ui, SetStatus);
        Broadcast = new BroadcastController(audio, Live, settingsManager, Settings, ui, SetStatus,
            paths.FfmpegExecutable, paths.DataDirectory);
        CrowdBeds = new CrowdBedLibrary(endpoints, Auth.GetAccessTokenAsync,
            Path.Combine(paths.DataDirectory, "crowdbeds"), m => Trace.WriteLine(m));
        Snippet = new SnippetController(Broadcast, Live, new BespokeUploader(endpoints, Auth), Settings, ui, SetStatus);
        Updates = new UpdateService(endpoints.UpdateFeed, paths.DataDirectory)
        {
            WantBeta = () => InstallBetaVersions,
            IsBusy = () => Broadcast.IsBroadcasting || Broadcast.IsStopping || Snippet.Phase != SnippetPhase.None,
        };

        Auth.Status += SetStatus;
        Auth.SessionLost += () => _ui.Post(() =>
        {
            SetStatus("Your login has expired — please log in again.");
            _ = Live.DisconnectAsync();
        });
        Live.Changed += RaiseState;
        // The Controller can end this encoder's broadcast on the instance it is publishing to.
        Live.StopPublisherReceived += instance =>
        {
            if (Broadcast.IsBroadcasting && instance == Settings.Instance)
            {
                Broadcast.LogAction("stop requested from the Controller");
                _ = StopAsync();
            }
        };
        Broadcast.Changed += () =>
        {
            // A broadcast starting cancels an update download in flight.
            Updates.NotifyBusy();
            RaiseState();
        };
        Snippet.Changed += RaiseState;
    }

    public IAudioPlatform Audio { get; }
    public UserSettings Settings { get; }
    public AuthService Auth { get; }
    public LiveControlService Live { get; }
    public BroadcastController Broadcast { get; }
    public CrowdBedLibrary CrowdBeds { get; }
    public SnippetController Snippet { get; }
    public UpdateService Updates { get; }

    /// <summary>The input channel the next broadcast uses: an input's index, -1 mixed or -2 auto.</summary>
    public int SelectedInputChannel { get; private set; }

    public event Action<string>? StatusChanged;
    public event Action? StateChanged;
    /// <summary>A crowd-bed refresh brought a new catalogue.</summary>
    public event Action<IReadOnlyList<CrowdBedEntry>>? CrowdBedsChanged;

    public void SetStatus(string text) => _ui.Post(() => StatusChanged?.Invoke(text));

    private void RaiseState() => _ui.Post(() => StateChanged?.Invoke());

    public ControlState GetControlState() => new(
        IsLoggedIn: Auth.IsLoggedIn,
        IsLoggingIn: _loggingIn,
        IsConnected: Live.IsConnected,
        HasInstance: Live.HasSelectedPubPoint,
        InstanceRunning: Live.SelectedInstanceIsRunning,
        StartingInstance: Live.StartingInstance,
        IsLive: Broadcast.IsBroadcasting,
        IsStopping: Broadcast.IsStopping,
        IsSnippetActive: Snippet.Phase != SnippetPhase.None);

    /// <summary>Restores the saved session, if any; nothing goes to the network yet.</summary>
    public void Initialize()
    {
        try
        {
            if (Auth.Initialize() is { } message) SetStatus(message);
        }
        catch (Exception ex)
        {
            SetStatus($"Couldn't restore the login: {ex.Message}");
        }
        RaiseState();
    }

    /// <summary>Checks for updates and, when signed in, connects to the hub.</summary>
    public void Start()
    {
        _ = Updates.CheckAsync();
        if (Auth.IsLoggedIn) _ = ConnectAsync();
    }

    /// <summary>
    /// Called as the window closes: a running broadcast is ended and a downloaded update is left
    /// to install once the process has exited.
    /// </summary>
    public void Shutdown()
    {
        if (Broadcast.IsBroadcasting) _ = Broadcast.EndAsync();
        _ = Live.DisconnectAsync();
        Updates.ApplyOnExit();
    }

    private async Task ConnectAsync()
    {
        SetStatus("Connecting…");
        await Live.ConnectAsync();
        try
        {
            if (await CrowdBeds.RefreshAsync() is { } beds) _ui.Post(() => CrowdBedsChanged?.Invoke(beds));
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"crowd beds: refresh failed ({ex.Message})");
        }
    }

    public async Task LoginAsync()
    {
        if (_loggingIn || Auth.IsLoggedIn) return;
        _loggingIn = true;
        RaiseState();
        SetStatus("Finish logging in in your browser…");
        try
        {
            if (await Auth.LoginAsync() is { } error) SetStatus(error);
            else await ConnectAsync();
        }
        catch (Exception ex)
        {
            SetStatus($"Login failed: {ex.Message}");
        }
        finally
        {
            _loggingIn = false;
            RaiseState();
        }
    }

    public async Task LogoutAsync()
    {
        await StopAsync();
        await Live.DisconnectAsync();
        await Auth.LogoutAsync();
        SetStatus("Logged out.");
        RaiseState();
    }

    public void SelectInputDevice(int? deviceId) => _deviceId = deviceId;

    public void SelectInputChannel(int channel) => SelectedInputChannel = channel;

    public void SelectInstance(string? instance)
    {
        if (instance is null || instance == Live.SelectedInstance) return;
        Live.SelectInstance(instance);
        Broadcast.ResetAutoLive();
        // While live, Settings.Instance names the instance being published to, so it stays.
        if (!Broadcast.IsBroadcasting)
        {
            Settings.Instance = instance;
            Broadcast.SaveSettings();
        }
    }

    public async Task BroadcastAsync()
    {
        if (Broadcast.IsBroadcasting || Broadcast.IsStopping) return;
        if (Live.SelectedInstance is not { } instance)
        {
            SetStatus("Choose a publishing point first.");
            return;
        }
        if (_deviceId is not { } deviceId)
        {
            SetStatus("Choose an input device first.");
            return;
        }
        try
        {
            await Broadcast.StartAsync(deviceId, SelectedInputChannel, instance);
        }
        catch (Exception ex)
        {
            if (Broadcast.IsBroadcasting) await Broadcast.EndAsync();
            SetStatus($"Couldn't start the broadcast: {ex.Message}");
        }
    }

    public async Task StopAsync()
    {
        if (!Broadcast.IsBroadcasting) return;
        Snippet.Abort(closePopup: true);
        await Broadcast.EndAsync();
    }

    /// <summary>The saved choice, else the channel the installed build came from; never for a dev build.</summary>
    public bool InstallBetaVersions => Updates.IsInstalled && (Settings.InstallBetaVersions ?? Updates.InstalledOnBetaChannel);

    public void SetInstallBetaVersions(bool value)
    {
        Settings.InstallBetaVersions = value;
        Broadcast.SaveSettings();
        _ = Updates.RecheckAsync();
    }

    /// <summary>False when no update is ready or the encoder is busy, so nothing restarts.</summary>
    public bool RestartToUpdate()
    {
        if (!Updates.HasPendingUpdate || Updates.IsBusy()) return false;
        try
        {
            Updates.ApplyNowAndRestart();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
