namespace SolnoNix.Encoder.Core.Audio;

/// <summary>
/// One crowd bed that an association has made available from the server.
/// </summary>
public sealed record CrowdBedEntry(
    /// <summary>Association-scoped stable key (e.g. "scotland").</summary>
    string Key,
    /// <summary>Human-readable name shown in the dropdown.</summary>
    string Name,
    /// <summary>Absolute local path to the cached audio file.</summary>
    string Path,
    /// <summary>Server-side version counter; changes when the file is replaced.</summary>
    int Version);
