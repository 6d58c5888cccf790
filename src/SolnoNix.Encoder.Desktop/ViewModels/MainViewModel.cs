/*
 * Binds the encoder window to an EncoderController and keeps the two in step in both directions.
 * The constructor restores the saved device, input channel, bit and sample rates, gains and
 * crowd-bed list from the engine, subscribes to its events, and then calls Initialize; Activate
 * later loads the chosen bed and starts the engine. Engine events set observable properties here,
 * and user edits flow back out through the generated On…Changed hooks into engine setters. The
 * shared _syncing flag marks copies coming from the engine so those hooks don't write them back,
 * while _activated and _applyingBeds decide when a crowd-bed selection actually loads audio.
 */
using System.Collections.ObjectModel;
using System.Text;
using SolnoNix.Encoder.Core;
using SolnoNix.Encoder.Core.Audio;
using SolnoNix.Encoder.Core.Broadcast;
using SolnoNix.Encoder.Core.Hub;
using SolnoNix.Encoder.Core.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SolnoNix.Encoder.Desktop.ViewModels;

/// <summary>
/// The window: everything the user sees, and most of what they do — signing in,
/// the instance picker, the audio source, the crowd noise bed, the mixer, the
/// meters, and the go-live controls.
///
/// It's a thin layer over <see cref="EncoderController"/>, which reports back
/// through events.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly EncoderController _encoder;
    private readonly IBrowserLauncher _browser;
    /// <summary>
    /// Set while engine state is copied into this view model (instances, input channels, gains,
    /// beta choice); the change hooks check it so those copies aren't sent back to the engine as
    /// user edits.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// False until Activate runs; until then crowd-bed selections only move the combo and load no
    /// audio, because Activate loads the final choice once.
    /// </summary>
    private bool _activated;

    [ObservableProperty] private ControlState _state;
    [ObservableProperty] private string _status;
    [ObservableProperty] private string _versionText;
    [ObservableProperty] private bool _versionIsUpdate;
    [ObservableProperty] private string _userName;
    [ObservableProperty] private string _userEmail;
    [ObservableProperty] private string _userInitials;
    [ObservableProperty] private IReadOnlyList<ClipButton> _switchButtons;
    [ObservableProperty] private string _switchLevelLabel;
    [ObservableProperty] private LiveDetails? _details;
    [ObservableProperty] private double _meterFraction;
    [ObservableProperty] private IReadOnlyList<StatsSegment> _stats;

    /// <summary>
    /// Initial values are written straight into the backing fields, so no change hook fires during
    /// construction; engine settings then overwrite the defaults. The events are subscribed before
    /// Initialize, so anything Initialize raises already reaches this view model.
    /// </summary>
    public MainViewModel(EncoderController encoder, IBrowserLauncher browser)
    {
        _status = "Idle";
        _versionText = "";
        _userName = "";
        _userEmail = "";
        _userInitials = "";
        _switchButtons = [];
        _switchLevelLabel = "show more";
        _stats = [];
        _inputChannels = [];
        _autoSelectInput = true;
        _instances = [];
        // Each preset rate from AudioQuality becomes an option labelled by AudioQuality.Label, so
        // this list and its labels follow that class.
        BitRates = [.. AudioQuality.BitRatesKbps.Select(k => new LabelledOption(AudioQuality.Label(k), k))];
        SampleRates = [new("44.1 kHz", 44100), new("48 kHz", 48000)];
        _connectionCheckText = "";
        _micGain = 1.0;
        _crowdGain = 0.30;
        _previewGlyph = "▶";
        _previewTooltip = "Preview crowd bed locally";

        _encoder = encoder;
        _browser = browser;

        _allInputDevices = encoder.Audio.GetInputDevices();
        var savedName = encoder.Settings.DeviceName;
        // A saved name wins over a saved id; if a name is saved but no device has it, the id isn't
        // tried and the first visible device is used instead.
        var savedDevice = savedName != null
            ? _allInputDevices.FirstOrDefault(d => d.Name == savedName)
            : _allInputDevices.FirstOrDefault(d => d.Id == encoder.Settings.DeviceId);
        // Loopback devices start shown only when the restored device is one, so a saved loopback
        // choice is still in the filtered list.
        _showLoopbackDevices = savedDevice?.IsLoopback == true;
        _inputDevices = VisibleInputDevices();
        _selectedInputDevice = savedDevice ?? _inputDevices.FirstOrDefault();
        // The engine is told the device straight away; this is null when no visible input exists.
        encoder.SelectInputDevice(_selectedInputDevice?.Id);
        // The engine's current channel is passed as the preferred one, so a saved mixed, auto or
        // single-input choice is restored; RebuildInputChannels also pushes it back once.
        RebuildInputChannels(_selectedInputDevice, encoder.SelectedInputChannel);

        var crowdDir = Path.Combine(AppContext.BaseDirectory, "audio");
        // Before the first sync there's no cache; fall back to the bundled bed.
        var cached = encoder.CrowdBeds.LoadCached();
        var beds = cached.Count > 0
            ? cached.Select(ToOption)
            : (IEnumerable<CrowdBedOption>)[new("original", "Original crowd noise", Path.Combine(crowdDir, "crowd-original.wav"))];
        // None is put first, so CrowdBeds[0] is the None entry and the list is never empty; later
        // code falls back to CrowdBeds[0].
        CrowdBeds = new(WithNone(beds));

        // First throws unless the engine's stored bit rate and sample rate are both among the
        // listed presets.
        _selectedBitRate = BitRates.First(o => o.Value == encoder.Broadcast.BitRateKbps);
        _selectedSampleRate = SampleRates.First(o => o.Value == encoder.Broadcast.SampleRate);

        // A device's native rate overrides the last-used one.
        if (SampleRateOf(_selectedInputDevice) is { } native)
        {
            // Set through the backing field, so OnSelectedSampleRateChanged doesn't run and the
            // engine is updated on the next line instead. Example: a device at 48000 selects the
            // 48 kHz preset; one at 96000 matches no preset and the saved rate stays.
            _selectedSampleRate = native;
            encoder.Broadcast.SampleRate = native.Value;
        }

        // Backing fields again, so the slider and checkbox hooks don't echo these values back to
        // the engine.
        _micGain = encoder.Broadcast.MicGain;
        _crowdGain = encoder.Broadcast.CrowdGain;
        _detailedDiagnostics = encoder.Broadcast.DetailedDiagnostics;

        encoder.StatusChanged += OnStatus;
        encoder.StateChanged += ApplyState;
        encoder.Live.InstancesChanged += RebuildInstances;
        encoder.Broadcast.MeterChanged += f => MeterFraction = f;
        encoder.Broadcast.StatsChanged += s => Stats = WithSeparators(s);
        encoder.Broadcast.GainsChanged += OnGainsChanged;
        // An engine request for a bed by key or name selects it; a name FindBed can't resolve
        // keeps the current selection, and after activation the selection hook loads the new one.
        encoder.Broadcast.CrowdBedRequested += name => SelectedCrowdBed = FindBed(name) ?? SelectedCrowdBed;
        encoder.CrowdBedsChanged += ApplyCrowdBeds;
        encoder.Broadcast.PreviewChanged += OnPreviewChanged;
        encoder.Broadcast.QualitySuggested += s => Suggestion = s;
        encoder.Updates.VersionTextChanged += (text, isUpdate) =>
        {
            VersionText = text;
            VersionIsUpdate = isUpdate;
            // Dev builds don't install beta versions, whatever the setting says.
            RefreshBetaChoice();
        };
        // UpdateReady is only ever set true here; CanRestartToUpdate is re-raised from it.
        encoder.Updates.PendingUpdateChanged += () => UpdateReady = true;
        encoder.Snippet.Opened += OnSnippetOpened;
        encoder.Snippet.Closed += OnSnippetClosed;

        // Read before Initialize so the bindings have a state to show; later states arrive through
        // StateChanged into ApplyState.
        _state = encoder.GetControlState();
        encoder.Initialize();
    }

    /// <summary>
    /// Only the first call does anything. It restores the saved bed for the live or saved instance,
    /// falls back to None, loads that bed into the engine and then starts the engine, so the bed is
    /// set before Start.
    /// </summary>
    public void Activate()
    {
        if (_activated)
        {
            return;
        }

        // Before `_activated` is set, so restoring the bed here doesn't load it
        // through OnSelectedCrowdBedChanged as well as below.
        ApplySavedCrowdBed(_encoder.Live.SelectedInstance ?? _encoder.Settings.Instance);
        // One that couldn't be found must not leave the combo blank with audio loaded.
        SelectedCrowdBed ??= CrowdBeds[0];
        _activated = true;
        // Unlike LoadSelectedCrowdBed, this doesn't call RememberCrowdBed, so activating doesn't
        // rewrite the instance's saved choice.
        _encoder.Broadcast.SetCrowdBed(SelectedCrowdBed.Path, SelectedCrowdBed.Name, SelectedCrowdBed.Key);
        _encoder.Start();
    }

    public void Shutdown() => _encoder.Shutdown();

    // ---- auth -------------------------------------------------------------

    /// <summary>
    /// The status line, minus the "Idle" noise: before the user has done
    /// anything the app is ready to log in, and "Idle" read as an error.
    /// </summary>
    public string LoginStatus => Status == "Idle" ? "" : Status;

    /// <summary>
    /// LoginStatus is computed from Status, so its change notice has to be raised by hand here.
    /// </summary>
    partial void OnStatusChanged(string value) => OnPropertyChanged(nameof(LoginStatus));

    /// <summary>
    /// CanRestartToUpdate depends on State.IsLive, so each new state re-raises it.
    /// </summary>
    partial void OnStateChanged(ControlState value) => OnPropertyChanged(nameof(CanRestartToUpdate));

    private void OnStatus(string text) => Status = text;

    /// <summary>
    /// Runs on every engine state change: it refreshes the control state, finishes a bed reload
    /// that was deferred during a broadcast once broadcasting has stopped, and re-reads the user,
    /// switcher and live details from the engine.
    /// </summary>
    private void ApplyState()
    {
        State = _encoder.GetControlState();
        if (_crowdBedReloadPending && !_encoder.Broadcast.IsBroadcasting)
        {
            LoadSelectedCrowdBed();
        }
        var session = _encoder.Auth.Session;
        UserName = session?.DisplayName ?? "";
        UserEmail = session?.FindClaim("email") ?? "";
        // Initials are the first two characters of the display name, not of its words. Example:
        // "ann lee" gives "AN", "q" gives "Q", and no session gives "".
        UserInitials = session?.DisplayName is { } name
            ? name.Length >= 2 ? name[..2].ToUpperInvariant() : name.ToUpperInvariant()
            : "";
        SwitchButtons = _encoder.Live.GetSwitchButtons();
        SwitchLevelLabel = _encoder.Live.SwitchLevelLabel;
        Details = _encoder.Live.GetDetails();
    }

    /// <summary>Puts a dot between the stats segments.</summary>
    private static IReadOnlyList<StatsSegment> WithSeparators(IReadOnlyList<StatsSegment> segments)
    {
        var result = new List<StatsSegment>();
        for (var i = 0; i < segments.Count; i++)
        {
            // Added before every segment but the first, so none leads or trails. Example: A, B, C
            // become A, dot, B, dot, C; an empty or one-item list is returned without separators.
            if (i > 0)
            {
                result.Add(new StatsSegment("  •  ", null));
            }
            result.Add(segments[i]);
        }
        return result;
    }

    // ---- input device -----------------------------------------------------

    /// <summary>Every device the machine has, loopback included. Stable for the
    /// window's life — the dropdown below is just a filtered view of this.</summary>
    private readonly IReadOnlyList<AudioInputDevice> _allInputDevices;

    /// <summary>
    /// The visible subset of _allInputDevices, rebuilt whenever ShowLoopbackDevices changes.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<AudioInputDevice> _inputDevices;
    [ObservableProperty] private bool _showLoopbackDevices;
    [ObservableProperty] private AudioInputDevice? _selectedInputDevice;

    /// <summary>
    /// Computed from the fixed full list, so it never needs a change notice.
    /// </summary>
    public bool HasLoopbackDevices => _allInputDevices.Any(d => d.IsLoopback);

    public bool ShowInputCog => true;

    /// <summary>
    /// Example: with loopback hidden, two microphones and one loopback device give a two-item list;
    /// with it shown, all three, in the original order.
    /// </summary>
    private IReadOnlyList<AudioInputDevice> VisibleInputDevices() =>
        [.. _allInputDevices.Where(d => ShowLoopbackDevices || !d.IsLoopback)];

    /// <summary>
    /// When hiding loopback removes the selected device, the first remaining device is selected, or
    /// null if none remain; that goes through OnSelectedInputDeviceChanged, which switches the
    /// engine and rebuilds the channels.
    /// </summary>
    partial void OnShowLoopbackDevicesChanged(bool value)
    {
        var selected = SelectedInputDevice;
        InputDevices = VisibleInputDevices();
        if (selected != null && !InputDevices.Contains(selected))
        {
            SelectedInputDevice = InputDevices.FirstOrDefault();
        }
    }

    partial void OnSelectedInputDeviceChanged(AudioInputDevice? value)
    {
        _encoder.SelectInputDevice(value?.Id);
        // The device's native rate is adopted only while not live; while live the sample rate is
        // left alone.
        if (!State.IsLive && SampleRateOf(value) is { } rate)
        {
            SelectedSampleRate = rate;
        }
        // A newly picked device starts on auto select: passing ChannelAuto turns AutoSelectInput
        // on whenever the device has two or more inputs.
        RebuildInputChannels(value, ChannelAuto);
    }

    // ---- the cog (device / input / sample rate) -----------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowInputChannels), nameof(ShowChannelPicker), nameof(ShowInputCog))]
    private IReadOnlyList<InputChannelOption> _inputChannels;

    [ObservableProperty] private bool _showInputSettings;
    [ObservableProperty] private InputChannelOption? _selectedInputChannel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowChannelPicker))]
    private bool _autoSelectInput;

    /// <summary>
    /// True only when the chosen device has more than one input — otherwise
    /// its mixed/selectable choice has nothing to choose between.
    /// </summary>
    public bool ShowInputChannels => InputChannels.Count > 1;

    [RelayCommand]
    private void ToggleInputSettings() => ShowInputSettings = !ShowInputSettings;

    /// <summary>
    /// True only when auto-select is off and there's actually a choice to make.
    /// </summary>
    public bool ShowChannelPicker => ShowInputChannels && !AutoSelectInput;

    partial void OnSelectedInputChannelChanged(InputChannelOption? value) => PushInputChannel();

    partial void OnAutoSelectInputChanged(bool value) => PushInputChannel();

    /// <summary>Channel values the engine takes besides a single input's index.</summary>
    private const int ChannelMixed = IAudioCapture.AllChannels;
    private const int ChannelAuto = IAudioCapture.AutoChannels;

    /// <summary>
    /// Maps the UI onto the engine's channel value. Example: a 4-input device with auto off and
    /// "Input 3" chosen sends 2; with auto on it sends -2; a mono device sends -1 whatever is
    /// selected. It is skipped while _syncing, so a rebuild sends one value at its end.
    /// </summary>
    private void PushInputChannel()
    {
        if (_syncing) return;
        // Fewer than two inputs means there's nothing to select between.
        _encoder.SelectInputChannel(InputChannels.Count >= 2
            ? AutoSelectInput ? ChannelAuto : SelectedInputChannel?.Channel ?? ChannelMixed
            : ChannelMixed);
    }

    /// <summary>
    /// The property sets inside run with _syncing on, so their hooks don't each push a value; the
    /// single PushInputChannel at the end sends the final state. ShowChannelPicker is raised
    /// unconditionally, because the setters only notify when their values actually change.
    /// </summary>
    private void RebuildInputChannels(AudioInputDevice? device, int preferred)
    {
        _syncing = true;
        try
        {
            // A null device counts as a single input and so gets no channel list.
            var channels = device?.Channels ?? 1;
            if (channels < 2)
            {
                InputChannels = [];
                SelectedInputChannel = null;
            }
            else
            {
                var mixedLabel = OperatingSystem.IsMacOS() && channels > 2
                    ? "Inputs 1 + 2 (mixed)"   // ffmpeg's coreaudio only hands 2
                    : "All inputs (mixed)";
                var items = new List<InputChannelOption> { new(mixedLabel, ChannelMixed) };
                // Example: 4 inputs give five options: the mixed entry (-1), then "Input 1" to
                // "Input 4" carrying channels 0 to 3.
                items.AddRange(Enumerable.Range(0, channels).Select(c => new InputChannelOption($"Input {c + 1}", c)));
                InputChannels = items;
                // ChannelAuto (-2) matches no option, so the mixed entry is selected underneath
                // and AutoSelectInput is turned on instead.
                SelectedInputChannel = items.FirstOrDefault(o => o.Channel == preferred) ?? items[0];
                AutoSelectInput = preferred == ChannelAuto;
            }
        }
        finally { _syncing = false; }
        OnPropertyChanged(nameof(ShowChannelPicker));
        PushInputChannel();
    }

    /// <summary>
    /// A null instance leaves the selection unchanged; a saved bed that isn't in the catalogue, or
    /// no saved bed at all, falls back to None.
    /// </summary>
    private void ApplySavedCrowdBed(string? instance)
    {
        if (instance is null) return;
        var saved = _encoder.Broadcast.SavedCrowdBedFor(instance);
        SelectedCrowdBed = FindBed(saved) ?? CrowdBeds[0];
    }

    /// <summary>
    /// Finds a bed by its stable key — or, for a name saved before keys existed,
    /// by the name or old fixed enum a user last had on this machine.
    /// </summary>
    private CrowdBedOption? FindBed(string? keyOrName)
    {
        // Tried in order, all ignoring case: key, then display name, then a legacy name mapped to
        // a key. Example: "cricket ground" matches no key or name, maps to "cricket", and returns
        // the bed with that key if the catalogue has one. A saved "None" is found by name.
        if (string.IsNullOrWhiteSpace(keyOrName)) return null;
        return CrowdBeds.FirstOrDefault(c => string.Equals(c.Key, keyOrName, StringComparison.OrdinalIgnoreCase))
            ?? CrowdBeds.FirstOrDefault(c => string.Equals(c.Name, keyOrName, StringComparison.OrdinalIgnoreCase))
            ?? (LegacyBedNames.TryGetValue(keyOrName, out var key)
                ? CrowdBeds.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase))
                : null);
    }

    /// <summary>Before ambience keys existed the picker was a fixed enum.</summary>
    private static readonly Dictionary<string, string> LegacyBedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Football crowd"] = "football", ["Football stadium"] = "football",
        ["Cricket crowd"] = "cricket", ["Cricket ground"] = "cricket",
        ["Original crowd noise"] = "original",
    };

    /// <summary>
    /// Carries an entry's key, name and path into the option the combo shows.
    /// </summary>
    private static CrowdBedOption ToOption(CrowdBedEntry entry) => new(entry.Key, entry.Name, entry.Path);

    /// <summary>
    /// "None" is always available, first in the list.
    /// </summary>
    private static IEnumerable<CrowdBedOption> WithNone(IEnumerable<CrowdBedOption> beds) =>
        [new(null, "None", null), .. beds];

    /// <summary>
    /// Applies a fresh catalogue in place, keeping the selection where it can.
    /// </summary>
    public void ApplyCrowdBeds(IReadOnlyList<CrowdBedEntry> entries)
    {
        var previous = SelectedCrowdBed;
        _applyingBeds = true;
        try
        {
            CrowdBeds.Clear();
            foreach (var option in WithNone(entries.Select(ToOption)))
            {
                CrowdBeds.Add(option);
            }

            // While broadcasting, keep the bed that's playing rather than the
            // instance's saved one.
            var instance = _encoder.Live.SelectedInstance ?? _encoder.Settings.Instance;
            var saved = _encoder.Broadcast.IsBroadcasting ? null : FindBed(_encoder.Broadcast.SavedCrowdBedFor(instance));
            SelectedCrowdBed = saved ?? (previous?.Key is { } key
                ? CrowdBeds.FirstOrDefault(c => c.Key == key) ?? CrowdBeds[0]
                : CrowdBeds[0]);
        }
        finally
        {
            _applyingBeds = false;
        }

        // Before activation, Activate loads whatever bed is selected.
        if (_activated && SelectedCrowdBed != previous)
        {
            if (_encoder.Broadcast.IsBroadcasting)
            {
                // Leave the running stream alone; ApplyState loads it once the
                // broadcast stops.
                _crowdBedReloadPending = true;
                return;
            }
            LoadSelectedCrowdBed();
        }
    }

    /// <summary>
    /// Set when a catalogue change picked a different bed during a broadcast; ApplyState clears it
    /// by loading that bed once IsBroadcasting is false.
    /// </summary>
    private bool _crowdBedReloadPending;

    /// <summary>
    /// The pending flag is cleared first, even when nothing is selected. The bed is loaded into the
    /// engine and remembered for the live instance under its key, or under its name when it has no
    /// key; for None that name is "None", which FindBed resolves again later.
    /// </summary>
    private void LoadSelectedCrowdBed()
    {
        _crowdBedReloadPending = false;
        var option = SelectedCrowdBed;
        if (option is null)
        {
            return;
        }

        _encoder.Broadcast.SetCrowdBed(option.Path, option.Name, option.Key);
        _encoder.Broadcast.RememberCrowdBed(_encoder.Live.SelectedInstance, option.Key ?? option.Name);
    }

    /// <summary>
    /// True only while ApplyCrowdBeds is refilling CrowdBeds; OnSelectedCrowdBedChanged ignores
    /// changes made then.
    /// </summary>
    private bool _applyingBeds;

    [ObservableProperty] private IReadOnlyList<InstanceOption> _instances;
    [ObservableProperty] private InstanceOption? _selectedInstance;

    /// <summary>
    /// A user's pick goes to the engine, while a pick made by RebuildInstances under _syncing
    /// doesn't, since it came from the engine. Either way the instance's saved bed is selected, and
    /// after activation that loads it.
    /// </summary>
    partial void OnSelectedInstanceChanged(InstanceOption? value)
    {
        if (!_syncing)
        {
            _encoder.SelectInstance(value?.Instance);
        }
        ApplySavedCrowdBed(value?.Instance);
    }

    private void RebuildInstances()
    {
        _syncing = true;
        try
        {
            Instances = _encoder.Live.Instances;
            // If no option matches the engine's selected instance, SelectedInstance becomes null.
            SelectedInstance = Instances.FirstOrDefault(i => i.Instance == _encoder.Live.SelectedInstance);
        }
        finally { _syncing = false; }
    }

    // ---- options ----------------------------------------------------------

    public IReadOnlyList<LabelledOption> BitRates { get; }
    public IReadOnlyList<LabelledOption> SampleRates { get; }

    [ObservableProperty] private LabelledOption? _selectedBitRate;
    [ObservableProperty] private LabelledOption? _selectedSampleRate;

    /// <summary>
    /// Deselecting (null) leaves the engine's rate unchanged. BitRateAdvice is computed, so it is
    /// re-raised by hand either way.
    /// </summary>
    partial void OnSelectedBitRateChanged(LabelledOption? value)
    {
        if (value != null)
        {
            _encoder.Broadcast.BitRateKbps = value.Value;
        }
        OnPropertyChanged(nameof(BitRateAdvice));
    }

    partial void OnSelectedSampleRateChanged(LabelledOption? value)
    {
        if (value != null)
        {
            _encoder.Broadcast.SampleRate = value.Value;
        }
        OnPropertyChanged(nameof(SampleRateAdvice));
    }

    /// <summary>The preset matching the device's own rate, if there is one.</summary>
    private LabelledOption? SampleRateOf(AudioInputDevice? device) =>
        device is { SampleRate: > 0 } d ? SampleRates.FirstOrDefault(o => o.Value == d.SampleRate) : null;

    /// <summary>Why the current level sounds how it does, for underneath the sliders.</summary>
    public string BitRateAdvice => AudioQuality.BitRateAdvice(SelectedBitRate?.Value ?? 0);
    public string SampleRateAdvice => AudioQuality.SampleRateAdvice(SelectedSampleRate?.Value ?? 0);

    /// <summary>
    /// Filled both by the engine's QualitySuggested event and by CheckConnection; setting it to
    /// null hides the suggestion and its button.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSuggestion), nameof(SuggestionText), nameof(CanApplySuggestion), nameof(ApplySuggestionLabel))]
    private QualitySuggestion? _suggestion;

    public bool HasSuggestion => Suggestion is not null;
    public string SuggestionText => Suggestion?.Message ?? "";
    /// <summary>
    /// A suggestion can carry only a message, with NewKbps null; it is then shown without an apply
    /// button.
    /// </summary>
    public bool CanApplySuggestion => Suggestion?.NewKbps is not null;
    public string ApplySuggestionLabel => Suggestion?.NewKbps is { } kbps ? $"Use {kbps} kbps" : "";

    [RelayCommand]
    private void ApplySuggestion()
    {
        if (Suggestion?.NewKbps is { } kbps)
        {
            SelectedBitRate = BitRates.FirstOrDefault(o => o.Value == kbps) ?? SelectedBitRate;
        }
        Suggestion = null;
    }

    [RelayCommand]
    private void DismissSuggestion() => Suggestion = null;

    // ---- connection check -------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCheckConnection))]
    private bool _isCheckingConnection;
    /// <summary>What the check turned up, in a sentence.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConnectionCheckText))]
    private string _connectionCheckText;
    /// <summary>Colours the result line.</summary>
    [ObservableProperty] private string? _connectionCheckSeverity;

    public bool HasConnectionCheckText => ConnectionCheckText.Length > 0;
    public bool CanCheckConnection => !IsCheckingConnection;

    [RelayCommand]
    private async Task CheckConnection()
    {
        IsCheckingConnection = true;
        ConnectionCheckSeverity = null;
        ConnectionCheckText = "Checking the connection…";
        try
        {
            var result = await ConnectionCheck.RunAsync(8, ConnectionCheck.Host, ConnectionCheck.Port, default);
            ConnectionCheckText = result.Summary;
            ConnectionCheckSeverity = result.Severity;
            // A check that finds the line can't keep up with the chosen rate is
            // the same invitation to back off the send rate that the monitor
            // makes, just with evidence attached.
            if (result.RecommendedKbps is { } recommended && recommended < (SelectedBitRate?.Value ?? 0))
            {
                // Example: at 128 kbps a recommendation of 96 creates a suggestion; 160 doesn't,
                // and neither does 96 when no rate is selected, since that compares against 0.
                Suggestion = new QualitySuggestion(recommended,
                    $"Your connection check suggests {recommended} kbps for this broadcast.");
            }
        }
        catch (Exception ex)
        {
            ConnectionCheckText = $"The check couldn't run: {ex.Message}";
            ConnectionCheckSeverity = "err";
        }
        finally
        {
            IsCheckingConnection = false;
        }
    }

    [ObservableProperty] private bool _detailedDiagnostics;

    /// <summary>
    /// Written straight to the engine; the constructor set the backing field, so loading the saved
    /// value doesn't echo.
    /// </summary>
    partial void OnDetailedDiagnosticsChanged(bool value) => _encoder.Broadcast.DetailedDiagnostics = value;

    [RelayCommand]
    private void ShowBroadcastLog()
    {
        // A failure to open the folder is shown on the status line rather than thrown out of the
        // command.
        try { _browser.Open(_encoder.Broadcast.LogFolder); }
        catch (Exception ex) { Status = $"Couldn't open the log folder: {ex.Message}"; }
    }

    /// <summary>
    /// Only builds installed by the updater offer the beta choice; RefreshBetaChoice re-raises this
    /// whenever the version text changes.
    /// </summary>
    public bool CanChooseBeta => _encoder.Updates.IsInstalled;

    /// <summary>Re-syncs the checkbox from the engine without writing it back.</summary>
    private void RefreshBetaChoice()
    {
        _syncing = true;
        try { InstallBetaVersions = _encoder.InstallBetaVersions; }
        finally { _syncing = false; }
        OnPropertyChanged(nameof(CanChooseBeta));
    }

    // ---- updates ----------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRestartToUpdate))]
    private bool _updateReady;

    [ObservableProperty] private bool _installBetaVersions;

    /// <summary>
    /// Only user toggles reach the engine and the status line; the copy RefreshBetaChoice makes
    /// under _syncing returns here early.
    /// </summary>
    partial void OnInstallBetaVersionsChanged(bool value)
    {
        if (_syncing)
        {
            return;
        }
        _encoder.SetInstallBetaVersions(value);
        Status = value
            ? "Beta versions on — checking for the newest beta or normal release."
            : "Beta versions off — you'll move to the next normal release when it is newer.";
    }

    /// <summary>
    /// Re-raised when UpdateReady changes, through its attribute, and when State changes, through
    /// OnStateChanged, so the button hides while live.
    /// </summary>
    public bool CanRestartToUpdate => UpdateReady && !State.IsLive;

    [RelayCommand]
    private void RestartToUpdate()
    {
        // A false result leaves the app running, and the status line says the update installs on
        // close.
        if (!_encoder.RestartToUpdate())
        {
            Status = "Can't restart to update right now — the update installs when you close the Encoder.";
        }
    }

    /// <summary>Lets the window put text on the clipboard — this class is UI-free.</summary>
    public event Action<string>? CopyToClipboardRequested;

    [RelayCommand]
    private async Task CopyDiagnosticsAsync()
    {
        Status = "Collecting diagnostics…";
        string report;
        try
        {
            report = await BuildDiagnosticsAsync();
        }
        catch (Exception ex)
        {
            Status = $"Couldn't collect diagnostics: {ex.Message}";
            return;
        }
        CopyToClipboardRequested?.Invoke(report);
        Status = "Diagnostics copied to the clipboard — paste them into a message to support.";
    }

    /// <summary>
    /// Builds a plain-text report: a header, then "label: value" lines for time, updater state,
    /// platform and user, a blank line, the current audio and broadcast settings, ffmpeg's version
    /// and data folder, and finally the tails of three logs.
    /// </summary>
    private async Task<string> BuildDiagnosticsAsync()
    {
        var updates = _encoder.Updates;
        var sb = new StringBuilder();
        sb.AppendLine("Northwind Broadcast Encoder diagnostics");
        // A null value prints as nothing after the colon, so a missing setting still gets its
        // line.
        void line(string label, string? value) => sb.AppendLine($"{label}: {value}");

        line("Time", DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        // A build not installed by the updater is reported as a dev build instead of a version
        // number.
        line("Version", updates.IsInstalled ? $"v{updates.CurrentVersionText}" : "dev build (not installed by the updater, so it will not update)");
        if (updates.UpdatedFromVersionText is not null)
        {
            line("Updated from", $"v{updates.UpdatedFromVersionText}");
        }
        line("Update ready", updates.PendingVersionText is { } pending ? $"v{pending}" : "none");
        line("Update feed", updates.FeedUrl);
        line("Last update error", updates.LastError ?? "none");
        line("App location", AppContext.BaseDirectory);
        line("OS", $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}); app built for {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
        line(".NET", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
        // Signed-in status is judged by UserName, which ApplyState copies from the session.
        line("Signed in as", string.IsNullOrEmpty(UserName) ? "not signed in" : $"{UserName} <{UserEmail}>");

        sb.AppendLine();
        line("Input device", SelectedInputDevice?.Name);
        line("Input", AutoSelectInput ? "auto select" : SelectedInputChannel?.Label);
        line("Sample rate", SelectedSampleRate?.Label);
        line("Bit rate", SelectedBitRate?.Label);
        line("Publishing point", _encoder.Settings.Instance);
        line("Crowd bed", SelectedCrowdBed?.Name);
        line("Mic / crowd gain", $"{MicGain:0.00} / {CrowdGain:0.00}");
        line("Broadcasting", _encoder.Broadcast.IsBroadcasting ? "yes" : "no");
        line("Status line", Status);

        var ffmpeg = AppEnvironment.Paths.FfmpegPath;
        line("ffmpeg", $"{ffmpeg} — {await FfmpegVersionAsync(ffmpeg)}");
        line("Data folder", AppEnvironment.DataDirectory);

        static void section(string title, string path, int lines, StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine($"--- {title} (last {lines} lines of {path}) ---");
            try
            {
                if (!File.Exists(path))
                {
                    sb.AppendLine("(none)");
                    return;
                }
                var tail = new Queue<string>();
                foreach (var l in File.ReadLines(path))
                {
                    tail.Enqueue(l);
                    if (tail.Count > lines)
                    {
                        tail.Dequeue();
                    }
                }
                foreach (var l in tail)
                {
                    sb.AppendLine(l);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"(couldn't read: {ex.Message})");
            }
        }
        // Tails of 10, 15 and 40 lines; the broadcast log is read from the engine's log folder,
        // the other two from the data folder.
        section("Update log", Path.Combine(AppEnvironment.DataDirectory, "update.log"), 10, sb);
        section("Crash log", Path.Combine(AppEnvironment.DataDirectory, "crash.log"), 15, sb);
        section("Broadcast log", Path.Combine(_encoder.Broadcast.LogFolder, BroadcastLog.FileName), 40, sb);

        return sb.ToString();
    }

    /// <summary>First line of <c>ffmpeg -version</c>, or a note that there isn't one.</summary>
    private static async Task<string> FfmpegVersionAsync(string path)
    {
        // A missing binary returns "not found" without starting a process.
        if (!File.Exists(path))
        {
            return "not found";
        }
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(path, "-version")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = System.Diagnostics.Process.Start(psi);
            if (process is null)
            {
                return "could not start";
            }
            // The first line is read with a 3-second limit; a cancelled or failed read ends in the
            // catch below and returns the message.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var first = await process.StandardOutput.ReadLineAsync(timeout.Token);
            // The process is killed if it is still running after the first line, and errors from
            // Kill are ignored; disposal follows from the using.
            try { if (!process.HasExited) { process.Kill(); } } catch { /* ignore */ }
            return first ?? "no output";
        }
        catch (Exception ex)
        {
            return $"couldn't run: {ex.Message}";
        }
    }

    // ---- crowd ------------------------------------------------------------

    public ObservableCollection<CrowdBedOption> CrowdBeds { get; }

    [ObservableProperty] private CrowdBedOption? _selectedCrowdBed;

    /// <summary>
    /// A user's combo choice loads at once, even during a broadcast, unlike ApplyCrowdBeds, which
    /// defers its change. Null selections, changes before activation and changes made during a
    /// catalogue refill are ignored.
    /// </summary>
    partial void OnSelectedCrowdBedChanged(CrowdBedOption? value)
    {
        if (value is null || !_activated || _applyingBeds)
        {
            return;
        }
        LoadSelectedCrowdBed();
    }

    // ---- sliders ----------------------------------------------------------

    public double GainMin => BroadcastController.GainMin;
    /// <summary>
    /// The range both gain sliders offer; the engine receives values in this range as floats.
    /// </summary>
    public double GainMax => BroadcastController.GainMax;

    [ObservableProperty] private double _micGain;
    [ObservableProperty] private double _crowdGain;

    /// <summary>
    /// The slider's double is narrowed to float for the engine; changes made by OnGainsChanged
    /// under _syncing aren't written back.
    /// </summary>
    partial void OnMicGainChanged(double value)
    {
        if (!_syncing)
        {
            _encoder.Broadcast.MicGain = (float)value;
        }
    }

    partial void OnCrowdGainChanged(double value)
    {
        if (!_syncing)
        {
            _encoder.Broadcast.CrowdGain = (float)value;
        }
    }

    /// <summary>The engine changed the gains — move the sliders without echoing back.</summary>
    private void OnGainsChanged()
    {
        _syncing = true;
        try
        {
            // The engine's float gains widen back to double for the sliders.
            MicGain = _encoder.Broadcast.MicGain;
            CrowdGain = _encoder.Broadcast.CrowdGain;
        }
        finally { _syncing = false; }
    }

    /// <summary>Mirrors the engine's preview state onto the preview button.</summary>
    private void OnPreviewChanged()
    {
        // Square while the preview plays, triangle while stopped; enabled state and tooltip come
        // from the engine as they are.
        PreviewGlyph = _encoder.Broadcast.PreviewPlaying ? "■" : "▶";
        PreviewEnabled = _encoder.Broadcast.PreviewEnabled;
        PreviewTooltip = _encoder.Broadcast.PreviewTooltip;
    }

    [RelayCommand]
    private void TogglePreview() => _encoder.Broadcast.TogglePreview();

    /// <summary>Asks the engine to report its preview state again.</summary>
    public void RefreshPreview() => _encoder.Broadcast.RefreshPreviewState();

    [ObservableProperty] private string _previewGlyph;
    [ObservableProperty] private bool _previewEnabled;
    [ObservableProperty] private string _previewTooltip;

    // ---- commands ---------------------------------------------------------

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task LogIn() => _encoder.LoginAsync();

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task LogOut() => _encoder.LogoutAsync();

    [RelayCommand]
    private void ChangePassword() => _browser.Open(_encoder.Auth.ChangePasswordUrl);

    [RelayCommand]
    private void ManageSso() => _browser.Open(_encoder.Auth.ManageSsoUrl);

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task Broadcast() => _encoder.BroadcastAsync();

    /// <summary>
    /// Starts the selected instance.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task StartInstance() => _encoder.Live.StartInstanceAsync();

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task Stop() => _encoder.StopAsync();

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task SwitchTo(string? clipName) =>
        _encoder.Live.SwitchToAsync(clipName, null, null);

    /// <summary>Cycles the switcher's level.</summary>
    [RelayCommand]
    private void CycleSwitchLevel() => _encoder.Live.CycleSwitchLevel();

    // ---- instant replay ---------------------------------------------------

    [RelayCommand]
    private void RecordSnippet() => _encoder.Snippet.StartRecording();

    /// <summary>
    /// Raised when the engine opens a snippet, with the view model the window
    /// should show for it.
    /// </summary>
    public event Action<SnippetViewModel>? SnippetOpened;

    /// <summary>Raised when a snippet window finishes closing — <c>true</c> asks the app to close too.</summary>
    public event Action<bool>? SnippetClosed;

    public SnippetViewModel? Snippet { get; private set; }

    /// <summary>
    /// A fresh SnippetViewModel is made for each snippet the engine opens and handed to the window
    /// through SnippetOpened.
    /// </summary>
    private void OnSnippetOpened()
    {
        Snippet = new SnippetViewModel(_encoder);
        SnippetOpened?.Invoke(Snippet);
    }

    /// <summary>
    /// The old snippet view model is detached before the reference is dropped and the window is
    /// told; closeWindow is passed through unchanged.
    /// </summary>
    private void OnSnippetClosed(bool closeWindow)
    {
        Snippet?.Detach();
        Snippet = null;
        SnippetClosed?.Invoke(closeWindow);
    }
}
