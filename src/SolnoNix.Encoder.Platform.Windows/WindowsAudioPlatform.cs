/*
 * Lists capture devices by WaveIn index and adds a sample rate and a default-device ranking from
 * Core Audio endpoints, which are matched by name prefix. Captures created here always hand
 * subscribers mono 16-bit PCM. A mono stream passes straight through, a fixed channel is picked
 * out of interleaved frames, and auto mode mixes the channels the selector marks active. Core
 * Audio failures are swallowed and become empty lists, null names or false.
 */
using SolnoNix.Encoder.Core.Audio;
using SolnoNix.Encoder.Core.Platform;
using NAudio.Wave;
using NAudio.CoreAudioApi;

namespace SolnoNix.Encoder.Platform.Windows;

public sealed class WindowsAudioPlatform : IAudioPlatform
{
    /// <summary>
    /// Case-insensitive substrings in a WaveIn product name that mark the device as not a
    /// microphone.
    /// </summary>
    static readonly string[] NonMicHints = { "stereo mix", "loopback", "what u hear", "wave out mix" };

    /// <summary>
    /// Key for a property read from the default render endpoint, whose uint value is compared with
    /// 3 and 5 below.
    /// </summary>
    static readonly PropertyKey FormFactorKey = new(new Guid("1DA5D803-D492-4EDD-8C23-E0C0FFEE7F0E"), 0);
    static readonly string[] HeadphoneNameHints = { "headphone", "headset", "earbud", "earphone", "airpods", "buds" };

    public IReadOnlyList<AudioInputDevice> GetInputDevices()
    {
        var list = new List<AudioInputDevice>();
        var rates = EndpointSampleRates();
        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            var caps = WaveInEvent.GetCapabilities(i);
            var nonMic = NonMicHints.Any(h => caps.ProductName.Contains(h, StringComparison.OrdinalIgnoreCase));
            // The first endpoint whose friendly name starts with the WaveIn product name wins;
            // with no match FirstOrDefault yields the default tuple, so the rate is 0.
            var rate = rates.FirstOrDefault(r => r.Name.StartsWith(caps.ProductName, StringComparison.OrdinalIgnoreCase)).Rate;
            // The loop index is the WaveIn device number later passed to Start, and a reported
            // channel count of 0 becomes 1.
            list.Add(new AudioInputDevice(i, caps.ProductName, Math.Max(1, caps.Channels), nonMic, rate));
        }
        // surface the default communications microphone first
        var def = DefaultCaptureName();
        // OrderBy is stable, so devices whose name prefixes the default name move ahead and the
        // rest keep index order; a null default changes nothing.
        return list.OrderBy(d => def != null && def.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();
    }

    static List<(string Name, int Rate)> EndpointSampleRates()
    {
        var list = new List<(string, int)>();
        try
        {
            using var e = new MMDeviceEnumerator();
            foreach (var ep in e.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                // Each endpoint is disposed after reading, and one whose mix format fails is
                // skipped without aborting the list.
                using (ep)
                    try { list.Add((ep.FriendlyName, ep.AudioClient.MixFormat.SampleRate)); } catch { }
            }
        }
        catch { }
        return list;
    }

