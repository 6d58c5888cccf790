namespace SolnoNix.Encoder.Core;

/// <summary>
/// Where the encoder keeps its files: the stored session, the DPoP proof key, the user settings,
/// the FFmpeg binary it runs, and the data folder everything else hangs off.
/// </summary>
public sealed record EncoderPaths(string Session, string ProofKeyFile, string SettingsFile, string FfmpegExecutable, string DataDirectory)
{
    /// <summary>The same value as FfmpegExecutable, under the name the view models read.</summary>
    public string FfmpegPath => FfmpegExecutable;
}
