using NAudio.Wave;

namespace SolnoNix.Encoder.Core.Platform;

/// <summary>Platform-specific audio I/O.</summary>
public interface IAudioPlatform
{
    IReadOnlyList<AudioInputDevice> GetInputDevices();
    IAudioCapture CreateCapture();
    /// <summary>
    /// The player pulls samples from source when Play is called.
    /// </summary>
    IAudioPlayer CreatePlayer(ISampleProvider source);
    /// <summary>True when the default output device is a pair of headphones.</summary>
    bool IsDefaultOutputHeadphones();
}
