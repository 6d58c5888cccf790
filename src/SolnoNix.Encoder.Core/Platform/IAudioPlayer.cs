/*
 * Playback handle returned by IAudioPlatform.CreatePlayer for one sample source; callers start and
 * stop it, then dispose it.
 */
namespace SolnoNix.Encoder.Core.Platform;

public interface IAudioPlayer : IDisposable
{
    void Play();
    void Stop();
}
