namespace SolnoNix.Encoder.Core.Settings;

/// <summary>
/// Migrates files from an older location to the current one.
/// </summary>
public static class LegacyFiles
{
    /// <summary>Best-effort: move/copy the old file to the new path unless the new one already exists.
    /// Never throws - a failed migration just means the caller treats it as "not previously configured".</summary>
    public static void MigrateIfMissing(string oldPath, string newPath, bool keepOriginal = false)
    {
        try
        {
            // An existing new file always wins, so a migration never overwrites current settings.
            if (File.Exists(newPath) || !File.Exists(oldPath)) { return; }
            Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
            // Copy leaves the old file for anything still reading the old location; Move removes
            // it.
            if (keepOriginal) { File.Copy(oldPath, newPath); }
            else { File.Move(oldPath, newPath); }
        }
        catch
        {
            // best-effort; see summary
        }
    }
}
