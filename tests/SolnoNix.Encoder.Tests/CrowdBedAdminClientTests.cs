using System.Net;
using System.Net.Http.Headers;
using SolnoNix.Shared.Client.Services;
using SolnoNix.Shared.ViewModels;
using Xunit;

namespace SolnoNix.Encoder.Tests;

[Collection("stand-ins")]
public class CrowdBedAdminClientTests(StandInsFixture standIns)
{
    [Fact]
    public async Task A_bed_is_created_listed_renamed_and_deleted()
    {
        var beds = await SignedInClientAsync("beds-admin");
        await using var wav = File.OpenRead(Path.Combine(standIns.Root, "input.wav"));
        // The test expects the response to the create call itself to report the bed as ready.
        var bed = await beds.CreateAsync(new CrowdBedCreateRequest { Name = "Test Stand", FileName = "tone.wav" }, wav);
        Assert.Equal("ready", bed.Status);
        // A new bed must appear in both views: the admin list, matched by Id, and the playable
        // list, matched by Key.
        Assert.Contains(await beds.ListAsync(), b => b.Id == bed.Id);
        Assert.Contains(await beds.ListPlayableAsync(), b => b.Key == bed.Key);

        Assert.Equal("Test Stand North", (await beds.UpdateAsync(bed.Id, new CrowdBedUpdateRequest { Name = "Test Stand North" })).Name);
        await beds.DeleteAsync(bed.Id);
        // After deletion the bed must be gone from both views, not only from the admin list.
        Assert.DoesNotContain(await beds.ListAsync(), b => b.Id == bed.Id);
        Assert.DoesNotContain(await beds.ListPlayableAsync(), b => b.Key == bed.Key);
    }

    [Fact]
    public async Task A_refused_upload_throws_and_leaves_no_row()
    {
        var beds = await SignedInClientAsync("beds-refused");
        var error = await Assert.ThrowsAsync<CrowdBedException>(() => beds.CreateAsync(
            new CrowdBedCreateRequest { Name = "Not Audio", FileName = "noise.wav" }, new MemoryStream("not audio"u8.ToArray())));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, error.Status);
        // No bed object comes back from a failed create, so the check is by name.
        Assert.DoesNotContain(await beds.ListAsync(), b => b.Name == "Not Audio");
    }

    /// <summary>The client as the README's example makes it, with the test user's token from an encoder's sign-in.</summary>
    async Task<CrowdBedAdminClient> SignedInClientAsync(string name)
    {
        var encoder = standIns.NewEncoder(name);
        encoder.Initialize();
        await encoder.LoginAsync();
        var api = new HttpClient { BaseAddress = new(standIns.Host.ApiUrl + "/") };
        api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await encoder.Auth.GetAccessTokenAsync());
        // Only the first client has a base address and the bearer token; the second has neither.
        return new CrowdBedAdminClient(api, new HttpClient());
    }

    /// <summary>
    /// "Home End!!" lowercases, turns the space into a dash and drops the trailing punctuation;
    /// "!!!" leaves nothing, so the key is empty.
    /// </summary>
    [Theory]
    [InlineData("Home End!!", "home-end")]
    [InlineData("!!!", "")]
    public void Slugify_makes_a_lowercase_dashed_key(string name, string key) =>
        Assert.Equal(key, CrowdBedAdminClient.Slugify(name));

    /// <summary>
    /// 49 a's plus " b" would slug to 51 characters; cutting at 50 leaves a trailing dash, which is
    /// removed, giving 49 a's.
    /// </summary>
    [Fact]
    public void Slugify_cuts_at_fifty_without_a_trailing_dash() =>
        Assert.Equal(new string('a', 49), CrowdBedAdminClient.Slugify(new string('a', 49) + " b"));

    /// <summary>
    /// The extension check ignores case, since "bed.WAV" passes, and a null name is refused.
    /// </summary>
    [Theory]
    [InlineData("bed.WAV", true)]
    [InlineData("bed.mp3", true)]
    [InlineData("bed.ogg", false)]
    [InlineData(null, false)]
    public void IsAcceptedFileName_takes_wav_and_mp3(string? name, bool accepted) =>
        Assert.Equal(accepted, CrowdBedAdminClient.IsAcceptedFileName(name));
}
