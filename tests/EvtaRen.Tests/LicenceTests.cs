/*
 * Checks the 30-day evaluation count, kept in the saved InstallDate, and the three places a
 * licence key can come from: a part property, an appSetting and a licence file.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

[Collection("host")]
public class LicenceTests
{
    const string Settings = "FixerKey=test\nCurrencies=EUR;USD\n";

    static string InstalledDaysAgo(int days)
    {
        return "InstallDate=" + DateTime.Now.AddDays(-days).ToString(CultureInfo.InvariantCulture) + "\n";
    }

    [Fact]
    public void EvaluationExpiresAfterThirtyDays()
    {
        // Day 31 is past the 30-day period, so only the message is shown and no table.
        string part = Site.Part(Site.Render(Settings + InstalledDaysAgo(31)));

        Assert.StartsWith("30 day Evaluation period has expired!<br>", part);
        Assert.DoesNotContain("<table", part);
    }

    [Fact]
    public void ToolPaneShowsTheVersionAndTheDaysLeft()
    {
        // wp=1 shows the tool pane. Installed 10 days ago leaves 30 − 10 = 20 days.
        string page = Site.Render(Settings + InstalledDaysAgo(10), "wp=1");

        Assert.Contains("<div id=\"rates_editorPart\">", page);
        Assert.Contains("<span style='color:gray'>Version 2.0.5</span>", page);
        Assert.Contains("<font color=green>30 day Evaluation period: 20 days left</font>", page);
    }

    // Keys from the property, the appSetting AECR and the licence file; each fails.
    [Fact]
    public void KeysThatFailAreReported()
    {
        Assert.StartsWith("Invalid License Key<br>", Site.Part(Site.Render(Settings + "LicenseKey=XYZ-1-2-3-4-5\n")));

        string dir = Site.Copy(Settings);
        // The appSetting named AECR also supplies a key. This one has no dash-separated fields and
        // gives a different error from the property key.
        Site.Config(dir, "<system.net>", "<appSettings><add key=\"AECR\" value=\"AECR\"/></appSettings><system.net>");
        Assert.StartsWith("License Key Error<br>", Site.Part(Site.Run(dir, "")[0]));

        dir = Site.Copy(Settings);
        File.WriteAllText(Path.Combine(dir, "\\Features\\EvtaRen\\License.txt"), "AECR-2-1-100-0-0");
        Assert.StartsWith("No valid SP 2019 License Key<br>", Site.Part(Site.Run(dir, "")[0]));
    }
}
