using System.Runtime.InteropServices;
using SolnoNix.Encoder.Core.Platform;
using NAudio.Wave;

namespace SolnoNix.Encoder.Platform.Mac;

/// <summary>Audio I/O on macOS through the PortAudio C library (Core Audio underneath).</summary>
public sealed unsafe class PortAudioPlatform : IAudioPlatform
{
    static readonly string[] NonMicHints = { "blackhole", "soundflower", "loopback" };
    static readonly string[] HeadphoneNameHints = { "headphone", "headset", "earbud", "earphone", "airpods", "buds" };

    static PortAudioPlatform()
    {
        // The library is "libportaudio.2.dylib" on macOS (bundled or Homebrew) and
        // "libportaudio.so.2" on Linux; Homebrew's folders, which the default search leaves out,
        // come next, and no match falls back to the default search for "portaudio".
        NativeLibrary.SetDllImportResolver(typeof(PortAudioPlatform).Assembly, (name, asm, path) =>
            name == Lib && (NativeLibrary.TryLoad("libportaudio.2.dylib", asm, path, out var h)
                            || NativeLibrary.TryLoad("libportaudio.so.2", asm, path, out h)
                            || NativeLibrary.TryLoad("/opt/homebrew/lib/libportaudio.2.dylib", out h)
                            || NativeLibrary.TryLoad("/usr/local/lib/libportaudio.2.dylib", out h)) ? h : IntPtr.Zero);
        // Initialised for the process; streams are closed rather than PortAudio terminated, except
        // to refresh its device list while no stream is open (see IsDefaultOutputHeadphones).
        Check(Pa_Initialize());
    }

    static readonly Lock Gate = new();
    static int _openStreams;

    public IReadOnlyList<AudioInputDevice> GetInputDevices()
    {
        var list = new List<AudioInputDevice>();
        for (int i = 0; i < Pa_GetDeviceCount(); i++)
        {
            var info = Pa_GetDeviceInfo(i);
            if (info->MaxInputChannels <= 0) continue;
            var name = Marshal.PtrToStringUTF8(info->Name) ?? $"Input {i}";
            var nonMic = NonMicHints.Any(h => name.Contains(h, StringComparison.OrdinalIgnoreCase));
            list.Add(new AudioInputDevice(i, name, info->MaxInputChannels, nonMic, (int)info->DefaultSampleRate));
        }
        // The default input comes first; OrderBy is stable, so the rest keep their order.
        var def = Pa_GetDefaultInputDevice();
        return list.OrderBy(d => d.Id == def ? 0 : 1).ToList();
    }

    public IAudioCapture CreateCapture() => new PortAudioCapture();
    public IAudioPlayer CreatePlayer(ISampleProvider source) => new PortAudioPlayer(source);

