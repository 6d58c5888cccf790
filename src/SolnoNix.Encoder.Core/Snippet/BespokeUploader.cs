/*
 * Uploads a recorded PCM snippet as a WAV file and then purges a cached bespoke copy. It gets a
 * bearer token, asks the API's s3url endpoint for a presigned upload URL and an uploader identity,
 * and PUTs the WAV bytes to that URL with metadata headers. It then clears the cache through
 * ClearOriginCacheAsync. A static helper derives a holding clip name from the instance.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SolnoNix.Encoder.Core.Audio;
using SolnoNix.Encoder.Core.Auth;

namespace SolnoNix.Encoder.Core.Snippet;

public sealed class BespokeUploader
{
    private readonly EncoderEndpoints _endpoints;
    private readonly AuthService _auth;

    public BespokeUploader(EncoderEndpoints endpoints, AuthService auth)
    {
        _endpoints = endpoints;
        _auth = auth;
    }
    private sealed record PresignedUploadResponse(string Url, string UploadedBy);
    public async Task UploadSnippetAsync(byte[] pcmBytes, int sampleRate, string instance)
    {
        // With no token the upload throws before any request is made, whereas
        // ClearOriginCacheAsync simply returns.
        var token = await _auth.GetAccessTokenAsync() ?? throw new InvalidOperationException("Not signed in.");
        var wavBytes = WavUtil.BuildWavFile(pcmBytes, sampleRate);
        // The key is stamped to the second in UTC, so two uploads for one instance within the same
        // second get the same key.
        var s3Key = $"ics/{DateTime.UtcNow:yyyyMMdd_HHmmss}_encoder_bespoke_{instance}.wav";
        var recordingDescription = $"Encoder recording {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC";

        using var apiClient = new HttpClient { BaseAddress = new Uri(_endpoints.Api) };
        apiClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var presignResp = await apiClient.GetAsync($"s3url/{s3Key}?setLiveWhenReady=false&streamInstance={Uri.EscapeDataString(instance)}&originalFilename={Uri.EscapeDataString(recordingDescription)}");
        presignResp.EnsureSuccessStatusCode();
        // Matching is case-insensitive, so JSON fields such as "url" and "uploadedBy" bind to the
        // record.
        var presigned = await presignResp.Content.ReadFromJsonAsync<PresignedUploadResponse>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("No upload URL returned.");

        using var putContent = new ByteArrayContent(wavBytes);
        putContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
        // The metadata repeats the setLiveWhenReady and description values from the presign query,
        // plus the UploadedBy value returned by the API.
        putContent.Headers.Add("x-amz-server-side-encryption", "aws:kms");
        putContent.Headers.Add("x-amz-meta-setlivewhenready", "false");
        putContent.Headers.Add("x-amz-meta-originalfilename", recordingDescription);
        putContent.Headers.Add("x-amz-meta-uploadedby", presigned.UploadedBy);
        // A separate client with no base address or bearer header is used, since the presigned URL
        // is absolute.
        using var putClient = new HttpClient();
        var putResp = await putClient.PutAsync(presigned.Url, putContent);
        putResp.EnsureSuccessStatusCode();

        // A cached copy from an earlier upload of this bespoke may still be served; ask
        // the API to purge it. Best-effort: a failed purge never fails the upload.
        await ClearOriginCacheAsync(instance);
    }
    public async Task ClearOriginCacheAsync(string instance)
    {
        try
        {
            var token = await _auth.GetAccessTokenAsync();
            if (token == null) return;
            using var apiClient = new HttpClient { BaseAddress = new Uri(_endpoints.Api) };
            apiClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // The request has no body and its status is never checked; the surrounding catch also
            // swallows token or network errors.
            await apiClient.PostAsync($"s3cachedelete/bespoke_{instance}.mp4?streamInstance={Uri.EscapeDataString(instance)}", null);
        }
        catch { }
    }

    // Holding label for a bespoke clip: "{name}-bespoke{n}" when the instance ends in a
    // numeric "-n" suffix, otherwise "{instance}-bespoke".
    public static string BuildBespokeHoldingClipName(string instance)
    {
        var dash = instance.LastIndexOf('-');
        // "studio-3" gives "studio-bespoke3", and "studio-007" gives "studio-bespoke7". "studio-a"
        // fails the parse and gives "studio-a-bespoke", as does a leading-dash "-5" because dash
        // is 0.
        if (dash > 0 && dash < instance.Length - 1 && int.TryParse(instance.Substring(dash + 1), out var number))
            return $"{instance.Substring(0, dash)}-bespoke{number}";
        return instance + "-bespoke";
    }
}
