using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SolnoNix.Encoder.Core.Broadcast;
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Encoder.Core.Audio;

/// <summary>
/// Manages the broadcast audio mix: microphone capture + looping crowd bed,
/// with a swap to the snippet clip during playback.
///
/// Signal chain (normal broadcast):
///   mic (BufferedWaveProvider 16-bit → ISampleProvider) → VolumeSampleProvider
///   crowd bed               → VolumeSampleProvider
///   snippet clip            → VolumeSampleProvider (volume 0 while idle)
///   → MixingSampleProvider → 16-bit PCM → PcmAvailable event → FFmpeg stdin
///
/// The mixer is built *before* <see cref="IAudioCapture.Start"/> so the very
/// first microphone buffer lands in an already-open pipeline.
///
/// Snippet playback:
///   Call <see cref="EnterSnippetPlayback"/> when the snippet starts:
///   mic and crowd volume → 0, snippet volume → 1.
///   Call <see cref="ExitSnippetPlayback"/> when the clip ends:
///   mic and crowd volume → the given values, snippet volume → 0.
///
/// Thread safety:
///   <see cref="OnMicData"/> runs on an audio callback thread.
///   All other public methods must be called from the single-threaded engine actor.
/// </summary>
public sealed class BroadcastAudioGraph : IDisposable
{
    private readonly IAudioCapture _captureProvider;
    private readonly int _sampleRate;
    private bool _capturing;

    // Mix chain (pure-managed, no WASAPI dependency)
    private BufferedWaveProvider? _micBuffered;
    private VolumeSampleProvider? _micVol;
    private CrowdBedProvider? _crowd;
    private VolumeSampleProvider? _crowdVol;
    private CrowdBedProvider? _snippet;
    private VolumeSampleProvider? _snippetVol;
    private MixingSampleProvider? _mixer;

    /// <summary>
    /// A scratch buffer that is reused across callbacks and only ever grows, so the audio thread
    /// avoids allocating it on every buffer.
    /// </summary>
    private float[] _mix;

    public BroadcastAudioGraph(IAudioCapture capture, int sampleRate = AudioQuality.DefaultSampleRate)
    {
        _captureProvider = capture;
        _sampleRate = sampleRate;
        _mix = System.Array.Empty<float>();
        Health = new CaptureHealth(_sampleRate);
    }

    /// <summary>Mix level of the microphone (0… ≈2).</summary>
    public float MicGain { get => _micVol?.Volume ?? 1f; set { if (_micVol != null) _micVol.Volume = value; } }

    /// <summary>Mix level of the crowd bed (0… ≈2).</summary>
    public float CrowdGain { get => _crowdVol?.Volume ?? 0f; set { if (_crowdVol != null) _crowdVol.Volume = value; } }

    /// <summary>True while the snippet clip is being played out.</summary>
    public bool SnippetPlaybackActive { get; private set; }

    /// <summary>
    /// Delivery health for the microphone stream: how many buffers arrived, their
    /// real rate against <see cref="_sampleRate"/>, the longest gap in callbacks,
    /// and the longest time the handler itself spent.  Exposed for diagnostics.
    /// </summary>
    public CaptureHealth Health { get; }

    /// <summary>Raised with mixed 16-bit signed PCM (little-endian), ready for FFmpeg stdin.</summary>
    public event Action<byte[], int>? PcmAvailable;

    /// <summary>
    /// Raised on the capture thread after each buffer is mixed so the UI can draw
    /// the output meter: the peak and RMS of the <em>mixed</em> stream that is
    /// actually broadcast, measured from the same samples that are written to FFmpeg.
    /// </summary>
    public event Action<float, float>? LevelUpdated;

    /// <summary>
    /// Raised with the peak and RMS (0-1) of the <em>raw microphone buffer</em>,
    /// before any mixing or gain, for an input meter that answers "is the mic
    /// getting signal" rather than "is what goes live loud enough".
    /// </summary>
    public event Action<float, float>? MicLevelUpdated;

