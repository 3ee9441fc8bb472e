/*
 * Renders with every decoration switched on and checks flags, Bloomberg links, footer, reload
 * script, timestamp and style in one part.
 */
using Xunit;

[Collection("host")]
public class DecorationTests
{
    [Fact]
    public void FlagsLinksFooterTimestampStyleAndReloadShow()
    {
        string part = Site.Part(Site.Render("FixerKey=test\nCurrencies=EUR;USD\nShowFlags=True\nBloomberg=True\nFooter=<i>by Fixer</i>\nPageReload=5\n"
            + "Options=css=.AECRtable{color:red}|timestamp=As of|timestampformat=yyyy-MM-dd\n"));

        Assert.Contains("<img border=0 src='/_layouts/15/images/EvtaRen/USD.gif'> <strong>USD", part);
        Assert.Contains("<a href='http://www.bloomberg.com/quote/USDEUR:CUR' target=_blank title='get details..'>0.926</a>", part);
        Assert.Contains("</table><i>by Fixer</i><script", part);
        // PageReload counts minutes, so 5 × 60 × 1000 gives the 300000 ms timeout.
        Assert.Contains("setTimeout(\"AECRpageReload();\",300000);", part);
        // The date follows timestampformat and is joined to the label by &nbsp;.
        Assert.Contains("As of&nbsp;" + System.DateTime.Now.ToString("yyyy-MM-dd"), part);
        Assert.EndsWith("<style>.AECRtable{color:red}</style>", part);
    }
}
