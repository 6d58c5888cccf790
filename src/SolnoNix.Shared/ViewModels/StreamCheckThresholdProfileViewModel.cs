/*
 * Holds one editable set of stream check thresholds, optionally tied to a sport, as a plain
 * property bag whose DataAnnotations Range attributes only limit values when a validator runs on
 * the model. Ratios and probabilities are bounded to 0–1, durations and levels to non-negative
 * values, and window and count sizes to at least 1. Fields without an attribute, such as the LUFS,
 * true-peak and SNR decibel limits, accept any value, negative included.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SolnoNix.Shared.ViewModels
{
    public class StreamCheckThresholdProfileViewModel
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable, so a profile may have no sport; SportName is set separately and nothing here
        /// keeps it in step with SportId.
        /// </summary>
        public int? SportId { get; set; }
        public string? SportName { get; set; }

        [Range(0, 1)]
        public float SpeechThreshold { get; set; }

        // Commentary layer parameters
        [Range(0, 1)]
        public float CrowdSpeechThreshold { get; set; }
        [Range(0, 1)]
        public float CrowdThreshold { get; set; }
        /// <summary>
        /// With a double.MaxValue ceiling on a float property, this range in practice only enforces
        /// a floor of zero.
        /// </summary>
        [Range(0, double.MaxValue)]
        public float SilenceSeconds { get; set; }
        [Range(0, double.MaxValue)]
        public float SilenceRmsThreshold { get; set; }
        [Range(0, double.MaxValue)]
        public float ExcessiveSpeechSeconds { get; set; }
        /// <summary>
        /// Unbounded, so negative loudness values pass validation, and the two limits are not
        /// compared with each other here.
        /// </summary>
        public float LufsUpperLimit { get; set; }
        public float LufsLowerLimit { get; set; }
        [Range(0, double.MaxValue)]
        public double LoudnessTooHotSeconds { get; set; }
        [Range(0, double.MaxValue)]
        public double LoudnessTooQuietSeconds { get; set; }

        // Signal quality layer parameters
        [Range(0, 1)]
        public float ClipRatioThreshold { get; set; }
        [Range(0, double.MaxValue)]
        public float SustainedClippingSeconds { get; set; }
        [Range(0, double.MaxValue)]
        public double CrowdAbsenceSeconds { get; set; }
        public float TruePeakLimitDb { get; set; }
        [Range(0, double.MaxValue)]
        public float NoiseThreshold { get; set; }
        public float SnrLowThresholdDb { get; set; }
        [Range(0, double.MaxValue)]
        public double LowSnrSeconds { get; set; }
        [Range(0, double.MaxValue)]
        public double AlertClearGraceSeconds { get; set; }
        [Range(0, double.MaxValue)]
        public double CommentatorMicDropSeconds { get; set; }
        /// <summary>
        /// A lower bound of 1 rejects zero for this window size.
        /// </summary>
        [Range(1, int.MaxValue)]
        public int LoudnessBaselineWindowSeconds { get; set; }
        [Range(1, int.MaxValue)]
        public int LoudnessBaselineMinSamples { get; set; }
        [Range(0, double.MaxValue)]
        public float LoudnessBaselineTolerance { get; set; }
        [Range(0, double.MaxValue)]
        public double LoudnessBaselineAlertSeconds { get; set; }
        [Range(1, int.MaxValue)]
        public int SnrWindowSize { get; set; }
        [Range(1, int.MaxValue)]
        public int SnrMinSegmentsPerCategory { get; set; }
        [Range(0, double.MaxValue)]
        public float SnrGoodDb { get; set; }

        // Spectral error analysis parameters
        [Range(0, 1)]
        public float ClipRatioErrThreshold { get; set; }
        [Range(0, 1)]
        public float CrowdUpperThreshold { get; set; }
        /// <summary>
        /// Min and max are each only required to be non-negative; neither is checked against the
        /// other.
        /// </summary>
        [Range(0, double.MaxValue)]
        public float CrestFactorMin { get; set; }
        [Range(0, double.MaxValue)]
        public float CrestFactorMax { get; set; }
        [Range(0, double.MaxValue)]
        public float LoudnessRangeMin { get; set; }
        [Range(0, double.MaxValue)]
        public float LoudnessRangeMax { get; set; }
        [Range(0, 1)]
        public float LanguageConfidenceThreshold { get; set; }

        // Content reduction config parameters
        public bool HasCrowd { get; set; } = true;
        /// <summary>
        /// New instances start with HasCrowd, this flag and IsLongCommentary all true until binding
        /// overwrites them.
        /// </summary>
        public bool HasLiveVolume { get; set; } = true;
        public bool IsLongCommentary { get; set; } = true;

        /// <summary>
        /// The 120f literal widens to exactly 120.0 for this double property.
        /// </summary>
        [Range(0, double.MaxValue)]
        public double LoudnessRecoverySeconds { get; set; } = 120f;

    }
}