    /// <summary>
    /// Start capturing and mixing.
    /// The mix chain is built and the handler is attached **before** the
    /// capture device is started, so the first buffer is mixed against a primed
    /// chain.
    /// </summary>
    /// <param name="deviceId">Source identifier meaningful to the capture provider.</param>
    /// <param name="channel">Zero-based capture channel (-1 = average to mono).</param>
    /// <param name="crowdMono">Pre-loaded crowd bed audio (mono float32, target rate).</param>
    /// <param name="micGain">Initial microphone volume.</param>
    /// <param name="crowdGain">Initial crowd bed volume.</param>
    public void Start(int deviceId, int channel, float[] crowdMono, float micGain, float crowdGain)
    {
        // Tears down any earlier run first, so the old handler is detached before a new one is
        // attached and is never subscribed twice.
        Stop();
        var fmt = WaveFormat.CreateIeeeFloatWaveFormat(_sampleRate, 1);
        // The mic buffer is 16-bit mono, so every piece of code that reads a capture buffer
        // assumes two bytes per sample.
        _micBuffered = new BufferedWaveProvider(new WaveFormat(_sampleRate, 16, 1))
        {
            // Discard rather than grow without bound if the pipe stalls briefly.
            DiscardOnBufferOverflow = true,
            BufferDuration = System.TimeSpan.FromSeconds(2),
        };
        _micVol = new VolumeSampleProvider(_micBuffered.ToSampleProvider()) { Volume = micGain };
        _crowd = new CrowdBedProvider(crowdMono, _sampleRate);
        _crowdVol = new VolumeSampleProvider(_crowd) { Volume = crowdGain };
        // The snippet starts as one silent sample at volume 0, so it is always a mixer input and
        // playback only needs volume changes.
        _snippet = new CrowdBedProvider(System.Array.Empty<float>(), _sampleRate);
        _snippetVol = new VolumeSampleProvider(_snippet) { Volume = 0f };
        // With ReadFully the mixer keeps filling with silence when the mic buffer runs short, so
        // the output length always matches the requested count.
        _mixer = new MixingSampleProvider(fmt) { ReadFully = true };
        _mixer.AddMixerInput(_micVol);
        _mixer.AddMixerInput(_crowdVol);
        _mixer.AddMixerInput(_snippetVol);

        // Attach before Start() so the chain and subscription are in place when
        // the very first callback arrives.
        _captureProvider.DataAvailable += OnMicData;
        // Set before Start, so the next Stop detaches the handler even when the device fails to start.
        _capturing = true;
        _captureProvider.Start(deviceId, channel, _sampleRate);
    }

    /// <summary>Swap the crowd bed audio while keeping the mic running.</summary>
    public void SetCrowd(float[] mono) => _crowd?.SetData(mono);

    /// <summary>
    /// Pre-load the snippet audio (mono float32 at the target rate).
    /// Must be called before <see cref="EnterSnippetPlayback"/>.
    /// </summary>
    public void SetSnippetAudio(float[] mono) => _snippet?.SetData(mono);

    /// <summary>
    /// Swap to snippet playback: mute mic + crowd, unmute snippet.
    /// </summary>
    public void EnterSnippetPlayback()
    {
        // These only take effect while a graph exists. Called before Start, they set the flag but
        // change no volumes.
        if (_micVol != null) _micVol.Volume = 0f;
        if (_crowdVol != null) _crowdVol.Volume = 0f;
        if (_snippetVol != null) _snippetVol.Volume = 1f;
        SnippetPlaybackActive = true;
    }

    /// <summary>
    /// Restore normal broadcast mix: unmute mic + crowd, mute snippet.
    /// Call when the full snippet clip finishes.
    /// </summary>
    public void ExitSnippetPlayback(float micGain, float crowdGain)
    {
        // Gains are passed in rather than restored, because EnterSnippetPlayback has overwritten
        // the earlier mic and crowd volumes.
        if (_micVol != null) _micVol.Volume = micGain;
        if (_crowdVol != null) _crowdVol.Volume = crowdGain;
        if (_snippetVol != null) _snippetVol.Volume = 0f;
        SnippetPlaybackActive = false;
    }

    // -----------------------------------------------------------------------
    // Event handlers
    // -----------------------------------------------------------------------

