using System.Collections.Generic;
using System.Linq;

namespace SolnoNix.Encoder.Core.Broadcast;

// The broadcast audio quality the encoder sends: a bitrate and a sample rate
// chosen from a fixed set of supported steps.
//
// Bitrates are multiples of 32 kbps.
//
// These lists are what the settings UI's dropdowns offer. NormaliseBitRate /
// NormaliseSampleRate fall back to the safe default when a stored value is
// not one of the supported steps.
//
// This lives in the headless Core library so the settings UI and the
// broadcast code share one definition.
public static class AudioQuality
{
    // The defaults.
    public const int DefaultBitRateKbps = 96;
    /// <summary>
    /// The default must stay one of SampleRates, or NormaliseSampleRate could return an unsupported
    /// value.
    /// </summary>
    public const int DefaultSampleRate = 44100;

    // The supported bitrates and sample rates.
    public static readonly IReadOnlyList<int> BitRatesKbps = new[] { 64, 96, 128, 160 };
    /// <summary>
    /// Referencing DefaultSampleRate keeps the default inside the supported list.
    /// </summary>
    public static readonly IReadOnlyList<int> SampleRates = new[] { DefaultSampleRate, 48000 };

    /// <summary>
    /// Any value outside the list maps to the default. For example, 100 or 0 both give 96, while
    /// 128 is kept.
    /// </summary>
    public static int NormaliseBitRate(int kbps) =>
        BitRatesKbps.Contains(kbps) ? kbps : DefaultBitRateKbps;

    /// <summary>
    /// For example, 22050 gives 44100, while 48000 is kept.
    /// </summary>
    public static int NormaliseSampleRate(int hz) =>
        SampleRates.Contains(hz) ? hz : DefaultSampleRate;

    // One-line trade-off advice per choice, shown under each dropdown so the
    // operator can pick without knowing codec geometry.
    public static string BitRateAdvice(int kbps) => kbps switch
    {
        64  => "Clear for speech and the safest on a weak or shared connection. Crowd noise and music lose some sparkle.",
        96  => "Recommended for commentary: clean speech with a light crowd bed, and gentle on the connection.",
        128 => "Only worth it if music or the crowd bed matters. Speech alone sounds the same as 96, but uses more bandwidth.",
        160 => "Not needed: no audible gain for commentary, and it stutters sooner on a poor connection. Choose 96, or 128 for music.",
        _   => "",
    };

    /// <summary>
    /// Values outside SampleRates get an empty string, so a new rate needs an entry here to show
    /// advice. The same applies to BitRateAdvice.
    /// </summary>
    public static string SampleRateAdvice(int hz) => hz switch
    {
        44100 => "Sounds the same as 48 kHz for speech. A safe default.",
        48000 => "Sounds the same as 44.1 kHz for speech. Choose it if your audio interface is set to 48 kHz, so nothing needs converting.",
        _     => "",
    };

    /// <summary>
    /// The value is not validated, so an unsupported bitrate still gets a label.
    /// </summary>
    public static string Label(int kbps) => $"{kbps} kbps";
}
