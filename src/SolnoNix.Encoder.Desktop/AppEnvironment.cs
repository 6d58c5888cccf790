/*
 * Holds the process-wide endpoints and file layout that the shell hands to Core, all built once by
 * static initializers the first time the class is touched. Every on-disk path hangs off
 * DataDirectory under the user's local application data, and the FFmpeg path is resolved at that
 * same moment rather than on each use. MigrateLegacyFiles brings older Windows files into that
 * layout, and WriteCrashLog records a start-up failure there.
 */
using SolnoNix.Encoder.Core;

namespace SolnoNix.Encoder.Desktop;

/// <summary>
/// The desktop shell's shared per-process context: API root, update feed and on-disk layout.
/// These are process-wide values and live for as long as the app.
/// </summary>
public static class AppEnvironment
{
    // Each address is a setting: its environment variable points it elsewhere, e.g. at the
    // stand-ins on this machine.
    public static readonly string Api = Environment.GetEnvironmentVariable("SOLNONIX_API_URL") ?? "https://api.encoder.example";
    public static readonly string Identity = Environment.GetEnvironmentVariable("SOLNONIX_IDENTITY_URL") ?? "https://identity.encoder.example";

    // This generation's own files have no suffix.
    private const string AuthFileSuffix = "";

    public static readonly EncoderEndpoints Endpoints = new(
        Api: Api,
        Identity: Identity,
        UpdateFeed: Environment.GetEnvironmentVariable("SOLNONIX_UPDATE_FEED") ?? "https://download.encoder.example/encoder");

    /// <summary>
    /// One folder for everything the encoder keeps on disk, regardless of platform, so support
    /// has a single place to ask for.
    /// </summary>
    public static readonly string DataDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolnoNix.Encoder");

    /// <summary>
    /// Static initializers run in textual order, so DataDirectory must stay declared above this
    /// field; moved below it, it would still be null here and Path.Combine would throw during type
    /// initialization.
    /// </summary>
    public static readonly EncoderPaths Paths = new(
        Session: Path.Combine(DataDirectory, "session"),
        ProofKeyFile: Path.Combine(DataDirectory, "proofkey"),
        SettingsFile: Path.Combine(DataDirectory, "UserSettings.json"),
        FfmpegExecutable: FindFfmpeg(),
        DataDirectory: DataDirectory
    );

    /// <summary>
    /// Locates FFmpeg. A bundled copy next to the app wins; the usual Homebrew locations are only
    /// a fallback on macOS. The returned path isn't required to exist.
    /// </summary>
    private static string FindFfmpeg()
    {
        string bundled = Path.Combine(
            AppContext.BaseDirectory,
                "ffmpeg",
                OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg"
            );
        // On Windows the bundled path is returned even when the file is absent; every other OS,
        // not just macOS, falls through to the fixed candidates.
        if (File.Exists(bundled) || OperatingSystem.IsWindows())
            return bundled;

        string[] candidates = ["/opt/homebrew/bin/ffmpeg", "/usr/local/bin/ffmpeg"];
        // The first existing candidate wins, in array order; if none exists the bundled path is
        // still returned, so callers always get a non-null string.
        return candidates.FirstOrDefault(File.Exists) ?? bundled;
    }

    /// <summary>
    /// Brings forward files an earlier install kept in its old locations on Windows, so the
    /// user's proof key and settings carry over to the new data folder.
    /// </summary>
    public static void MigrateLegacyFiles()
    {
        if (!OperatingSystem.IsWindows()) return;

        Core.Settings.LegacyFiles.MigrateIfMissing(
            Path.Combine(AppContext.BaseDirectory, "proofkey"),
            Paths.ProofKeyFile, keepOriginal: false);

        Core.Settings.LegacyFiles.MigrateIfMissing(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "UserSettings.json"),
            Paths.SettingsFile, keepOriginal: true);
    }

    /// <summary>
    /// Records a fatal start-up exception in the data folder, without taking the process down
    /// itself, so support can find out why the encoder never appeared.
    /// </summary>
    public static void WriteCrashLog(Exception ex)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, and WriteAllText
            // replaces any earlier log, so only the latest failure is kept.
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(Path.Combine(DataDirectory, "crash.log"), ex.ToString());
        }
        // A log that can't be written must not be able to stop Main reaching its own error report.
        catch { }
    }
}
