/*
 * Stands in for the API's crowd bed service: the playable list the encoder syncs
 * (GET api/crowdbeds, with a WAV download for each bed) and the data-admin routes behind it —
 * create with an upload URL, confirm the upload (checked as WAV or MP3; an MP3 is turned into the
 * served WAV with ffmpeg), replace, retry, update and delete. Two beds are generated at startup.
 */
using System.Security.Claims;
using System.Text.Json.Serialization;
using SolnoNix.Shared.Client.Services;
using SolnoNix.Shared.Enumerations;
using SolnoNix.Shared.Helpers;
using SolnoNix.Shared.ViewModels;

namespace SolnoNix.Stubs.Servers;

/// <summary>A bed with the files behind it: the served WAV and an upload still waiting for its confirm.</summary>
public sealed class StoredBed : CrowdBedAdminViewModel
{
    [JsonIgnore] public string? ServedFile { get; set; }
    [JsonIgnore] public string? UploadedFile { get; set; }
}

public sealed class CrowdBedStore
{
    readonly StandInState _state;
    readonly Lock _gate = new();
    readonly List<StoredBed> _beds = [];
    int _nextId = 1;

    internal CrowdBedStore(StandInState state) => _state = state;

    /// <summary>Where served WAVs live; downloadable at /files/crowdbeds/.</summary>
    public string ServedDirectory => Path.Combine(_state.DataDirectory, "crowdbeds");
    string UploadDirectory => Path.Combine(_state.DataDirectory, "uploads", "crowdbeds");

    public IReadOnlyList<StoredBed> All
    {
        get { lock (_gate) return [.. _beds.OrderBy(b => b.SortOrder)]; }
    }

    /// <summary>Starts from an empty folder with two generated beds, served as revision 1.</summary>
    internal void Seed()
    {
        if (Directory.Exists(ServedDirectory)) Directory.Delete(ServedDirectory, recursive: true);
        Directory.CreateDirectory(ServedDirectory);
        foreach (var (name, seed) in new[] { ("Home End", 1), ("Away End", 2) })
        {
            var bed = NewBed(name, "stand-in");
            bed.Revision = 1;
            bed.ServedFile = Path.Combine(ServedDirectory, $"{bed.Key}-r1.wav");
            File.WriteAllBytes(bed.ServedFile, CrowdNoise(seed, seconds: 3));
            (bed.Status, bed.IsServing, bed.DurationSeconds) = ("ready", true, 3);
        }
    }

    StoredBed NewBed(string name, string uploadedBy)
    {
        lock (_gate)
        {
            var bed = new StoredBed
            {
                Id = _nextId++, Key = CrowdBedAdminClient.Slugify(name), Name = name, IsEnabled = true, Status = "pending",
                SortOrder = _beds.Count == 0 ? 1 : _beds.Max(b => b.SortOrder) + 1,
                UploadedBy = uploadedBy, CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
            };
            _beds.Add(bed);
            return bed;
        }
    }

