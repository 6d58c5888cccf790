/*
 * Stands in for the API's bespoke clip routes: s3url hands out an upload URL for a snippet WAV,
 * the stored upload is transcoded with ffmpeg into the publishing point's bespoke clip
 * (bespoke_{instance}.mp4), which then shows up as a holding clip on the hub; s3cachedelete is
 * the origin cache purge the encoder asks for before switching to it.
 */
using System.Diagnostics;
using System.Security.Claims;
using SolnoNix.Encoder.Core.Snippet;
using SolnoNix.Shared.ViewModels;

namespace SolnoNix.Stubs.Servers;

static class Snippets
{
    /// <summary>How long the simulated transcode takes at least, like the real pipeline's delay.</summary>
    static readonly TimeSpan TranscodeTime = TimeSpan.FromSeconds(2);

    internal static void Map(WebApplication app, StandInState state)
    {
        app.MapGet("/s3url/{**key}", (string key, string? setLiveWhenReady, string? streamInstance, string? originalFilename,
                                       HttpRequest r, ClaimsPrincipal user) =>
        {
            var p = Permitted(state, user, streamInstance);
            if (p is null) return Results.Json(new { message = $"You can't upload clips for '{streamInstance}'." }, statusCode: 403);
            if (!key.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || key.Split('/').Any(part => part is "" or "." or ".."))
                return Results.Json(new { message = "The key must be a relative .wav path." }, statusCode: 400);

            string uploadedBy = user.FindFirst("email")?.Value ?? StreamHub.Who(user);
            bool setLive = bool.TryParse(setLiveWhenReady, out var live) && live;
            // The PUT has to repeat what the URL was asked for, as S3 checks signed x-amz-* headers.
            var headers = new Dictionary<string, string>
            {
                ["x-amz-server-side-encryption"] = "aws:kms",
                ["x-amz-meta-setlivewhenready"] = setLiveWhenReady ?? "false",
                ["x-amz-meta-originalfilename"] = originalFilename ?? "",
                ["x-amz-meta-uploadedby"] = uploadedBy,
            };
            string path = Path.Combine(state.DataDirectory, "uploads", Path.Combine(key.Split('/')));
            var (url, _) = state.Uploads.Issue($"{r.Scheme}://{r.Host}", path, "audio/wav", headers,
                () => TranscodeAsync(state, p, path, setLive));
            return Results.Json(new { url, uploadedBy });
        }).RequireAuthorization();

        app.MapPost("/s3cachedelete/{**name}", (string name, string? streamInstance, ClaimsPrincipal user) =>
        {
            if (Permitted(state, user, streamInstance) is null)
                return Results.Json(new { message = $"You can't purge clips for '{streamInstance}'." }, statusCode: 403);
            state.Log($"origin cache: purged {name} for {streamInstance}");
            return Results.Ok();
        }).RequireAuthorization();
    }

    static PublishingPointViewModel? Permitted(StandInState state, ClaimsPrincipal user, string? instance) =>
        instance is null ? null : state.Granted(StreamHub.Grants(user)).FirstOrDefault(p => p.Instance == instance);

    /// <summary>Transcodes the upload to the bespoke clip and announces it; set live straight away when asked.</summary>
    static async Task TranscodeAsync(StandInState state, PublishingPointViewModel p, string wav, bool setLive)
    {
        var watch = Stopwatch.StartNew();
        string clips = Path.Combine(state.DataDirectory, "clips");
        Directory.CreateDirectory(clips);
        string file = $"bespoke_{p.Instance}.mp4";
        string? error = await state.RunFfmpegAsync("-i", wav, "-c:a", "aac", "-b:a", "96k", Path.Combine(clips, file));
        if (watch.Elapsed < TranscodeTime) await Task.Delay(TranscodeTime - watch.Elapsed);
        if (error is not null)
        {
            state.Log($"transcode of {wav} failed: {error}");
            return;
        }
        var clip = new HoldingClipViewModel
        {
            Name = BespokeUploader.BuildBespokeHoldingClipName(p.Instance), StreamingAppId = p.StreamingAppId, PublishingPointId = p.Id,
        };
        await state.AddHoldingClipAsync(clip, file);
        if (setLive) await state.SendCommandAsync(clip.Name, p.Instance, "setLiveWhenReady", null, "transcoder");
    }
}
