/*
 * Stands in for the OS audio devices on Linux, where no platform project applies. The input
 * devices capture the WAV file named by SOLNONIX_STUB_INPUT_WAV in real time, looping it; the
 * player plays in real time into the 16-bit WAV file named by SOLNONIX_STUB_PREVIEW_WAV; the
 * default output device is named by SOLNONIX_STUB_OUTPUT_NAME ("Stand-in speakers" when unset).
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SolnoNix.Encoder.Core.Platform;
using SolnoNix.Encoder.Platform.Mac;

namespace SolnoNix.Stubs.Platform;

public sealed class StubAudioPlatform : IAudioPlatform
{
    static readonly string[] HeadphoneNameHints = { "headphone", "headset", "earbud", "earphone", "airpods", "buds" };

    static readonly AudioInputDevice[] Devices =
    [
        new(0, "Stand-in microphone"),
        new(1, "Stand-in mixer", Channels: 4),
        new(2, "Stand-in loopback (what u hear)", Channels: 2, IsLoopback: true),
    ];

    static string? InputWav => Environment.GetEnvironmentVariable("SOLNONIX_STUB_INPUT_WAV");

    /// <summary>The devices run at the input file's rate; without a file it is unknown (0).</summary>
    public IReadOnlyList<AudioInputDevice> GetInputDevices()
    {
        var rate = 0;
        if (File.Exists(InputWav))
            using (var reader = new WaveFileReader(InputWav)) rate = reader.WaveFormat.SampleRate;
        return Devices.Select(d => d with { SampleRate = rate }).ToList();
    }

    public IAudioCapture CreateCapture() => new FileCapture();
    public IAudioPlayer CreatePlayer(ISampleProvider source) => new WavFilePlayer(source);

    public bool IsDefaultOutputHeadphones()
    {
        var name = Environment.GetEnvironmentVariable("SOLNONIX_STUB_OUTPUT_NAME") ?? "Stand-in speakers";
        return HeadphoneNameHints.Any(hint => name.Contains(hint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Captures the input file as the device's channels (device channel c carries file channel c,
    /// wrapping, so a mono file feeds every channel), resampled to the requested rate and mixed
    /// to mono PCM16 like the real platforms.
    /// </summary>
    private sealed class FileCapture : IAudioCapture
    {
        WaveFileReader? _reader;
        RealTimeClock? _clock;

        public event Action<byte[], int>? DataAvailable;

        public void Start(int deviceId, int channel, int sampleRate)
        {
            Stop();
            var channels = Devices[deviceId].Channels;
            var reader = _reader = new WaveFileReader(InputWav ?? throw new InvalidOperationException("SOLNONIX_STUB_INPUT_WAV is not set."));
            var fmt = reader.WaveFormat;
            // Files of more than two channels are usually WAVE_FORMAT_EXTENSIBLE, which NAudio only
            // converts to samples when it is told the (PCM) format plainly.
            var wave = fmt.Encoding == WaveFormatEncoding.Extensible
                ? new RawSourceWaveStream(reader, new WaveFormat(fmt.SampleRate, fmt.BitsPerSample, fmt.Channels))
                : (IWaveProvider)reader;
            var file = fmt.SampleRate == sampleRate
                ? wave.ToSampleProvider()
                : new WdlResamplingSampleProvider(wave.ToSampleProvider(), sampleRate);
            var fileChannels = file.WaveFormat.Channels;
            var mix = new MonoDownmix(channels, channel, sampleRate);
            var samples = Array.Empty<float>();
            var bytes = Array.Empty<byte>();
            _clock = new RealTimeClock(sampleRate, frames =>
            {
                if (samples.Length < frames * fileChannels) samples = new float[frames * fileChannels];
                if (bytes.Length < frames * channels * 2) bytes = new byte[frames * channels * 2];
                for (int n = 0, r; n < frames * fileChannels; n += r)
                    if ((r = file.Read(samples, n, frames * fileChannels - n)) == 0)
                    {
                        // At its end the file rewinds, so it loops; an empty file gives up.
                        if (reader.Position == 0) break;
                        reader.Position = 0;
                    }
                var pcm = MemoryMarshal.Cast<byte, short>(bytes.AsSpan(0, frames * channels * 2));
                for (int i = 0; i < pcm.Length; i++)
                    pcm[i] = (short)Math.Clamp(samples[i / channels * fileChannels + i % channels % fileChannels] * 32768f, short.MinValue, short.MaxValue);
                mix.Mix(bytes.AsSpan(0, pcm.Length * 2), DataAvailable);
            });
        }

        public void Stop()
        {
            _clock?.Dispose();
            _clock = null;
            _reader?.Dispose();
            _reader = null;
        }

        public void Dispose() => Stop();
    }

    /// <summary>Plays the source into the preview WAV file from Play until Stop, which completes the file.</summary>
    private sealed class WavFilePlayer(ISampleProvider source) : IAudioPlayer
    {
        WaveFileWriter? _writer;
        RealTimeClock? _clock;

        public void Play()
        {
            if (_writer is not null) return;
            var fmt = source.WaveFormat;
            var path = Environment.GetEnvironmentVariable("SOLNONIX_STUB_PREVIEW_WAV") ?? Path.Combine(Path.GetTempPath(), "solnonix-stub-preview.wav");
            var writer = _writer = new WaveFileWriter(path, new WaveFormat(fmt.SampleRate, 16, fmt.Channels));
            var buffer = Array.Empty<float>();
            _clock = new RealTimeClock(fmt.SampleRate, frames =>
            {
                if (buffer.Length < frames * fmt.Channels) buffer = new float[frames * fmt.Channels];
                // WriteSamples converts the floats to the file's 16-bit format.
                writer.WriteSamples(buffer, 0, source.Read(buffer, 0, frames * fmt.Channels));
            });
        }

        public void Stop()
        {
            _clock?.Dispose();
            _clock = null;
            _writer?.Dispose();
            _writer = null;
        }

        public void Dispose() => Stop();
    }

    /// <summary>
    /// Every 20 ms, on its own thread, hands on the number of frames that came due since the last
    /// tick, so audio moves at the sample rate without drifting. Dispose waits for the thread.
    /// </summary>
    private sealed class RealTimeClock : IDisposable
    {
        readonly ManualResetEventSlim _stop = new();
        readonly Thread _thread;

        public RealTimeClock(int sampleRate, Action<int> tick)
        {
            _thread = new Thread(() =>
            {
                var clock = Stopwatch.StartNew();
                long done = 0;
                while (!_stop.Wait(20))
                {
                    var due = (long)(clock.Elapsed.TotalSeconds * sampleRate) - done;
                    if (due <= 0) continue;
                    done += due;
                    tick((int)due);
                }
            }) { IsBackground = true, Name = "Stand-in audio" };
            _thread.Start();
        }

        public void Dispose()
        {
            _stop.Set();
            _thread.Join();
            _stop.Dispose();
        }
    }
}