    internal static void Map(WebApplication app, StandInState state)
    {
        var store = state.CrowdBeds;
        var beds = app.MapGroup("/api/crowdbeds").RequireAuthorization();

        beds.MapGet("", (HttpRequest r) => store.All.Where(b => b.IsEnabled && b.ServedFile is not null).Select(b => new CrowdBedViewModel
        {
            Key = b.Key, Name = b.Name, Version = b.Revision, DurationSeconds = b.DurationSeconds, TargetLufs = b.TargetLufs,
            WavUrl = $"{Origin(r)}/files/crowdbeds/{Path.GetFileName(b.ServedFile)}", UrlsExpireUtc = DateTime.UtcNow.AddHours(1),
        }));

        beds.MapGet("admin", (ClaimsPrincipal user) => IsAdmin(user) ? Results.Json(store.All.Cast<CrowdBedAdminViewModel>()) : Forbidden());

        beds.MapPost("", (CrowdBedCreateRequest request, HttpRequest r, ClaimsPrincipal user) =>
        {
            if (!IsAdmin(user)) return Forbidden();
            string name = request.Name?.Trim() ?? "";
            if (name.Length is 0 or > 100) return Error(400, "A crowd bed needs a name of at most 100 characters.");
            if (CrowdBedAdminClient.Slugify(name).Length == 0) return Error(400, "The name needs at least one letter or digit.");
            if (!CrowdBedAdminClient.IsAcceptedFileName(request.FileName)) return Error(400, "Only .wav and .mp3 files can be uploaded.");
            if (store.All.Any(b => b.Key == CrowdBedAdminClient.Slugify(name))) return Error(409, $"A crowd bed called '{name}' already exists.");
            var bed = store.NewBed(name, StreamHub.Who(user));
            return Results.Json(store.IssueUpload(bed, request.FileName, Origin(r)));
        });

        beds.MapPost("{id:int}/replace", (int id, CrowdBedReplaceRequest request, HttpRequest r, ClaimsPrincipal user) =>
        {
            if (!IsAdmin(user)) return Forbidden();
            if (store.Get(id) is not { } bed) return NotFound();
            if (!CrowdBedAdminClient.IsAcceptedFileName(request.FileName)) return Error(400, "Only .wav and .mp3 files can be uploaded.");
            bed.UploadedBy = StreamHub.Who(user);
            return Results.Json(store.IssueUpload(bed, request.FileName, Origin(r)));
        });

        beds.MapPost("{id:int}/uploaded", async (int id, ClaimsPrincipal user) =>
        {
            if (!IsAdmin(user)) return Forbidden();
            if (store.Get(id) is not { } bed) return NotFound();
            if (bed.UploadedFile is null || !File.Exists(bed.UploadedFile)) return Error(409, "Nothing has been uploaded for this crowd bed yet.");
            return await store.ProcessAsync(bed);
        });

        beds.MapPost("{id:int}/retry", async (int id, ClaimsPrincipal user) =>
        {
            if (!IsAdmin(user)) return Forbidden();
            if (store.Get(id) is not { } bed) return NotFound();
            if (bed.Status != "failed" || bed.UploadedFile is null || !File.Exists(bed.UploadedFile))
                return Error(409, "Only a crowd bed whose processing failed can be retried.");
            return await store.ProcessAsync(bed);
        });

        beds.MapPut("{id:int}", (int id, CrowdBedUpdateRequest update, ClaimsPrincipal user) =>
        {
            if (!IsAdmin(user)) return Forbidden();
            if (store.Get(id) is not { } bed) return NotFound();
            if (update.Name is not null && update.Name.Trim().Length is 0 or > 100) return Error(400, "A crowd bed needs a name of at most 100 characters.");
            // The key stays as created, so encoders keep their cached copy under the same name.
            bed.Name = update.Name?.Trim() ?? bed.Name;
            bed.SortOrder = update.SortOrder ?? bed.SortOrder;
            bed.IsEnabled = update.IsEnabled ?? bed.IsEnabled;
            bed.UpdatedUtc = DateTime.UtcNow;
            return Results.Json<CrowdBedAdminViewModel>(bed);
        });

        beds.MapDelete("{id:int}", (int id, ClaimsPrincipal user) =>
        {
            if (!IsAdmin(user)) return Forbidden();
            if (store.Get(id) is not { } bed) return NotFound();
            lock (store._gate) store._beds.Remove(bed);
            foreach (var file in new[] { bed.ServedFile, bed.UploadedFile })
                if (file is not null) File.Delete(file);
            state.Log($"crowd beds: deleted '{bed.Key}'");
            return Results.NoContent();
        });
    }

    StoredBed? Get(int id)
    {
        lock (_gate) return _beds.FirstOrDefault(b => b.Id == id);
    }

    CrowdBedUploadResponse IssueUpload(StoredBed bed, string fileName, string origin)
    {
        bool mp3 = Path.GetExtension(fileName).Equals(".mp3", StringComparison.OrdinalIgnoreCase);
        bed.UploadedFile = Path.Combine(UploadDirectory, $"{bed.Id}-{Guid.NewGuid():N}{(mp3 ? ".mp3" : ".wav")}");
        bed.Status = "pending";
        bed.UpdatedUtc = DateTime.UtcNow;
        var headers = new Dictionary<string, string> { ["x-amz-server-side-encryption"] = "aws:kms" };
        var (url, slot) = _state.Uploads.Issue(origin, bed.UploadedFile, mp3 ? "audio/mpeg" : "audio/wav", headers);
        return new CrowdBedUploadResponse { Id = bed.Id, Url = url, ExpiresUtc = slot.ExpiresUtc, RequiredHeaders = headers };
    }

