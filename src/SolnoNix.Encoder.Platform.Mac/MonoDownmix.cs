using System.Runtime.InteropServices;
using SolnoNix.Encoder.Core.Audio;
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Encoder.Platform.Mac;

/// <summary>
/// Turns interleaved 16-bit frames into mono PCM16: a fixed channel uses that input channel,
/// <see cref="IAudioCapture.AllChannels"/> averages all of them and
/// <see cref="IAudioCapture.AutoChannels"/> averages only the channels that currently carry signal.
/// Also compiled into the Linux stand-ins (stubs/Platform), which capture the same way.
/// </summary>
internal sealed class MonoDownmix
{
    readonly int _channels;
    readonly int _channel;     // -1 = average, else index
    readonly int _sampleRate;
    readonly AutoChannelSelector? _auto;
    readonly double[] _rms;
    byte[] _mono = Array.Empty<byte>();

    public MonoDownmix(int channels, int channel, int sampleRate)
    {
        _channels = Math.Max(1, channels);
        // Auto selection only makes sense with more than one channel; a mono device falls back
        // to plain capture. Out-of-range indices clamp to the last channel, as on Windows.
        _auto = channel == IAudioCapture.AutoChannels && _channels > 1 ? new AutoChannelSelector(_channels) : null;
        _channel = channel < 0 ? -1 : Math.Min(channel, _channels - 1);
        _sampleRate = sampleRate;
        _rms = new double[_channels];
    }

    /// <summary>
    /// Mixes the whole frames of <paramref name="pcm"/> and hands the mono buffer and its byte count
    /// to <paramref name="deliver"/>. The buffer is reused, so handlers must copy it.
    /// </summary>
    public void Mix(ReadOnlySpan<byte> pcm, Action<byte[], int>? deliver)
    {
        var src = MemoryMarshal.Cast<byte, short>(pcm);
        var frames = src.Length / _channels;
        if (_mono.Length < frames * 2) _mono = new byte[frames * 2];
        var mono = MemoryMarshal.Cast<byte, short>(_mono.AsSpan());

        if (_auto is not null && frames > 0)
        {
            // RMS per channel over this buffer, normalised to -1..1, tells the selector which
            // channels carry signal.
            Array.Clear(_rms);
            for (int i = 0; i < frames * _channels; i++)
                _rms[i % _channels] += src[i] / 32768.0 * (src[i] / 32768.0);
            for (int c = 0; c < _channels; c++)
                _rms[c] = Math.Sqrt(_rms[c] / frames);
            _auto.Observe(_rms, frames / (double)_sampleRate);
        }

        for (int f = 0; f < frames; f++)
        {
            if (_channel >= 0) { mono[f] = src[f * _channels + _channel]; continue; }
            // The sum is in int so full-scale channels cannot overflow; with no active channel it
            // is zero and the divisor 1, which gives silence.
            int sum = 0, count = 0;
            for (int c = 0; c < _channels; c++)
                if (_auto?.IsActive(c) ?? true) { sum += src[f * _channels + c]; count++; }
            mono[f] = (short)(sum / Math.Max(1, count));
        }
        deliver?.Invoke(_mono, frames * 2);
    }
}
