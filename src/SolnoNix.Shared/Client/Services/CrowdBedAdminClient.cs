using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolnoNix.Shared.ViewModels;

namespace SolnoNix.Shared.Client.Services;

/// <summary>Thrown by <see cref="CrowdBedAdminClient"/>; <see cref="Status"/> is null for failures that carry no HTTP status.</summary>
public sealed class CrowdBedException(string message, HttpStatusCode? status = null) : Exception(message)
{
    /// <summary>
    /// Null when the failure never produced an HTTP response, such as an empty body or a transport
    /// error.
    /// </summary>
    public HttpStatusCode? Status { get; } = status;
}

/// <summary>Data-admin crowd bed management - <c>/api/crowdbeds/admin</c> and its write endpoints.</summary>
/// <remarks>
/// Two HttpClients on purpose: <c>api</c> talks to the service, <c>storage</c> sends the upload PUT
/// to the URL the service hands back.
/// </remarks>
public sealed class CrowdBedAdminClient
{
    private readonly HttpClient _api;
    private readonly HttpClient _storage;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string Url = "api/crowdbeds";

    /// <summary>
    /// 100 MiB, which is 104,857,600 bytes.
    /// </summary>
    public const long MaxFileBytes = 100L * 1024 * 1024;

    public CrowdBedAdminClient(HttpClient api, HttpClient storage)
    {
        _api = api;
        _storage = storage;
    }

    /// <summary>Every crowd bed - pended and flagged included - for the list page.</summary>
    public async Task<List<CrowdBedAdminViewModel>> ListAsync(CancellationToken token = default)
    {
        using HttpResponseMessage response = await _api.GetAsync($"{Url}/admin", token);
        await EnsureSuccessAsync(response);
        // A JSON null body yields an empty list rather than null.
        return await response.Content.ReadFromJsonAsync<List<CrowdBedAdminViewModel>>(Json, token) ?? [];
    }

    /// <summary>The playable catalogue.</summary>
    public async Task<List<CrowdBedViewModel>> ListPlayableAsync(CancellationToken token = default)
    {
        using HttpResponseMessage response = await _api.GetAsync(Url, token);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<CrowdBedViewModel>>(Json, token) ?? [];
    }

    /// <summary>
    /// Create a bed, PUT the audio to storage, confirm. If the PUT or the confirm fails the created row
    /// is deleted before the error surfaces, so the list never accumulates rows that can't be played.
    /// </summary>
    public async Task<CrowdBedAdminViewModel> CreateAsync(CrowdBedCreateRequest request, Stream file, CancellationToken token = default)
    {
        using HttpResponseMessage created = await _api.PostAsJsonAsync(Url, request, Json, token);
        await EnsureSuccessAsync(created);
        CrowdBedUploadResponse upload = await created.Content.ReadFromJsonAsync<CrowdBedUploadResponse>(Json, token)
            ?? throw new CrowdBedException("The server didn't return an upload URL.");

        // From here on the row exists on the server, so any failure must remove it.
        try
        {
            await PutAsync(upload, request.FileName, file, token);
            return await ConfirmAsync(upload.Id, token);
        }
        catch
        {
            // Runs without the token, so a cancelled upload still attempts the cleanup.
            await TryDeleteAsync(upload.Id);
            // Rethrows the original failure, not any cleanup error.
            throw;
        }
    }

    /// <summary>
    /// Upload a new file under the same id. Same PUT-then-confirm shape as
    /// <see cref="CreateAsync"/>, but nothing is deleted on failure.
    /// </summary>
    public async Task<CrowdBedAdminViewModel> ReplaceAsync(int id, string fileName, Stream file, CancellationToken token = default)
    {
        using HttpResponseMessage replaced = await _api.PostAsJsonAsync(
            $"{Url}/{id}/replace", new CrowdBedReplaceRequest { FileName = fileName }, Json, token);
        await EnsureSuccessAsync(replaced);
        CrowdBedUploadResponse upload = await replaced.Content.ReadFromJsonAsync<CrowdBedUploadResponse>(Json, token)
            ?? throw new CrowdBedException("The server didn't return an upload URL.");

        // No rollback here: the bed already existed before this call, so deleting it would lose
        // it.
        await PutAsync(upload, fileName, file, token);
        // Confirms by the caller's id, not upload.Id.
        return await ConfirmAsync(id, token);
    }

    /// <summary>Retries a bed: a POST with no body.</summary>
    public async Task<CrowdBedAdminViewModel> RetryAsync(int id, CancellationToken token = default)
    {
        using HttpResponseMessage response = await _api.PostAsync($"{Url}/{id}/retry", content: null, token);
        await EnsureSuccessAsync(response);
        return await ReadBedAsync(response, token);
    }

    public async Task<CrowdBedAdminViewModel> UpdateAsync(int id, CrowdBedUpdateRequest update, CancellationToken token = default)
    {
        using HttpResponseMessage response = await _api.PutAsJsonAsync($"{Url}/{id}", update, Json, token);
        await EnsureSuccessAsync(response);
        return await ReadBedAsync(response, token);
    }