    private void OnMicData(byte[] buffer, int bytesRecorded)
    {
        if (_micBuffered == null || _mixer == null)
            return;

        // Input side: count the buffer and its delivery interval *before* anything
        // else, so time spent below in the handler is measured separately from
        // gaps in delivery by the capture device itself.
        Health.OnBuffer(bytesRecorded / 2);

        // The mic is buffered first, so the mixer read below takes this buffer's samples.
        _micBuffered.AddSamples(buffer, 0, bytesRecorded);

        // Raw microphone level, before anything else changes its amplitude, so the
        // UI can show whether the input is alive independently of mix/gain settings.
        MeterRawMic(buffer, bytesRecorded);

        // Asks for as many mixed samples as the mic just delivered, so output keeps pace with
        // capture. Example: 882 bytes gives 441 samples, which is 10 ms at 44100 Hz.
        int mixFloats = bytesRecorded / 2;
        if (_mix.Length < mixFloats)
            _mix = new float[mixFloats];

        int read = _mixer.Read(_mix, 0, mixFloats);

        // Convert float32 → int16 LE PCM for FFmpeg stdin, and meter the *mixed*
        // stream – the one that actually goes live – rather than the raw mic.
        var out16 = new byte[read * 2];
        float peak = 0f;
        double sumSquares = 0;
        for (int i = 0; i < read; i++)
        {
            // Level is measured before the sample is clamped to the int16 range,
            // so an over-full mix still shows on the meter.
            var v = _mix[i];
            var a = v < 0 ? -v : v;
            if (a > peak) peak = a;
            sumSquares += (double)v * v;
            if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
            // Scales by 32767 so that +1.0 and -1.0 both fit in a short. Example: 0.5 becomes
            // 16383.
            var s = (short)(v * short.MaxValue);
            // Written as little-endian, low byte first, to match the PCM format described for
            // PcmAvailable.
            out16[i * 2] = (byte)s;
            out16[i * 2 + 1] = (byte)(s >> 8);
        }
        PcmAvailable?.Invoke(out16, out16.Length);
        LevelUpdated?.Invoke(
            peak > 1f ? 1f : peak,
            (float)System.Math.Sqrt(sumSquares / System.Math.Max(read, 1)));

        // Marks the end of the handler time, so any time spent by PcmAvailable subscribers writing
        // to the encoder is counted.
        Health.OnHandled();
    }

    private void MeterRawMic(byte[] buffer, int bytesRecorded)
    {
        // With no subscriber, the per-sample pass over the raw buffer is skipped. The handler is
        // read once, so an unsubscribe from the UI meanwhile can't leave it null at the call.
        var micLevelUpdated = MicLevelUpdated;
        if (micLevelUpdated == null)
            return;
        int samples = bytesRecorded / 2;
        float peak = 0f;
        double sumSquares = 0;
        for (int i = 0; i < samples; i++)
        {
            // Rebuilds a signed little-endian 16-bit sample and divides by 32768, giving values
            // from -1.0 up to just below 1.0.
            var v = (short)(buffer[i * 2] | (buffer[i * 2 + 1] << 8)) / 32768f;
            var a = v < 0 ? -v : v;
            if (a > peak) peak = a;
            sumSquares += (double)v * v;
        }
        micLevelUpdated(peak, (float)System.Math.Sqrt(sumSquares / System.Math.Max(samples, 1)));
    }

    /// <summary>
    /// Stop capturing and mixing but leave the object ready for reuse and
    /// the <see cref="PcmAvailable"/> subscriber intact. Use when rebuilding
    /// the pipeline; call <see cref="Dispose"/> instead on final shutdown.
    /// </summary>
    public void Stop()
    {
        if (_capturing)
        {
            _captureProvider.DataAvailable -= OnMicData;
            // Errors from stopping the device are swallowed, so that Stop, and therefore Start and
            // Dispose, still finish resetting the graph.
            try { _captureProvider.Stop(); } catch { }
            _capturing = false;
        }
        // Drop the mix graph so a subsequent Start() builds fresh instances
        // and does not reuse stale state from the previous run.
        _micBuffered = null;
        _micVol = null;
        _crowd = null;
        _crowdVol = null;
        _snippet = null;
        _snippetVol = null;
        _mixer = null;
        SnippetPlaybackActive = false;
    }

    public void Dispose()
    {
        Stop();
        // The capture provider is owned by this object and is disposed with it, so the graph
        // cannot be restarted after Dispose.
        _captureProvider.Dispose();
    }

    // -----------------------------------------------------------------------
    // Static helpers
    // -----------------------------------------------------------------------

    /// <summary>
    /// Load a WAV file as mono float32 at the requested sample rate using
    /// NAudio's <see cref="WaveFileReader"/> and <see cref="WdlResamplingSampleProvider"/>.
    /// Stereo files are mixed down with weights 0.5/0.5; non-matching
    /// sample rates are resampled.  Loads the whole clip into memory.
    /// </summary>
    public static float[] LoadCrowdBed(string path, int targetRate = AudioQuality.DefaultSampleRate)
    {
        using var reader = new WaveFileReader(path);
        ISampleProvider src = reader.ToSampleProvider();
        if (src.WaveFormat.Channels > 1)
            src = new StereoToMonoSampleProvider(src) { LeftVolume = 0.5f, RightVolume = 0.5f };
        if (src.WaveFormat.SampleRate != targetRate)
            src = new WdlResamplingSampleProvider(src, targetRate);
        var list = new List<float>();
        // One second's worth of samples at the target rate is read per pass. Example: 44100 floats
        // at 44100 Hz.
        var tmp = new float[targetRate]; // ~1 s chunk
        int n;
        while ((n = src.Read(tmp, 0, tmp.Length)) > 0)
            list.AddRange(tmp.Take(n));
        return list.ToArray();
    }
}
