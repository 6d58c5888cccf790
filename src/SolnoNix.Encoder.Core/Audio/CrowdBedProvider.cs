using NAudio.Wave;

namespace SolnoNix.Encoder.Core.Audio;

/// <summary>
/// A sample provider that loops a float array of mono audio at a fixed rate.
/// Swapping the data is done by replacing the whole array with a single volatile
/// write – NAudio's mixer thread reads <c>_data</c> once per <see cref="Read"/>
/// call, so an atomic swap, with Read wrapping a position left from the old array, is all
/// that is needed.
/// </summary>
public sealed class CrowdBedProvider : ISampleProvider
{
    private volatile float[] _data;
    private int _pos;

    public CrowdBedProvider(float[] monoSamples, int sampleRate)
    {
        // An empty array is replaced with one silent sample so that Read always has a sample to
        // index and its wrap test stays valid.
        _data = monoSamples.Length > 0 ? monoSamples : new float[1];
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>Swap in new audio without interrupting the mix thread.</summary>
    public void SetData(float[] d)
    {
        _data = d.Length > 0 ? d : new float[1];
        _pos = 0;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var d = _data;
        // A SetData during the previous Read can leave that Read's position, from the old array,
        // over the reset, so it is wrapped onto the array in hand.
        int p = _pos % d.Length;
        for (int i = 0; i < count; i++)
        {
            // Reads from the local copy d, so a swap mid-call cannot change the array length under
            // the loop.
            buffer[offset + i] = d[p];
            if (++p >= d.Length) p = 0;
        }
        _pos = p;
        // Always returns the full count, so the loop never ends and the mixer keeps this input for
        // as long as the graph lives.
        return count;
    }
}