    public async Task DeleteAsync(int id, CancellationToken token = default)
    {
        using HttpResponseMessage response = await _api.DeleteAsync($"{Url}/{id}", token);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Reorder is two PUTs, swapping the two <c>SortOrder</c> values; a tie is broken first.
    /// </summary>
    public async Task SwapOrderAsync(CrowdBedAdminViewModel a, CrowdBedAdminViewModel b, CancellationToken token = default)
    {
        int aOrder = a.SortOrder, bOrder = b.SortOrder;
        // Swapping equal values would change nothing, so b takes aOrder + 1 and a ends one above
        // b. Example: both 3 gives a = 4, b = 3.
        if (aOrder == bOrder) bOrder = aOrder + 1;   // a tie crossed over still reads as a tie
        // Not atomic: if the second PUT fails, a keeps its new order and b its old one.
        await UpdateAsync(a.Id, new CrowdBedUpdateRequest { SortOrder = bOrder }, token);
        await UpdateAsync(b.Id, new CrowdBedUpdateRequest { SortOrder = aOrder }, token);
    }

    /// <summary>Lower case, runs of anything but a-z and 0-9 turned into '-', at most 50 characters.</summary>
    public static string Slugify(string name)
    {
        // Example: "Home End!!" becomes "home-end". A name with no letters or digits yields "".
        string slug = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        // Trimmed again so that a cut landing on a '-' leaves no trailing hyphen.
        return slug.Length > 50 ? slug[..50].Trim('-') : slug;
    }

    /// <summary>Only .wav and .mp3 files are accepted, judged by extension.</summary>
    public static bool IsAcceptedFileName(string? fileName)
    {
        // A null name, or one with no extension, yields "" and is rejected.
        string extension = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        return extension is ".wav" or ".mp3";
    }

    /// <summary>
    /// The PUT of the file to the upload URL, with its Content-Type and the headers the server asked for.
    /// </summary>
    private async Task PutAsync(CrowdBedUploadResponse upload, string fileName, Stream file, CancellationToken token)
    {
        using StreamContent content = new(file);
        // Anything that is not .mp3 is sent as audio/wav, matched case-insensitively.
        content.Headers.ContentType = new MediaTypeHeaderValue(
            Path.GetExtension(fileName).Equals(".mp3", System.StringComparison.OrdinalIgnoreCase) ? "audio/mpeg" : "audio/wav");

        using HttpRequestMessage request = new(HttpMethod.Put, upload.Url) { Content = content };
        // TryAddWithoutValidation passes the values as given; a header that is not a request
        // header is silently dropped.
        foreach ((string name, string value) in upload.RequiredHeaders)
            request.Headers.TryAddWithoutValidation(name, value);

        // Declared outside the try so the catch covers only the send, not the status check.
        HttpResponseMessage response;
        try
        {
            response = await _storage.SendAsync(request, token);
        }
        catch (HttpRequestException exception)
        {
            // Transport failures carry no status. Cancellation is not an HttpRequestException, so
            // it passes through unchanged.
            throw new CrowdBedException($"The upload to storage failed ({exception.Message}). If this keeps happening, the storage bucket may not allow uploads from this site.");
        }

        // The response is disposed on both the success and the rejection path.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new CrowdBedException($"Storage rejected the upload ({(int)response.StatusCode}).", response.StatusCode);
        }
    }

    private async Task<CrowdBedAdminViewModel> ConfirmAsync(int id, CancellationToken token)
    {
        using HttpResponseMessage response = await _api.PostAsync($"{Url}/{id}/uploaded", content: null, token);
        await EnsureSuccessAsync(response);
        return await ReadBedAsync(response, token);
    }

    /// <summary>Best effort - the caller is already handling the failure that matters.</summary>
    private async Task TryDeleteAsync(int id)
    {
        try
        {
            await DeleteAsync(id);
        }
        catch
        {
            // The pended row lingers.
        }
    }

    /// <summary>
    /// A JSON null body becomes an exception instead of a null bed.
    /// </summary>
    private static async Task<CrowdBedAdminViewModel> ReadBedAsync(HttpResponseMessage response, CancellationToken token)
        => await response.Content.ReadFromJsonAsync<CrowdBedAdminViewModel>(Json, token)
            ?? throw new CrowdBedException("The server returned an empty response.");

    /// <summary>Turns the api's <c>{ "message": ... }</c> body into a readable exception, falling back to plain words per status.</summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;

        string? message = null;
        try
        {
            using JsonDocument body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Only a string "message" on an object root is used; any other shape falls back to the
            // status wording.
            if (body.RootElement.ValueKind == JsonValueKind.Object
                && body.RootElement.TryGetProperty("message", out JsonElement field)
                && field.ValueKind == JsonValueKind.String)
            {
                message = field.GetString();
            }
        }
        catch (JsonException)
        {
            // Not JSON after all (a proxy page, an empty body) - fall through to the status wording.
        }

        // Also applies when the body held "message": null.
        message ??= response.StatusCode switch
        {
            HttpStatusCode.Forbidden => "You need the data admin role to manage crowd beds.",
            HttpStatusCode.Unauthorized => "Your session has expired. Sign in again.",
            HttpStatusCode.NotFound => "That crowd bed no longer exists.",
            _ => $"The request failed ({(int)response.StatusCode}).",
        };
        throw new CrowdBedException(message, response.StatusCode);
    }
}
