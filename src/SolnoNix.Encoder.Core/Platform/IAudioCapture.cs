namespace SolnoNix.Encoder.Core.Platform;

/// <summary>Captures one input device as 16-bit PCM.</summary>
public interface IAudioCapture : IDisposable
{
    /// <summary>Sentinel value for <see cref="Start"/>'s <c>channel</c> parameter.</summary>
    public const int AllChannels = -1;

    /// <summary>Sentinel value for <see cref="Start"/>'s <c>channel</c> parameter.</summary>
    public const int AutoChannels = -2;

    /// <summary>
    /// Only the first byteCount bytes of the buffer hold data.
    /// </summary>
    event Action<byte[], int>? DataAvailable; // buffer, byteCount — 16-bit PCM

    /// <summary>
    /// channel is a channel index, AllChannels or AutoChannels.
    /// </summary>
    void Start(int deviceId, int channel, int sampleRate);
    void Stop();
}
