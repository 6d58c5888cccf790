namespace SolnoNix.Shared.ViewModels
{
    /// <summary>
    /// Immutable snapshot of the threshold and sensitivity settings used by a
    /// stream check.
    /// </summary>
    public sealed record StreamCheckThresholdsSnapshot(
        float SpeechThreshold,
        float CrowdThreshold,
        float CrowdSpeechThreshold,
        float LufsUpperLimit,
        float LufsLowerLimit,
        float TruePeakLimitDb,
        float NoiseThreshold,
        float ClipRatioThreshold,
        float SnrLowThresholdDb,
        float LoudnessBaselineTolerance,
        float SilenceRmsThreshold,
        float SnrGoodDb,
        float ClipRatioErrThreshold,
        float CrowdUpperThreshold,
        float CrestFactorMin,
        float CrestFactorMax,
        float LoudnessRangeMin,
        float LoudnessRangeMax,
        float LanguageConfidenceThreshold);
}
