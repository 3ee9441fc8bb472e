/*
 * Checks page-level behaviour: switching the part off, query values taking the place of saved
 * ones, and what a first edit-mode render saves and shows.
 */
using System.IO;
using Xunit;

[Collection("host")]
public class PageTests
{
    [Fact]
    public void DisabledByQueryOrTitleRendersNothing()
    {
        Assert.Equal("", Site.Part(Site.Render("FixerKey=test\n", "AEdisabled=1")));
        // A title containing /disabled switches the part off just as the AEdisabled query does.
        Assert.Equal("", Site.Part(Site.Render("FixerKey=test\nTitle=Rates/disabled\n")));
    }

    [Fact]
    public void QueryKeyAndCurrenciesOverrideTheSavedOnes()
    {
        // The saved settings have no key. The query gives one, and its comma-separated currencies
        // replace the saved list, in the query's order, so USD comes first.
        string part = Site.Part(Site.Render("Currencies=EUR;GBP\n", "key=test&currencies=USD,EUR"));

        Assert.Equal(new[] { "", "USD", "EUR", "1 USD =", "1", "0.926", "1 EUR =", "1.080", "1" }, Site.Cells(part));

        // Text after | is the currency's display name. Its apostrophe comes out HTML-encoded as
        // &#39; in the flag file name, the heading and the trace.
        string named = Site.Part(Site.Render("FixerKey=test\nShowFlags=True\n", "currencies=EUR|Euro's;USD&AETrace=1"));
        Assert.Contains("<img border=0 src='/_layouts/15/images/EvtaRen/Euro&#39;s.gif'> <strong>Euro&#39;s", named);
        Assert.Contains("<li>Symbols=EUR|Euro&#39;s;USD", named);
    }

    [Fact]
    public void FirstRenderInEditModeSavesTitleAndInstallDateAndUsesSharePointClasses()
    {
        string dir = Site.Copy("FixerKey=test\nCurrencies=EUR;USD\n");
        // wp=1 renders in edit mode, with the SharePoint style classes checked below.
        string page = Site.Run(dir, "wp=1")[0];

        Assert.Contains("<h3 class=\"ms-WPTitle\">Currency Rates</h3>", page);
        Assert.Contains("<tr class=ms-vh>", page);
        Assert.Contains("<tr class=ms-alternating>", page);
        Assert.Contains("<font color=#cc0000>Evaluation Version</font>", page);
        string saved = File.ReadAllText(Path.Combine(dir, "App_Data", "rates.txt"));
        Assert.Contains("Title=Currency Rates\n", saved);
        // The install date is saved in the invariant format, which begins MM/dd/yyyy.
        Assert.Contains("InstallDate=" + System.DateTime.Now.ToString("MM/dd/yyyy"), saved);
    }
}
