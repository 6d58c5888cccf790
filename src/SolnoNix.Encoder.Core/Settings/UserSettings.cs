using SolnoNix.Encoder.Core.Broadcast;
using SolnoNix.Encoder.Core.Platform;

namespace SolnoNix.Encoder.Core.Settings;

public class UserSettings
{
    public string Instance { get; set; } = "";

    /// <summary>
    /// Maximum recording length in seconds before the recording is aborted as timed out; 300 is
    /// five minutes.
    /// </summary>
    public int SnippetMaxRecordingSeconds { get; set; } = 300;

    public int InputChannel { get; set; } = IAudioCapture.AutoChannels;

    public int DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public int BitDepth { get; set; }
    public int BitRateKbps { get; set; } = AudioQuality.DefaultBitRateKbps;
    public int SampleRate { get; set; }

    /// <summary>Self-update: allow pre-release (beta) builds? null = not chosen yet.</summary>
    public bool? InstallBetaVersions { get; set; }

    public float MicGain { get; set; } = 1.0f;

    public float CrowdGain { get; set; } = 0.3f;

    /// <summary>Remembered crowd-bed path per instance.</summary>
    public Dictionary<string, string> CrowdBedByInstance { get; set; } = new();

    /// <summary>When true, verbose lifecycle lines are written to the debug log.</summary>
    public bool DetailedDiagnostics { get; set; } = true;
}
