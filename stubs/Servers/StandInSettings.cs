/*
 * The stand-in servers' seed data, read from standins.json: the test user the identity stand-in
 * signs in (with its roles, stream grants and language/sport pairs) and the API stand-in's
 * publishing points, what's-on schedule and holding clips.
 */
using System.Text.Json;
using SolnoNix.Shared.ViewModels;

namespace SolnoNix.Stubs.Servers;

public sealed class StandInSettings
{
    public TestUser User { get; set; } = new();
    public List<PublishingPointViewModel> PublishingPoints { get; set; } = [];
    /// <summary>Keyed by publishing point id; an entry without a BroadcastTime is scheduled for the current hour.</summary>
    public List<WhatsOnViewModel> WhatsOn { get; set; } = [];
    public List<HoldingClipViewModel> HoldingClips { get; set; } = [];

    public static StandInSettings Load(string path)
    {
        var settings = JsonSerializer.Deserialize<StandInSettings>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException($"{path} is empty.");
        var hour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
        foreach (var w in settings.WhatsOn.Where(w => w.BroadcastTime is null))
        {
            w.BroadcastTime = hour;
            w.BroadcastEnd ??= hour.AddHours(2);
        }
        return settings;
    }
}

/// <summary>The one user the identity stand-in signs in. Streams is a StreamGrants list, LanguageSports "{languageId}:{sportId}" pairs.</summary>
public sealed class TestUser
{
    public string Subject { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Name { get; set; } = "";
    public string GivenName { get; set; } = "";
    public string FamilyName { get; set; } = "";
    public string Email { get; set; } = "";
    public string[] Roles { get; set; } = [];
    public string Streams { get; set; } = "";
    public string LanguageSports { get; set; } = "";
}
