/*
 * Checks the three other layouts for the same three currencies: the single-column list, the ticker
 * and the tiles. Each gives every other currency against the first one, EUR.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[Collection("host")]
public class ViewTests
{
    const string Settings = "FixerKey=test\nCurrencies=EUR;USD;GBP\n";

    [Fact]
    public void SingleColumnListHasOneRowPerCurrencyWithItsRateInTheBase()
    {
        // Cross=False leaves out the base currency's own row, so two rows remain, each with its
        // rate in EUR.
        string part = Site.Part(Site.Render(Settings + "Cross=False\n"));

        Assert.Equal(new[] { "1 USD =", "0.926 EUR", "1 GBP =", "1.176 EUR" }, Site.Cells(part));
    }

    [Fact]
    public void TickerScrollsTheRatesWithItsOptions()
    {
        // The tickeramount and tickerdelay options go straight into the marquee's SCROLLAMOUNT and
        // SCROLLDELAY.
        string part = Site.Part(Site.Render(Settings + "Ticker=True\nOptions=tickeramount=3|tickerdelay=40\n"));

        Assert.StartsWith("<MARQUEE DIRECTION=LEFT", part);
        Assert.Contains("SCROLLAMOUNT=3 SCROLLDELAY=40", part);
        Assert.EndsWith(">1&nbsp;USD=0.926&nbsp;EUR +++ 1&nbsp;GBP=1.176&nbsp;EUR</MARQUEE>", part);
    }

    [Fact]
    public void TilesShowOneTilePerCurrencyWithItsRate()
    {
        string part = Site.Part(Site.Render(Settings + "Options=metro=1\n"));

        // Each tag becomes one space and nothing is trimmed, so the expected text means a tile has
        // exactly one tag between the code and the rate, and none at either end.
        string[] tiles = Regex.Matches(part, "<div class=AECRtile[^>]*>(.*?)</div></div>").Select(m => Regex.Replace(m.Groups[1].Value, "<[^>]*>", " ")).ToArray();
        Assert.Equal(new[] { "1&nbsp;USD 0.926&nbsp;EUR", "1&nbsp;GBP 1.176&nbsp;EUR" }, tiles);
        Assert.DoesNotContain("<table", part);
    }
}
