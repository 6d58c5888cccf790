using System.Net.Http.Headers;
using System.Text.Json;

namespace SolnoNix.Encoder.Core.Audio;

/// <summary>
/// The crowd-distance bed library: the beds authored on the server, cached on disk so the app
/// runs on the last-synced set with no connection.
///
/// <see cref="RefreshAsync"/> pulls the list from <c>GET /api/crowdbeds</c>, downloads any new or
/// re-authored bed's WAV to a local file (<c>{key}-v{version}.wav</c> — the version in the name
/// keeps the cache from serving a stale copy after a re-author), and rewrites <c>catalog.json</c>.
/// <see cref="LoadCached"/> reads the catalog and keeps only the beds whose file is on disk.
/// </summary>
public sealed class CrowdBedLibrary : IDisposable
{
    private const string CatalogFile = "catalog.json";
    /// <summary>A bed is a couple of seconds of audio — anything past this is a misconfigured URL.</summary>
    private const long MaxDownloadBytes = 100L * 1024 * 1024;

    private readonly EncoderEndpoints _endpoints;
    private readonly Func<Task<string?>> _accessToken;
    private readonly string _directory;
    private readonly Action<string> _log;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CrowdBedLibrary(EncoderEndpoints endpoints, Func<Task<string?>> accessToken, string directory,
                           Action<string> log, HttpMessageHandler? handler = null)
    {
        _endpoints = endpoints;
        _accessToken = accessToken;
        _directory = directory;
        _log = log;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Covers both the list request and each WAV download; a timeout surfaces as
        // TaskCanceledException.
        _http.Timeout = TimeSpan.FromMinutes(2);
    }

    public void Dispose()
    {
        _http.Dispose();
        _gate.Dispose();
    }

    /// <summary>The beds currently usable from disk, catalog order. Safe before any refresh ever ran.</summary>
    public IReadOnlyList<CrowdBedEntry> LoadCached()
    {
        try
        {
            var catalog = CatalogPath;
            if (!File.Exists(catalog)) return [];
            var items = JsonSerializer.Deserialize<List<CatalogItem>>(File.ReadAllText(catalog), Json) ?? [];
            return [.. items.Where(i => IsSafeKey(i.Key) && !string.IsNullOrWhiteSpace(i.Name)
                                        && FileFor(i.Key, i.Version) is { } file && File.Exists(file))
                            .Select(i => new CrowdBedEntry(i.Key, i.Name, FileFor(i.Key, i.Version)!, i.Version))];
        }
        catch (Exception ex)
        {
            // A corrupt catalog is skipped, not fatal — the next refresh rewrites it.
            _log($"crowd beds: couldn't read the cached list ({ex.Message})");
            return [];
        }
    }