    /// <summary>Heuristic: the default output device's name suggests headphones.</summary>
    public bool IsDefaultOutputHeadphones()
    {
        lock (Gate)
        {
            // PortAudio keeps the devices it found at Pa_Initialize, so it is started again to see
            // headphones plugged in or out since; only while no stream is open, as that ends them.
            if (_openStreams == 0)
            {
                Pa_Terminate();
                Check(Pa_Initialize());
            }
        }
        var def = Pa_GetDefaultOutputDevice();
        if (def < 0) return false; // paNoDevice
        var name = Marshal.PtrToStringUTF8(Pa_GetDeviceInfo(def)->Name) ?? "";
        return HeadphoneNameHints.Any(hint => name.Contains(hint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Captures one input device with all its channels and delivers mono PCM16 at the requested
    /// rate (see <see cref="MonoDownmix"/>); PortAudio's Core Audio backend converts the device's
    /// rate. The mixed choice opens only inputs 1 and 2, as the window labels it.
    /// </summary>
    private sealed class PortAudioCapture : IAudioCapture
    {
        readonly PaCallback _callback; // kept referenced while native code holds the pointer
        IntPtr _stream;
        int _channels;
        MonoDownmix? _mix;

        public event Action<byte[], int>? DataAvailable;

        public PortAudioCapture() => _callback = OnData;

        public void Start(int deviceId, int channel, int sampleRate)
        {
            Stop();
            _channels = Math.Max(1, Pa_GetDeviceInfo(deviceId)->MaxInputChannels);
            if (channel == IAudioCapture.AllChannels) _channels = Math.Min(_channels, 2);
            _mix = new MonoDownmix(_channels, channel, sampleRate);
            var input = new PaStreamParameters
            {
                Device = deviceId,
                ChannelCount = _channels,
                SampleFormat = PaInt16,
                SuggestedLatency = Pa_GetDeviceInfo(deviceId)->DefaultHighInputLatency,
            };
            // 50 ms buffers, as on Windows.
            _stream = Open(&input, null, sampleRate, _callback);
        }

        int OnData(void* input, void* output, nuint frames, void* time, nuint flags, void* user)
        {
            if (input != null)
                _mix!.Mix(new ReadOnlySpan<byte>(input, (int)frames * _channels * 2), DataAvailable);
            return 0; // paContinue
        }

        public void Stop() => Close(ref _stream);
        public void Dispose() => Stop();
    }

    /// <summary>Plays the source on the default output device; PortAudio pulls float samples from it.</summary>
    private sealed class PortAudioPlayer : IAudioPlayer
    {
        readonly ISampleProvider _source;
        readonly PaCallback _callback;
        readonly int _channels;
        float[] _buffer = Array.Empty<float>();
        IntPtr _stream;

        public PortAudioPlayer(ISampleProvider source)
        {
            _source = source;
            _callback = OnData;
            _channels = source.WaveFormat.Channels;
            var device = Pa_GetDefaultOutputDevice();
            if (device < 0) throw new InvalidOperationException("No audio output device.");
            var output = new PaStreamParameters
            {
                Device = device,
                ChannelCount = _channels,
                SampleFormat = PaFloat32,
                SuggestedLatency = Pa_GetDeviceInfo(device)->DefaultHighOutputLatency,
            };
            _stream = Open(null, &output, source.WaveFormat.SampleRate, _callback);
        }

        int OnData(void* input, void* output, nuint frames, void* time, nuint flags, void* user)
        {
            var count = (int)frames * _channels;
            if (_buffer.Length < count) _buffer = new float[count];
            var read = _source.Read(_buffer, 0, count);
            var dest = new Span<float>(output, count);
            _buffer.AsSpan(0, read).CopyTo(dest);
            // A source that runs short is padded with silence.
            dest[read..].Clear();
            return 0; // paContinue
        }

        // Stopping a stream that isn't running only returns an error code, which is ignored.
        public void Play() => Check(Pa_StartStream(_stream));
        public void Stop() => Pa_StopStream(_stream);
        public void Dispose() => Close(ref _stream);
    }

    static IntPtr Open(PaStreamParameters* input, PaStreamParameters* output, int sampleRate, PaCallback callback)
    {
        IntPtr stream;
        lock (Gate)
        {
            Check(Pa_OpenStream(&stream, input, output, sampleRate, (nuint)(sampleRate / 20), 0,
                Marshal.GetFunctionPointerForDelegate(callback), null));
            _openStreams++;
        }
        if (input != null)
        {
            // Capture starts straight away; a stream that can't start is closed again.
            var err = Pa_StartStream(stream);
            if (err != 0) { Close(ref stream); Check(err); }
        }
        return stream;
    }

    static void Close(ref IntPtr stream)
    {
        if (stream == IntPtr.Zero) return;
        // Stopping waits for the pending callback, so no buffer is delivered after Close.
        Pa_StopStream(stream);
        lock (Gate)
        {
            Pa_CloseStream(stream);
            _openStreams--;
        }
        stream = IntPtr.Zero;
    }

    static void Check(int err)
    {
        if (err < 0) throw new InvalidOperationException("PortAudio: " + Marshal.PtrToStringUTF8(Pa_GetErrorText(err)));
    }

    // --- PortAudio (portaudio.h) ---------------------------------------------------------------

    const string Lib = "portaudio";
    const nuint PaFloat32 = 0x1, PaInt16 = 0x8;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int PaCallback(void* input, void* output, nuint frames, void* timeInfo, nuint statusFlags, void* userData);

    [StructLayout(LayoutKind.Sequential)]
    struct PaDeviceInfo
    {
        public int StructVersion;
        public IntPtr Name;
        public int HostApi;
        public int MaxInputChannels, MaxOutputChannels;
        public double DefaultLowInputLatency, DefaultLowOutputLatency;
        public double DefaultHighInputLatency, DefaultHighOutputLatency;
        public double DefaultSampleRate;
    }

    // unsigned long fields are nuint: 64-bit on macOS and Linux.
    [StructLayout(LayoutKind.Sequential)]
    struct PaStreamParameters
    {
        public int Device;
        public int ChannelCount;
        public nuint SampleFormat;
        public double SuggestedLatency;
        public IntPtr HostApiSpecificStreamInfo;
    }

    [DllImport(Lib)] static extern int Pa_Initialize();
    [DllImport(Lib)] static extern int Pa_Terminate();
    [DllImport(Lib)] static extern IntPtr Pa_GetErrorText(int err);
    [DllImport(Lib)] static extern int Pa_GetDeviceCount();
    [DllImport(Lib)] static extern int Pa_GetDefaultInputDevice();
    [DllImport(Lib)] static extern int Pa_GetDefaultOutputDevice();
    [DllImport(Lib)] static extern PaDeviceInfo* Pa_GetDeviceInfo(int device);
    [DllImport(Lib)]
    static extern int Pa_OpenStream(IntPtr* stream, PaStreamParameters* input, PaStreamParameters* output,
        double sampleRate, nuint framesPerBuffer, nuint flags, IntPtr callback, void* userData);
    [DllImport(Lib)] static extern int Pa_StartStream(IntPtr stream);
    [DllImport(Lib)] static extern int Pa_StopStream(IntPtr stream);
    [DllImport(Lib)] static extern int Pa_CloseStream(IntPtr stream);
}
