// Runs the web part as a user would: a copy of the stand-in site (with its bin) in a temp folder,
// the part's properties in its App_Data/rates.txt, the host under Mono, the Fixer stand-in on 8099.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public sealed class Fixer : IDisposable
{
    readonly Process process;

    public Fixer()
    {
        if (Answers()) return;
        process = Process.Start(new ProcessStartInfo("python3", Path.Combine(Site.Root, "stubs", "fixer.py")) { UseShellExecute = false });
        for (int i = 0; i < 100 && !Answers(); i++) Thread.Sleep(100);
    }

    static bool Answers()
    {
        try { using (new TcpClient("127.0.0.1", 8099)) return true; } catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        // Kills only a process it started itself. The temp tree of all copies goes with the
        // fixture.
        process?.Kill();
        if (Directory.Exists(Site.Temp)) Directory.Delete(Site.Temp, true);
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<Fixer> { }

public static class Site
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "evtaren-tests");

    static string FindRoot(string dir)
    {
        // Walks up from the test binaries to the first folder holding stubs/site. If none exists,
        // GetDirectoryName gives null at the root and Path.Combine throws.
        return Directory.Exists(Path.Combine(dir, "stubs", "site")) ? dir : FindRoot(Path.GetDirectoryName(dir));
    }

    // A new install of the part, with these saved properties ("Name=Value" lines).
    public static string Copy(string settings)
    {
        // A fresh folder per call, so tests never share a site or its saved properties.
        string dir = Path.Combine(Temp, Guid.NewGuid().ToString("N"));
        string source = Path.Combine(Root, "stubs", "site");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(dir, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        Directory.CreateDirectory(Path.Combine(dir, "App_Data"));
        File.WriteAllText(Path.Combine(dir, "App_Data", "rates.txt"), settings);
        return dir;
    }

    // Replaces a piece of the copy's web.config.
    public static void Config(string dir, string from, string to)
    {
        string path = Path.Combine(dir, "web.config");
        // Replaces every occurrence; text that is not found leaves the file as it was.
        File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
    }

    // The pages of one host run, one query each.
    public static string[] Run(string dir, params string[] queries)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(dir, "bin", "Host.exe"));
        start.ArgumentList.Add(dir);
        foreach (string query in queries) start.ArgumentList.Add(query);
        // A fixed locale, so Mono's number and date formatting does not follow the machine's.
        start.Environment["LANG"] = "C.UTF-8";
        using Process host = Process.Start(start);
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.Equal(0, host.ExitCode);
        // Each page ends with </html>. Splitting gives one extra trailing piece, which Take drops.
        return output.Split("</html>").Take(queries.Length).ToArray();
    }

    public static string Render(string settings, string query = "")
    {
        return Run(Copy(settings), query)[0];
    }

    // What the part itself wrote: the contents of its div.
    public static string Part(string page)
    {
        // Lazy match up to the first newline before </div>. A page without the div gives an empty
        // string.
        return Regex.Match(page, "<div id=\"rates\">(.*?)\n</div>", RegexOptions.Singleline).Groups[1].Value.Trim();
    }

    // The text of each table cell, tags and &nbsp; taken out.
    public static string[] Cells(string html)
    {
        return Regex.Matches(html, "<t[dh][^>]*>(.*?)</t[dh]>").Select(m => Regex.Replace(m.Groups[1].Value, "<[^>]*>", "").Replace("&nbsp;", " ").Trim()).ToArray();
    }
}