    /// <summary>
    /// Pulls the server's bed list and brings the cache in step. Returns the usable beds in
    /// catalog order — or <c>null</c> when the server can't be reached or hands back nothing
    /// usable, which tells the caller to keep what it already has rather than go silent. WAVs
    /// that fail to download fall back to the previously-cached copy for the same key.
    /// </summary>
    public async Task<IReadOnlyList<CrowdBedEntry>?> RefreshAsync(CancellationToken token = default)
    {
        // Only one refresh runs at a time, so two callers never download the same file or rewrite
        // the catalog at once; LoadCached takes no lock.
        await _gate.WaitAsync(token);
        try
        {
            var accessToken = await _accessToken();
            if (accessToken is null) return null;   // not signed in — can't ask the server anything

            List<BedDto> server;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(_endpoints.Api), "api/crowdbeds"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var response = await _http.SendAsync(request, token);
                if (!response.IsSuccessStatusCode)
                {
                    _log($"crowd beds: the list request failed ({(int)response.StatusCode}); keeping the current beds");
                    return null;
                }
                server = await JsonSerializer.DeserializeAsync<List<BedDto>>(await response.Content.ReadAsStreamAsync(token), Json, token) ?? [];
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // HttpClient reports its own two-minute timeout as TaskCanceledException too; only
                // a cancelled token means the caller wants out.
                if (token.IsCancellationRequested) throw;   // a shutdown, not an outage
                _log($"crowd beds: couldn't reach the server ({ex.Message}); keeping the current beds");
                return null;
            }

            // An empty list counts as a failure rather than "no beds", so the disk cache is never
            // wiped by an empty reply.
            if (server.Count == 0)
            {
                _log("crowd beds: the server list is empty; keeping the current beds");
                return null;
            }

            Directory.CreateDirectory(_directory);
            // Snapshot of the old cache, taken before any file is replaced, so a failed download
            // can fall back to the previous copy of its key.
            var previous = LoadCached().ToDictionary(e => e.Key);
            var result = new List<CrowdBedEntry>();
            foreach (var bed in server)
            {
                if (!IsSafeKey(bed.Key) || string.IsNullOrWhiteSpace(bed.Name) || string.IsNullOrWhiteSpace(bed.WavUrl))
                {
                    _log($"crowd beds: ignoring an invalid entry '{bed.Key}'");
                    continue;
                }

                var file = FileFor(bed.Key, bed.Version)!;
                // A zero-length file means an earlier write broke off; the version in the name
                // already forces a fresh download after a re-author.
                if (File.Exists(file) == false || new FileInfo(file).Length == 0)
                {
                    if (!await DownloadAsync(bed, file, token))
                    {
                        // Keep the old WAV (and catalog entry) for this key until its download works.
                        if (previous.TryGetValue(bed.Key, out var old)) result.Add(old with { Name = bed.Name });
                        continue;
                    }
                }
                result.Add(new CrowdBedEntry(bed.Key, bed.Name, file, bed.Version));
            }

            // Writing an empty catalog here would have DeleteUnused remove every cached WAV.
            if (result.Count == 0)
            {
                _log("crowd beds: none of the beds could be downloaded; keeping the current beds");
                return null;
            }

            // Catalog before cleanup: if deleting fails, the catalog still names only files that
            // exist.
            WriteCatalog(result);
            DeleteUnused(result);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> DownloadAsync(BedDto bed, string destination, CancellationToken token)
    {
        // Writing to a side file keeps a half-downloaded bed from ever sitting under its final
        // name, where the length check would accept it.
        var temp = destination + ".part";
        try
        {
            using var response = await _http.GetAsync(bed.WavUrl, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
            {
                _log($"crowd beds: downloading '{bed.Key}' failed ({(int)response.StatusCode})");
                return false;
            }
            // A missing Content-Length passes this check, so the cap only applies when the server
            // declares a size.
            if (response.Content.Headers.ContentLength is > MaxDownloadBytes)
            {
                _log($"crowd beds: '{bed.Key}' is too large to download");
                return false;
            }
            await using (var source = await response.Content.ReadAsStreamAsync(token))
            await using (var target = File.Create(temp))
                await source.CopyToAsync(target, token);
            if (!LooksLikeWav(temp))
            {
                _log($"crowd beds: '{bed.Key}' didn't download as a WAV file");
                File.Delete(temp);
                return false;
            }
            // Overwrite covers a zero-length leftover at the destination.
            File.Move(temp, destination, overwrite: true);
            _log($"crowd beds: downloaded '{bed.Key}' v{bed.Version}");
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            if (token.IsCancellationRequested) throw;
            _log($"crowd beds: downloading '{bed.Key}' failed ({ex.Message})");
            TryDelete(temp);
            return false;
        }
    }

    /// <summary>RIFF....WAVE — a bed that isn't one would only die later, inside the sampler.</summary>
    private static bool LooksLikeWav(string path)
    {
        using var stream = File.OpenRead(path);
        var header = new byte[12];
        return stream.Read(header) == 12
            && header.AsSpan(0, 4).SequenceEqual("RIFF"u8)
            && header.AsSpan(8, 4).SequenceEqual("WAVE"u8);
    }

    private sealed record BedDto(string Key, string Name, int Version, string WavUrl);

    private sealed record CatalogItem(string Key, string Name, int Version);

    private void WriteCatalog(IEnumerable<CrowdBedEntry> entries)
    {
        var catalog = CatalogPath;
        var temp = catalog + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(
            entries.Select(e => new CatalogItem(e.Key, e.Name, e.Version)), Json));
        File.Move(temp, catalog, overwrite: true);
    }

    /// <summary>Drops any cached WAV the catalog no longer references — past versions, retired beds.</summary>
    private void DeleteUnused(IEnumerable<CrowdBedEntry> keep)
    {
        var keepFiles = keep.Select(e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The pattern also matches leftover ".part" files, which are never in the keep set and so
        // get removed.
        foreach (var file in Directory.EnumerateFiles(_directory, "*-v*.wav*"))
            if (!keepFiles.Contains(file)) TryDelete(file);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // ---------------------------------------------------------------- paths

    private string CatalogPath => Path.Combine(_directory, CatalogFile);

    private string? FileFor(string key, int version)
    {
        // Rejects slashes, dots and uppercase, so a key can't climb out of the directory or
        // collide on a case-insensitive file system.
        if (!IsSafeKey(key)) return null;   // never let a cataloged key reshape the file path
        return Path.Combine(_directory, $"{key}-v{version}.wav");
    }

    /// <summary>Keys are short, lowercase, dash-separated identifiers — the same rule guards the
    /// catalog and the file names derived from them.</summary>
    private static bool IsSafeKey(string? key)
        => !string.IsNullOrEmpty(key)
            && key.Length <= 50
            && key.All(static c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')
            && key[0] != '-' && key[^1] != '-';

    // ---------------------------------------------------------------- json

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
}
