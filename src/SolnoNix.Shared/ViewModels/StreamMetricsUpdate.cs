/*
 * Immutable positional record carrying one snapshot of a stream's audio measurements, playback and
 * connection state, and active alerts; the trailing optional members default to null, so senders
 * can leave them out.
 */
using System;

#nullable enable

namespace SolnoNix.Shared.ViewModels
{
    /// <summary>
    /// Generated value equality compares the ActiveAlerts array by reference, so two updates
    /// holding equal but separate alert arrays are not equal.
    /// </summary>
    public sealed record StreamMetricsUpdate(
        string StreamCode,
        string StreamName,
        string PublishingPoint,
        int Id,
        float SpeechProbability,
        float CrowdProbability,
        float Lufs,
        float TruePeakDb,
        float ClipRatio,
        float NoiseLevel,
        string Language,
        float? SnrDb,
        string[] ActiveAlerts,
        DateTime Timestamp,
        int BitRate,
        int SampleRate,
        string CodecName,
        string CurrentItem,
        string RequestedItem,
        bool IsRunning,
        bool IsConnected,
        int Connections,
        float? RmsDb = default,
        float? SignalRms = default,
        float? NoiseRms = default,
        float? BaselineLufs = default,
        float? LoudnessRangeLu = default,
        float? RawSpeechProbability = default,
        float? LanguageConfidence = default,
        StreamCheckThresholdsSnapshot? Thresholds = default);
}
