/*
 * Checks the cross table: a header row of codes, then one row per currency giving its value in
 * each column's currency.
 */
using Xunit;

[Collection("host")]
public class CrossTableTests
{
    [Fact]
    public void FirstRenderShowsEveryCrossRateOfTheCurrencies()
    {
        string part = Site.Part(Site.Render("FixerKey=test\nCurrencies=EUR;USD;GBP\n"));

        Assert.StartsWith("<table class=AECRtable", part);
        // Each row is the inverse of the matching column, for example 1 / 1.080 gives 0.926.
        Assert.Equal(new[] { "", "EUR", "USD", "GBP",
            "1 EUR =", "1", "1.080", "0.850",
            "1 USD =", "0.926", "1", "0.787",
            "1 GBP =", "1.176", "1.271", "1" }, Site.Cells(part));
    }
}