    static string? DefaultCaptureName()
    {
        try
        {
            using var e = new MMDeviceEnumerator();
            return e.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).FriendlyName;
        }
        catch { return null; }
    }

    public IAudioCapture CreateCapture() => new WaveInCapture();
    public IAudioPlayer CreatePlayer(ISampleProvider source) => new WaveOutPlayer(source);

    /// <summary>Heuristic: the default output endpoint is a headset/headphones.</summary>
    public bool IsDefaultOutputHeadphones()
    {
        // Any Core Audio failure makes the whole check return false.
        try
        {
            using var e = new MMDeviceEnumerator();
            using var ep = e.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            bool byType;
            try
            {
                // A missing value counts as 0, which is not a headphone type; a read or cast
                // failure falls to the catch, and only the name test is left.
                var formFactor = (uint)(ep.Properties[FormFactorKey].Value ?? 0u);
                byType = formFactor is 3u or 5u; // Headphones=3, Headset=5
            }
            catch { byType = false; }
            var byName = HeadphoneNameHints.Any(hint => ep.FriendlyName.Contains(hint, StringComparison.OrdinalIgnoreCase));
            return byType || byName;
        }
        catch { return false; }
    }

    /// <summary>
    /// Captures one input endpoint and delivers mono PCM16 at the requested rate. A fixed
    /// channel uses that input channel; channel -1 averages all input channels; channel -2
    /// mixes only the channels that currently carry signal (dead channels are ignored).
    /// </summary>
    private sealed class WaveInCapture : IAudioCapture
    {
        WaveInEvent? _waveIn;
        int _channel;              // -1 = average all channels, -2 = active channels, else index
        /// <summary>
        /// Channels requested from the device: 1 when a mono format is asked for, otherwise the
        /// device's full count.
        /// </summary>
        int _channels = 1;
        /// <summary>
        /// Reused output buffer that only grows; its contents are overwritten on the next callback,
        /// so only the passed byte count is valid.
        /// </summary>
        byte[] _mono = Array.Empty<byte>();
        AutoChannelSelector? _auto;
        double[] _rms = Array.Empty<double>();
        int _sampleRate;

        public event Action<byte[], int>? DataAvailable;

        public void Start(int deviceId, int channel, int sampleRate)
        {
            // Releases any previous device, so Start can be called again.
            Stop();
            var deviceChannels = Math.Max(1, WaveInEvent.GetCapabilities(deviceId).Channels);
            var auto = channel == IAudioCapture.AutoChannels && deviceChannels > 1;
            // Asking for one channel lets OnData forward the buffer untouched; a mono device with
            // AutoChannels lands here, since auto needs more than one channel.
            _channels = (channel == IAudioCapture.AllChannels
                         || (channel == IAudioCapture.AutoChannels && !auto)
                         || deviceChannels == 1)
                ? 1 : deviceChannels;
            // Channel 3 on a 2-channel device picks index 1, and negative sentinels become 0,
            // which only the fixed-channel path reads.
            _channel = Math.Clamp(channel, 0, _channels - 1);
            _sampleRate = sampleRate;
            _auto = auto ? new AutoChannelSelector(_channels) : null;
            _rms = new double[_channels];
            _waveIn = new WaveInEvent
            {
                DeviceNumber = deviceId,
                WaveFormat = new WaveFormat(sampleRate, 16, _channels),
                BufferMilliseconds = 50
            };
            _waveIn.DataAvailable += OnData;
            _waveIn.StartRecording();
        }

        void OnData(object? sender, WaveInEventArgs e)
        {
            if (_channels == 1)
            {
                DataAvailable?.Invoke(e.Buffer, e.BytesRecorded);
                return;
            }

            if (_auto is not null)
            {
                MixActive(e);
                return;
            }

            // A trailing partial frame is dropped.
            var frames = e.BytesRecorded / (2 * _channels);
            if (_mono.Length < frames * 2) _mono = new byte[frames * 2];
            // With 2 channels and channel 1, s starts at byte 2 and steps by 4, copying bytes 2–3,
            // 6–7 and so on: 400 bytes in become 100 frames and 200 bytes out.
            for (int f = 0, s = _channel * 2; f < frames; f++, s += 2 * _channels)
            {
                _mono[f * 2] = e.Buffer[s];
                _mono[f * 2 + 1] = e.Buffer[s + 1];
            }
            DataAvailable?.Invoke(_mono, frames * 2);
        }

        /// <summary>
        /// Average only the channels that are currently active.
        /// </summary>
        private void MixActive(WaveInEventArgs e)
        {
            var frames = e.BytesRecorded / (2 * _channels);
            // An empty buffer neither updates the selector nor raises an event.
            if (frames == 0) return;

            Array.Clear(_rms);
            for (int f = 0, s = 0; f < frames; f++)
            {
                for (int c = 0; c < _channels; c++, s += 2)
                {
                    var v = BitConverter.ToInt16(e.Buffer, s) / 32768.0;
                    _rms[c] += v * v;
                }
            }
            for (int c = 0; c < _channels; c++)
                _rms[c] = Math.Sqrt(_rms[c] / frames);
            // Levels are normalised to [-1, 1); the duration is in seconds, e.g. 2400 frames at
            // 48000 Hz is 0.05.
            _auto!.Observe(_rms, frames / (double)_sampleRate);

            // At least 1 avoids dividing by zero; with no active channel the sum stays 0 and
            // silence is emitted.
            var count = Math.Max(1, _auto.ActiveCount);
            if (_mono.Length < frames * 2) _mono = new byte[frames * 2];
            for (int f = 0; f < frames; f++)
            {
                // Summing in int avoids short overflow, and division truncates toward zero: 1000
                // and -3001 give -1000.
                int sum = 0;
                for (int c = 0; c < _channels; c++)
                    if (_auto.IsActive(c))
                        sum += BitConverter.ToInt16(e.Buffer, (f * _channels + c) * 2);
                var v = (short)(sum / count);
                // Written low byte first to match the little-endian input.
                _mono[f * 2] = (byte)v;
                _mono[f * 2 + 1] = (byte)(v >> 8);
            }
            DataAvailable?.Invoke(_mono, frames * 2);
        }

        public void Stop()
        {
            if (_waveIn is null) return;
            // Detaching first keeps a buffer raised during shutdown from reaching OnData.
            _waveIn.DataAvailable -= OnData;
            // A failed StopRecording is ignored, so the device is still disposed; the null check
            // makes repeated calls harmless.
            try { _waveIn.StopRecording(); } catch { }
            _waveIn.Dispose();
            _waveIn = null;
        }

        public void Dispose() => Stop();
    }

    private sealed class WaveOutPlayer : IAudioPlayer
    {
        readonly WaveOutEvent _out = new();

        public WaveOutPlayer(ISampleProvider source)
        {
            // A failed Init disposes the output device before rethrowing, so nothing is left open.
            try { _out.Init(source.ToWaveProvider()); }
            catch { _out.Dispose(); throw; }
        }

        public void Play() => _out.Play();
        public void Stop() => _out.Stop();
        public void Dispose() => _out.Dispose();
    }
}
