using NAudio.Utils;
using NAudio.Wave;

namespace SolnoNix.Encoder.Core.Audio;

/// <summary>WAV formatting and float interop: in-memory WAV file building and PCM16-to-float
/// conversion for the audio helpers.</summary>
public static class WavUtil
{
    /// <summary>16-bit mono WAV bytes at <paramref name="sampleRate"/> for already-mixed PCM.</summary>
    public static byte[] BuildWavFile(byte[] pcm16Mono, int sampleRate)
    {
        using var ms = new MemoryStream();
        // The wrapper keeps the writer's dispose from closing the MemoryStream, so the header
        // lengths are flushed and ToArray still works.
        using (var w = new WaveFileWriter(new IgnoreDisposeStream(ms), new WaveFormat(sampleRate, 16, 1)))
            w.Write(pcm16Mono, 0, pcm16Mono.Length);

        return ms.ToArray();
    }

    public static float[] Pcm16ToFloat(byte[] pcm)
    {
        // An odd trailing byte is dropped; 5 bytes give 2 samples.
        var floats = new float[pcm.Length / 2];
        for (int i = 0; i < floats.Length; i++)
        {
            // Little-endian: bytes 0x00 0x80 make -32768, which maps to exactly -1.0f; 32767 maps
            // just under 1.0f.
            short s = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
            floats[i] = s / 32768f;
        }

        return floats;
    }
}
