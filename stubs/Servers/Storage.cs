/*
 * Stands in for the object storage (S3) the API hands pre-signed upload URLs for: each URL names a
 * one-off upload slot that accepts a PUT with the headers the URL was issued with, until it
 * expires, and stores the body where the issuing route said.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace SolnoNix.Stubs.Servers;

/// <summary>An issued upload URL: where the body goes, the headers it must carry, and what runs once it is stored.</summary>
public sealed record UploadSlot(string Path, string ContentType, IReadOnlyDictionary<string, string> RequiredHeaders,
                                DateTime ExpiresUtc, Func<Task>? Stored = null);

public sealed class UploadStore
{
    static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);
    readonly ConcurrentDictionary<string, UploadSlot> _slots = new();

    /// <summary>Issues a PUT URL on this server for the slot; apiBase is the origin the caller reached.</summary>
    public (string Url, UploadSlot Slot) Issue(string apiBase, string path, string contentType,
                                               IReadOnlyDictionary<string, string> requiredHeaders, Func<Task>? stored = null)
    {
        string token = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(24));
        var slot = new UploadSlot(path, contentType, requiredHeaders, DateTime.UtcNow + Lifetime, stored);
        _slots[token] = slot;
        return ($"{apiBase}/storage/{token}", slot);
    }

    internal static void Map(WebApplication app, StandInState state)
    {
        app.MapPut("/storage/{token}", async (string token, HttpRequest r) =>
        {
            if (!state.Uploads._slots.TryGetValue(token, out var slot) || slot.ExpiresUtc < DateTime.UtcNow)
                return Results.Json(new { message = "The upload URL is unknown or has expired." }, statusCode: 403);
            foreach (var (name, value) in slot.RequiredHeaders)
                if (r.Headers[name] != value)
                    return Results.Json(new { message = $"The upload must carry {name}: {value}." }, statusCode: 403);
            if (r.ContentType?.Split(';')[0].Trim() != slot.ContentType)
                return Results.Json(new { message = $"The upload must be sent as {slot.ContentType}." }, statusCode: 403);

            _ = state.Uploads._slots.TryRemove(token, out _);
            Directory.CreateDirectory(Path.GetDirectoryName(slot.Path)!);
            await using (var file = File.Create(slot.Path))
                await r.Body.CopyToAsync(file);
            state.Log($"storage: stored {new FileInfo(slot.Path).Length} bytes at {slot.Path}");
            if (slot.Stored is not null) _ = Task.Run(slot.Stored);
            return Results.Ok();
        });
    }
}
