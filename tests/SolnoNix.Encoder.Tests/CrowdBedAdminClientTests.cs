using SolnoNix.Shared.Client.Services;
using Xunit;

namespace SolnoNix.Encoder.Tests;

public class CrowdBedAdminClientTests
{
    [Theory]
    [InlineData("Home End!!", "home-end")]
    [InlineData("!!!", "")]
    public void Slugify_makes_a_lowercase_dashed_key(string name, string key) =>
        Assert.Equal(key, CrowdBedAdminClient.Slugify(name));

    [Fact]
    public void Slugify_cuts_at_fifty_without_a_trailing_dash() =>
        Assert.Equal(new string('a', 49), CrowdBedAdminClient.Slugify(new string('a', 49) + " b"));

    [Theory]
    [InlineData("bed.WAV", true)]
    [InlineData("bed.mp3", true)]
    [InlineData("bed.ogg", false)]
    [InlineData(null, false)]
    public void IsAcceptedFileName_takes_wav_and_mp3(string? name, bool accepted) =>
        Assert.Equal(accepted, CrowdBedAdminClient.IsAcceptedFileName(name));
}