    /// <summary>Turns the confirmed upload into the next served revision, or marks the bed failed.</summary>
    async Task<IResult> ProcessAsync(StoredBed bed)
    {
        string target = Path.Combine(ServedDirectory, $"{bed.Key}-r{bed.Revision + 1}.wav");
        string? error = await ToServedWavAsync(bed.UploadedFile!, target);
        double? duration = error is null ? WavSeconds(File.ReadAllBytes(target)) : null;
        if (error is null && duration is null) error = "The WAV file is damaged.";
        bed.UpdatedUtc = DateTime.UtcNow;
        if (error is not null)
        {
            (bed.Status, bed.ErrorMessage) = ("failed", error);
            _state.Log($"crowd beds: '{bed.Key}' failed: {error}");
            return Error(422, error);
        }
        if (bed.ServedFile is not null && bed.ServedFile != target) File.Delete(bed.ServedFile);
        File.Delete(bed.UploadedFile!);
        (bed.ServedFile, bed.UploadedFile, bed.Revision, bed.DurationSeconds) = (target, null, bed.Revision + 1, duration);
        (bed.Status, bed.ErrorMessage, bed.IsServing) = ("ready", null, true);
        _state.Log($"crowd beds: '{bed.Key}' revision {bed.Revision} is ready ({duration:0.0} s)");
        return Results.Json<CrowdBedAdminViewModel>(bed);
    }

    /// <summary>A WAV is served as uploaded; an MP3 (ID3 tag or frame sync first) is decoded to 16-bit PCM.</summary>
    async Task<string?> ToServedWavAsync(string upload, string target)
    {
        byte[] head = new byte[12];
        await using (var file = File.OpenRead(upload)) file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        if (head.AsSpan(0, 4).SequenceEqual("RIFF"u8) && head.AsSpan(8, 4).SequenceEqual("WAVE"u8))
        {
            File.Copy(upload, target, overwrite: true);
            return null;
        }
        if (head.AsSpan(0, 3).SequenceEqual("ID3"u8) || (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0))
            return await _state.RunFfmpegAsync("-i", upload, "-c:a", "pcm_s16le", target) is null ? null : "The MP3 file couldn't be decoded.";
        return "The file isn't a WAV or MP3 file.";
    }

    /// <summary>Length of a PCM WAV from its fmt byte rate and data size; null when the chunks aren't there.</summary>
    static double? WavSeconds(byte[] wav)
    {
        int byteRate = 0;
        for (int at = 12; at + 8 <= wav.Length;)
        {
            string id = System.Text.Encoding.ASCII.GetString(wav, at, 4);
            int size = BitConverter.ToInt32(wav, at + 4);
            if (id == "fmt " && at + 20 <= wav.Length) byteRate = BitConverter.ToInt32(wav, at + 16);
            if (id == "data") return byteRate > 0 ? Math.Min(size, wav.Length - at - 8) / (double)byteRate : null;
            at += 8 + size + (size & 1);
        }
        return null;
    }

    /// <summary>Mono 16-bit 48 kHz noise, low-passed and slowly swelling, so it sounds like a distant crowd.</summary>
    static byte[] CrowdNoise(int seed, int seconds)
    {
        const int rate = 48000;
        var random = new Random(seed);
        int samples = rate * seconds;
        using var wav = new MemoryStream();
        using (var w = new BinaryWriter(wav))
        {
            w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(samples * 2);
            double low = 0;
            for (int i = 0; i < samples; i++)
            {
                low += 0.08 * (random.NextDouble() * 2 - 1 - low);
                double swell = 0.6 + 0.4 * Math.Sin(2 * Math.PI * i / rate / (2.5 + seed));
                w.Write((short)Math.Clamp(low * swell * 1.5 * short.MaxValue, short.MinValue, short.MaxValue));
            }
        }
        return wav.ToArray();
    }

    static bool IsAdmin(ClaimsPrincipal user) => user.IsInRole(RoleType.CrowdBedsAccess.GetStringValue()!);
    static string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";
    static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
    static IResult Forbidden() => Error(403, "You need the Crowd Beds role to manage crowd beds.");
    static IResult NotFound() => Error(404, "That crowd bed no longer exists.");
}
