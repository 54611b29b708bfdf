/*
 * Checks that CrawlSettings.Validate returns an empty list for a seed with default limits and
 * exactly one problem for each broken limit. Summary names the hosts the crawl stays on.
 */
using TORBETEC.Core.Data;

namespace TORBETEC.Tests.Core;

public class CrawlSettingsTests
{
    [Fact]
    public void ASeedWithTheDefaultLimitsMayCrawlAndSaysWhereItStays()
    {
        var settings = new CrawlSettings { Seeds = ["http://127.0.0.1:8080/index.html"], ExtraHosts = ["localhost"] };

        Assert.Empty(settings.Validate());
        // The seed's host comes first, then the extra hosts, separated by commas.
        Assert.Contains("staying on 127.0.0.1, localhost", settings.Summary);
    }

    /// <summary>
    /// Each row breaks one thing: no seed, a non-HTTP scheme, an unparseable seed, a negative
    /// depth, zero pages, or a negative delay.
    /// </summary>
    [Theory]
    [InlineData("", 2, 50, 1.0)]
    [InlineData("ftp://127.0.0.1/a", 2, 50, 1.0)]
    [InlineData("not an address", 2, 50, 1.0)]
    [InlineData("http://127.0.0.1/", -1, 50, 1.0)]
    [InlineData("http://127.0.0.1/", 2, 0, 1.0)]
    [InlineData("http://127.0.0.1/", 2, 50, -0.5)]
    public void EachBrokenLimitIsOneProblem(string seed, int depth, int pages, double delay)
    {
        var settings = new CrawlSettings
        {
            Seeds = seed.Length == 0 ? [] : [seed],
            MaxDepth = depth,
            MaxPages = pages,
            DelaySeconds = delay,
        };

        Assert.Single(settings.Validate());
    }
}
