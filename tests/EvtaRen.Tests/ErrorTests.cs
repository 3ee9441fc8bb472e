/*
 * Checks the messages the part shows instead of rates when settings are missing or the service
 * fails.
 */
using Xunit;

[Collection("host")]
public class ErrorTests
{
    [Fact]
    public void MissingFixerKeyOrCurrenciesAreReported()
    {
        Assert.Equal("Please enter your Fixer API key!", Site.Part(Site.Render("Currencies=EUR;USD\n")));
        Assert.Equal("No Currencies defined!", Site.Part(Site.Render("FixerKey=test\nCurrencies=\n")));
    }

    [Fact]
    public void ServiceNotAnsweringOrAnswerNotReadableIsReported()
    {
        string dir = Site.Copy("FixerKey=test\nCurrencies=EUR;USD\n");
        Site.Config(dir, "127.0.0.1:8099", "127.0.0.1:9");
        Assert.StartsWith("<br>Error accessing the Fixer Finance service:", Site.Part(Site.Run(dir, "")[0]));

        // With the unknown code XYZ, the answer can't be read, and the part reports a general
        // error.
        Assert.StartsWith("Webpart General Error:", Site.Part(Site.Render("FixerKey=test\nCurrencies=EUR;XYZ\n")));
    }
}
