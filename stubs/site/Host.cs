// Stand-in for the SharePoint server: hosts the site folder in Mono's ASP.NET and prints
// default.aspx once for each query given, all in one application (so its cache lives across them).
// mono Host.exe <site folder> <query>...
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

public class Host : MarshalByRefObject
{
    public string Process(string query)
    {
        StringWriter page = new StringWriter();
        HttpRuntime.ProcessRequest(new SimpleWorkerRequest("default.aspx", query, page));
        return page.ToString();
    }

    static void Main(string[] args)
    {
        Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", Path.GetFullPath(args[0]));
        for (int i = 1; i < args.Length; i++)
            Console.WriteLine(host.Process(args[i]));
    }
}
