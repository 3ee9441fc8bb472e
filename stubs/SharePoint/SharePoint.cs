// Stand-in for SharePoint (the host program, not to be had here): only the members that EvtaRen calls.
using System;

namespace Microsoft.SharePoint
{
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        // Here the code runs as the process's own user.
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        static readonly SPFarm local = new SPFarm();

        /// <summary>
        /// Never null here; SharePoint gives null when the server is not joined to a farm.
        /// </summary>
        public static SPFarm Local { get { return local; } }

        // SharePoint Server 2019.
        public Version BuildVersion { get { return new Version(16, 0, 10337, 12109); } }
    }
}

// Placeholders for the namespaces that EvtaRen imports.
namespace Microsoft.SharePoint.WebControls
{
    class Placeholder { }
}

namespace Microsoft.SharePoint.Utilities
{
    class Placeholder { }
}
