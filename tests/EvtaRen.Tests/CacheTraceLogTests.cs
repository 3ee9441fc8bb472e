/*
 * Checks the part's data cache, trace and log across one or two renders. A host run serves all of
 * its queries from one application, so a second query can find data the first one cached.
 */
using System.IO;
using Xunit;

[Collection("host")]
public class CacheTraceLogTests
{
    const string Settings = "FixerKey=test\nCurrencies=EUR;USD;GBP\n";

    [Fact]
    public void SecondRenderWithinCacheDurationReadsTheCache()
    {
        // AETrace=1 adds the trace list. The first render should fetch, and the second, in the
        // same host run, should read from the cache.
        string[] pages = Site.Run(Site.Copy(Settings), "AETrace=1", "AETrace=1");

        Assert.Contains("<li>getting Data..", pages[0]);
        Assert.DoesNotContain("getting data from cache..", pages[0]);
        Assert.Contains("<li>getting data from cache..", pages[1]);
        Assert.DoesNotContain("getting Data..", pages[1]);
    }

    [Fact]
    public void CacheDurationZeroFetchesEveryTimeAndKeepAliveCanBeDisabled()
    {
        string dir = Site.Copy(Settings + "CacheDuration=0\n");
        // Puts an appSettings section in front of system.net in the copy's web.config, and the
        // trace then shows keep-alive turned off.
        Site.Config(dir, "<system.net>", "<appSettings><add key=\"AECR_KeepAlive\" value=\"0\"/></appSettings><system.net>");

        foreach (string page in Site.Run(dir, "AETrace=1", "AETrace=1"))
        {
            Assert.Contains("<li>getting Data..<br>KeepAlive disabled", page);
            // 1.080 is the EUR to USD cross rate, so each render fetched its data and drew the
            // table from it.
            Assert.Contains("1.080", page);
        }
    }

    [Fact]
    public void TraceOptionListsWhatHappenedAndLogOptionWritesTheLog()
    {
        string dir = Site.Copy(Settings + "Options=trace=1|log=1\n");
        string part = Site.Part(Site.Run(dir, "")[0]);

        Assert.Contains("<li>Option trace=1<li>Option log=1", part);
        Assert.Contains("<li>Symbols=EUR;USD;GBP", part);
        Assert.Contains("<li>Data=\"USD\":1.08,\"GBP\":0.85", part);
        // Neither . nor $ crosses a newline here, so the trimmed log must be exactly one AECR line
        // ending in the rates fetch.
        Assert.Matches(@"^AECR .+\|rates:getting data from fixer\.io$", File.ReadAllText(Path.Combine(dir, "\\_layouts\\aelog.txt")).Trim());
    }
}
