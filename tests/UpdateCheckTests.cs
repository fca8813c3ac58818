/*
 * Checks how the update feed is parsed for one product key, how versions are compared, and when a
 * check is due.
 */
namespace Diktat.Tests;

public class UpdateCheckTests
{
    [Theory]
    [InlineData("""{"other":{"version":"2.0.0"}}""")]
    [InlineData("""{"privoscribe":"2.0.0"}""")]
    [InlineData("""{"privoscribe":{"version":"two"}}""")]
    [InlineData("""{"privoscribe":{"version":"2.0.0","page":"http://x.example"}}""")]
    public void ParseIgnoresEntriesItCannotTrust(string json) => Assert.Null(UpdateCheck.Parse(json, "privoscribe"));

    [Fact]
    public void ParseFallsBackToTheDefaultSite()
    {
        // Without a page, the default site is returned together with the version.
        Assert.Equal(("2.0.0", "https://updates.example"), UpdateCheck.Parse("""{"privoscribe":{"version":"2.0.0"}}""", "privoscribe"));
        Assert.Equal(("2.0.0", "https://p.example"), UpdateCheck.Parse("""{"privoscribe":{"version":"2.0.0","page":"https://p.example"}}""", "privoscribe"));
    }

    [Fact]
    public void NewerAndDueCompareProperly()
    {
        // Versions compare number by number, so 10 beats 9 in the last part; an equal version is
        // not newer, and a null version is not newer either.
        Assert.True(UpdateCheck.IsNewer("1.2.10", "1.2.9"));
        Assert.False(UpdateCheck.IsNewer("1.2.9", "1.2.9"));
        Assert.False(UpdateCheck.IsNewer(null, "1.0.0"));
        Assert.True(UpdateCheck.Due(null));
        // The due interval lies between 19 and 21 hours, and a null last check is due.
        Assert.False(UpdateCheck.Due(DateTime.UtcNow.AddHours(-19)));
        Assert.True(UpdateCheck.Due(DateTime.UtcNow.AddHours(-21)));
    }
}
