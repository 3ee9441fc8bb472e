/*
 * Renders a SharePoint web part that shows exchange rates from the Fixer latest-rates API as a
 * cross table, a single column, tiles or a scrolling ticker. Personalizable properties hold the
 * settings. ASP.NET runs OnPreRender before rendering, and OnPreRender stamps the install date
 * that the evaluation check reads. RenderContents then resolves a license, builds the request URL,
 * takes the response from the ASP.NET cache or the service, and turns the rates into HTML. Output
 * and trace text collect in the lit and dmp fields and are written near the end of RenderContents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Resources;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace EvtaRen {
    /// <summary>
    /// Each setting is a protected field behind a Personalizable property, so SharePoint persists
    /// its value with the web part; WebBrowsable(true) lists it in the edit tool pane.
    /// </summary>
    public class SytaRen : WebPart {
        /// <summary>
        /// Codes are separated by semicolons or commas. The first code is the base currency sent to
        /// the service and the others are the quoted symbols. An entry may carry a display label
        /// after a '|', as in 'USD|Dollar'.
        /// </summary>
        protected string _Currencies = "USD;EUR;GBP;CHF;JPY;CAD;AUD";

        [WebDescription("Enter the currencies to be included in the table (separated by semicolons)")]
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("List of Currencies")]
        public string Currencies {
            get { return _Currencies; }
            set { _Currencies = value; }
        }

        /// <summary>
        /// Multiplier for every row and value: with 100, rows read '100 EUR =' and the amounts
        /// scale by 100.
        /// </summary>
        protected int _Units = 1;
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Conversion Unit")]
        [WebDescription("Enter the conversion unit")]
        public int Units {
            get { return _Units; }
            set { _Units = value; }
        }

        /// <summary>
        /// Used as the precision of the N format specifier, so 3 prints values like 1,234.568 with
        /// the current culture's separators.
        /// </summary>
        protected int _DecimalPlaces = 3;
        [WebDescription("Enter the number of decimal places")]
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Number of decimal places")]
        public int DecimalPlaces {
            get { return _DecimalPlaces; }
            set { _DecimalPlaces = value; }
        }
        /// <summary>
        /// True shows a currency-by-currency matrix; it has no effect while Ticker or the metro
        /// option is on.
        /// </summary>
        protected bool _Cross = true;
        [WebDisplayName("Cross Table Output")]
        [WebDescription("Toggles between cross table or single column output")]
        [WebBrowsable(true)]
        [Personalizable()]
        public bool Cross {
            get { return _Cross; }
            set { _Cross = value; }
        }

        /// <summary>
        /// Replaces the table with a marquee built from the single-column values.
        /// </summary>
        protected bool _Ticker = false;
        [WebDisplayName("Show Currencies as a Ticker")]
        [WebBrowsable(true)]
        [WebDescription("Switch between ticker and table view")]
        [Personalizable()]
        public bool Ticker {
            get { return _Ticker; }
            set { _Ticker = value; }
        }

        /// <summary>
        /// Wraps each value in a link to a quote page whose path joins the row label and the column
        /// label.
        /// </summary>
        protected bool _Bloomberg = false;
        [WebBrowsable(true)]
        [WebDisplayName("Link to Bloomberg")]
        [WebDescription("link the currencies to the Bloomberg site")]
        [Personalizable()]
        public bool Bloomberg {
            get { return _Bloomberg; }
            set { _Bloomberg = value; }
        }

        /// <summary>
        /// Flag images are named after each header label, so they appear only in cross-table
        /// headers.
        /// </summary>
        protected bool _ShowFlags = false;
        [WebDisplayName("Show Flags")]
        [WebBrowsable(true)]
        [Personalizable()]
        [WebDescription("show or hide the nation flags for each currency")]
        public bool ShowFlags {
            get { return _ShowFlags; }
            set { _ShowFlags = value; }
        }

        /// <summary>
        /// Inline style of the table element; in metro mode it styles each tile instead, and an
        /// empty value falls back to a built-in tile style.
        /// </summary>
        protected string _CSSStyle = "";
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Table CSS Style")]
        [WebDescription("Enter the optional CSS styles to format the table")]
        public string CSSStyle {
            get { return _CSSStyle; }
            set { _CSSStyle = value; }
        }

        /// <summary>
        /// Appended to the inline style of header and data cells; in metro mode it styles the value
        /// block, and an empty value gets a default font.
        /// </summary>
        protected string _TextStyle = "";
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Text CSS Style")]
        [WebDescription("Enter the optional CSS style to format the table cells")]
        public string TextStyle {
            get { return _TextStyle; }
            set { _TextStyle = value; }
        }

        /// <summary>
        /// An empty value, which edit mode also forces, switches headers to SharePoint's ms-vh and
        /// ms-vb classes; in ticker mode this is the text colour.
        /// </summary>
        protected string _HeaderColor = "#CBD4D4";
        [WebDisplayName("Header Color")]
        [WebDescription("Enter the Header background color either as a hex RGB value or an HTML color name")]
        [Personalizable()]
        [WebBrowsable(true)]
        public string HeaderColor {
            get { return _HeaderColor; }
            set { _HeaderColor = value; }
        }

        /// <summary>
        /// An empty value falls back to the ms-alternating class; in ticker mode this becomes the
        /// marquee background.
        /// </summary>
        protected string _AltRowColor = "#F3F3F3";
        [WebDisplayName("Alternate Row Color")]
        [WebDescription("Enter the Alternate Row background color either as a hex RGB value or an HTML color name")]
        [WebBrowsable(true)]
        [Personalizable()]
        public string AltRowColor {
            get { return _AltRowColor; }
            set { _AltRowColor = value; }
        }

        /// <summary>
        /// Appended unencoded after the table, so it may contain HTML.
        /// </summary>
        protected string _Footer = "";
        [WebBrowsable(true)]
        [Personalizable()]
        [WebDescription("Enter an optional Footer text")]
        [WebDisplayName("Footer Text")]
        public string Footer {
            get { return _Footer; }
            set { _Footer = value; }
        }

        /// <summary>
        /// Minutes the response stays in the ASP.NET cache; 0 requests fresh data on every render
        /// and stores nothing.
        /// </summary>
        protected int _CacheDuration = 60;
        [Personalizable()]
        [WebDescription("Enter the cache retention time in minutes")]
        [WebBrowsable(true)]
        [WebDisplayName("Cache Retention Time")]
        public int CacheDuration {
            get { return _CacheDuration; }
            set { _CacheDuration = value; }
        }
        /// <summary>
        /// Minutes between client-side reloads; the script waits PageReload*60000 ms, so 5 gives
        /// 300000.
        /// </summary>
        protected int _PageReload;
        [WebDescription("Enter the page refresh interval in minutes (0 = no page refresh)")]
        [WebBrowsable(true)]
        [WebDisplayName("Page Refresh Interval")]
        [Personalizable()]
        public int PageReload {
            get { return _PageReload; }
            set { _PageReload = value; }
        }

        /// <summary>
        /// Pipe-separated name=value pairs parsed at the start of RenderContents, for example
        /// 'metro=1|timestamp=Updated:'.
        /// </summary>
        protected string _Options = "";
        [WebDescription("Enter additional web part options as needed")]
        [Personalizable()]
        [WebDisplayName("Options")]
        [WebBrowsable(true)]
        public string Options {
            get { return _Options; }
            set { _Options = value; }
        }
        /// <summary>
        /// Sent as access_key; the 'key' query-string value overrides it, and rendering stops with
        /// a prompt when both are empty.
        /// </summary>
        protected string _FixerKey = "";
        [WebDescription("Enter your Fixer API Key")]
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Fixer API Key")]
        public string FixerKey {
            get { return _FixerKey; }
            set { _FixerKey = value; }
        }
        /// <summary>
        /// Checked first; when empty, the AECR appSetting, then the AEWB appSetting, then
        /// License.txt are tried.
        /// </summary>
        protected string _LicenseKey = "";
        [WebBrowsable(true)]
        [WebDisplayName("License Key")]
        [WebDescription("Enter your Product License Key")]
        [Personalizable()]
        public string LicenseKey {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }
        /// <summary>
        /// Hidden from the tool pane. MinValue means not yet stamped, and OnPreRender sets it on
        /// the first render to start the 30-day evaluation.
        /// </summary>
        protected DateTime _InstallDate = DateTime.MinValue;
        [WebDisplayName("Install Date")]
        [Personalizable()]
        [WebBrowsable(false)]
        public DateTime InstallDate {
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }
        /// <summary>
        /// Static, so the last evaluation message is shared by every instance in the application
        /// domain.
        /// </summary>
        public static string licenseInfo = "";
        /// <summary>
        /// Set only by the 'log' option; LogEvent writes nothing while it is false.
        /// </summary>
        private bool logging;
        /// <summary>
        /// HTML buffer for the part's body; OnPreRender may already add a manager error to it
        /// before RenderContents appends the table.
        /// </summary>
        private string lit = "";
        /// <summary>
        /// Trace list items, written only when tracing is on; option entries are added to it
        /// whether or not tracing is on.
        /// </summary>
        private string dmp = "";
        /// <summary>
        /// Physical _layouts folder. It is assigned in RenderContents before any LogEvent call and
        /// is where the log file is written.
        /// </summary>
        private string layoutsPath = "";

        /// <summary>
        /// Supplies one custom editor part; its ID derives from this part's ID, so several
        /// instances on one page get distinct editor IDs.
        /// </summary>
        public override EditorPartCollection CreateEditorParts() {
            ArrayList editorParts = new ArrayList();
            MyEditor e = new MyEditor();
            e.ID = this.ID + "_editorPart";
            editorParts.Add(e);
            return new EditorPartCollection(editorParts);
        }
        /// <summary>
        /// Appends one line with the time and this part's ID to aelog.txt in layoutsPath;
        /// RunWithElevatedPrivileges opens the file under the application pool identity rather than
        /// the visitor's.
        /// </summary>
        private void LogEvent(string message) {
            if (logging) {
                SPSecurity.RunWithElevatedPrivileges(
                delegate {
                    System.IO.StreamWriter SW = new System.IO.StreamWriter(layoutsPath + "\\aelog.txt", true);
                    SW.WriteLine("AECR " + DateTime.Now.ToString() + "|" + this.ID + ":" + message);
                    SW.Close();
                });
            }
        }
        /// <summary>
        /// Does nothing when the part is disabled by AEdisabled=1 in the query string or by a title
        /// ending in '/disabled', the same test RenderContents uses.
        /// </summary>
        protected override void OnPreRender(EventArgs e) {
            if (this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled")) return;
            bool isConfigMode = false;
            try {
                // The manager is null on pages without one; only when a manager exists are the
                // changes below marked dirty so SharePoint saves them.
                var manager = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(this.Page);
                isConfigMode = (manager != null);
            } catch(Exception x) {
                lit += "Web Part Manager:"+x.Message;
            }
            // Renames the default title; once the change is saved, the title no longer matches and
            // this block stops running.
            if (this.Title == "AE Currency Rates") {
                this.Title = "Currency Rates";
                if (isConfigMode) SetPersonalizationDirty();
            }
            // The evaluation check in RenderContents counts days from this stamp.
            if (InstallDate == DateTime.MinValue) {
                InstallDate = DateTime.Now;
                if (isConfigMode) SetPersonalizationDirty();
            }
        }
        /// <summary>
        /// Builds all output in one pass: options, license, rates, then the table or tiles, and
        /// finally the ticker or timestamp, license note, trace and CSS. Each early return writes
        /// its message and skips the rest.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer) {
            if (this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled")) return;
            // Tracing can come from AETrace=1 or from the trace option; the option wins because it
            // is parsed afterwards.
            bool dbg = System.Web.HttpContext.Current.Request.QueryString["AETrace"] == "1";
            string css = "";
			string timest = "";
            string timestf = "";
			bool metro = false;
            string wpclass = "";
            string tickerdelay = "1";
            string tickeramount = "1";
            string tickermsg = "";
            // An entry without '=', or one starting with '=', keeps its whole text as the name
            // with an empty value, so 'metro' alone leaves metro false; unknown names are ignored.
            string[] namen = _Options.Split('|');
            foreach (string na in namen) {
                string n = na;
                string opt = "";
                int ind1 = n.IndexOf("=");
                if (ind1 > 0) {
                    opt = n.Substring(ind1+1);
                    n = n.Substring(0,ind1); 
                }

                switch(n.ToLower()) {
                  case "timestamp" : timest = opt; break;
                  case "timestampformat" : timestf = opt; break;
                  case "metro": metro = (opt == "1"); break;
                  case "wpclass": wpclass = opt; break;
                  case "tickerdelay": tickerdelay = opt; break;
                  case "tickeramount": tickeramount = opt; break;
                  case "css" : css = opt; break;
                  case "trace": dbg = (opt == "1"); break;
                  case "log": logging = opt == "1"; break;
                }
                dmp = dmp+"<li>Option "+n+"="+opt;
            }
            // The wpclass option sets the part's CSS class; otherwise the class is AECR.
            if (!String.IsNullOrEmpty(wpclass)) this.CssClass = wpclass; else this.CssClass = "AECR";

            layoutsPath = System.Web.HttpContext.Current.Server.MapPath("~\\_layouts");
            if (dbg) dmp = dmp+"<li>Layouts="+layoutsPath;
            // Edit mode here means a 'wp' query parameter is present; both colours are then
            // cleared so the SharePoint classes apply.
            bool isConfigMode = (System.Web.HttpContext.Current.Request.QueryString["wp"] != null);
            string headerColor = _HeaderColor;
            string altRowColor = _AltRowColor;
            if (isConfigMode) {
                headerColor = "";
                altRowColor = "";
            }   
            // The farm build version chooses the flag image folder and the key rules below.
            int spVersionMajor = (Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Major);
            int spVersionBuild = (Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Build); 
            if (dbg) dmp = dmp+"<li>SP Version="+spVersionMajor+"|Build="+spVersionBuild;
            string licIssue = "";
            int licVersion = 0;
            String lKey = _LicenseKey;
            if (string.IsNullOrEmpty(lKey)) lKey = System.Configuration.ConfigurationSettings.AppSettings["AECR"];
            if (string.IsNullOrEmpty(lKey)) lKey = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];
            if (string.IsNullOrEmpty(lKey)) {
                try {
                    String layoutsPath = System.Web.HttpContext.Current.Server.MapPath("~\\_layouts");
                    // Drops the last folder of the _layouts path and descends into Features, so
                    // X:\root\LAYOUTS becomes X:\root\Features\EvtaRen\License.txt. Any read error
                    // leaves the key empty, which leads to evaluation mode.
                    int ipos = layoutsPath.LastIndexOf("\\");
                    string fileName = layoutsPath.Substring(0,ipos)+"\\Features\\EvtaRen\\License.txt";
                    System.IO.StreamReader sr = new System.IO.StreamReader(fileName);
                    lKey = sr.ReadToEnd();
                    sr.Close();
                } catch(Exception y) {
                    if (dbg) dmp += "<br>License File Read Error:"+y.Message;
                }
            }
            // Without a key, evaluation runs 30 days from InstallDate: after 12 days, licVersion
            // is 4 and the message says 18 days left; after 31 days, licVersion stays 0.
            if (string.IsNullOrEmpty(lKey)) {
                TimeSpan dd = DateTime.Now - _InstallDate;
                if (dd.Days > 30) {
					licIssue = "30 day Evaluation period has expired!";
                } else {
					licVersion = 4;
                    licenseInfo = "30 day Evaluation period: "+(30-dd.Days)+" days left";
                }
                if (dbg) dmp += "<br>LicenseInfo="+licenseInfo+"|"+_InstallDate;
                // In edit mode the message becomes a banner; because the early return below is
                // skipped in edit mode, the rates still render there.
                if (isConfigMode) licIssue = "<b><a href='http://www.vendor.example/apps/page.asp?Q=5744'><font color=#cc0000>Evaluation Version</font></a></b><br>(&copy; 2022 <a href='http://www.vendor.example'>SAMPLE SOFTWARE LTD</a>)";
            } else { 
                // Keys are dash-separated: a prefix (AECR with second field 2, or AEWB), then
                // numbers i1, i2 and i3, then a check value. A missing or non-numeric field throws
                // and ends as 'License Key Error'; a prefix mismatch or wrong check value keeps
                // 'Invalid License Key'.
                try {
                    licenseInfo = "";
                    licIssue = "Invalid License Key";
                    string[] ss = lKey.Split('-');
                    if (((ss[0] == "AECR" && ss[1] == "2") || ss[0] == "AEWB")) {
                        int i1 = int.Parse(ss[2]);
                        int i2 = int.Parse(ss[3]);
                        int i3 = int.Parse(ss[4]);
                        // On major version 16, a key whose i2 is below a build-dependent threshold
                        // is rejected unless i3 is 11; builds above 10000 use the higher
                        // threshold.
                        if (spVersionMajor == 16 && spVersionBuild > 10000 && i2<28130 && (i3 != 11)) {
							licIssue = "No valid SP 2019 License Key";
                        } else if (spVersionMajor == 16 && i2<27254 && (i3 != 11)) {
							licIssue = "No valid SP 2016 License Key";
                        } else { 
                            // The check value must equal (i1+i2) mod 99; for example, i1=100 and
                            // i2=200 give 300 mod 99 = 3.
                            int ch = (i1+i2)%99;
                            if (ch == int.Parse(ss[5])) {
                                // i2 counts days from the fixed base date. The key stays valid
                                // while the days elapsed do not exceed it, and i3 == 11 marks an
                                // evaluation key that reports i2 minus the elapsed days.
                                DateTime baseDate = new DateTime(1951, 10, 17);
                                TimeSpan diff1 = DateTime.Now.Subtract(baseDate);
                                int days = diff1.Days;
                                if (days <= i2) { 
                                    licIssue = "";
                                    licVersion = 4;
                                    if (i3 == 11) licIssue = "Evaluation copy:"+(i2-days)+" days left";
                                } else {
                                    licIssue = "Trial License has expired!";
                                }
                            }
                        }
                    } 
                } catch {
					licIssue = "License Key Error";
                }	
            }
            // licVersion stays 0 after any failed check; outside edit mode, only the message and
            // banner are written.
            if (licVersion == 0 && !isConfigMode) {
                writer.Write(licIssue+"<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5744'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2022 <a href='http://www.vendor.example'>SAMPLE SOFTWARE LTD</a>)");
                return;
            }

            string fixerKey = _FixerKey;
            // The 'key' query parameter overrides the stored Fixer key for this request.
            if (System.Web.HttpContext.Current.Request.QueryString["key"] != null) fixerKey = System.Web.HttpContext.Current.Request.QueryString["key"];
            if (string.IsNullOrEmpty(fixerKey)) {
                writer.Write("Please enter your Fixer API key!");
                return;
            }

            string currs = _Currencies;
            // The 'currencies' query parameter overrides the stored list for this request.
            if (System.Web.HttpContext.Current.Request.QueryString["currencies"] != null) currs = System.Web.HttpContext.Current.Request.QueryString["currencies"];
            if (!String.IsNullOrEmpty(currs)) {
                try {
                    if (dbg) dmp = dmp+"<li>Symbols="+System.Web.HttpUtility.HtmlEncode(currs);
                    char[] delimiter = { ';', ',' };
                    // These are two parallel arrays indexed like the input entries: listeb holds
                    // codes and teilbilder holds display labels. Without a '|', the label is the
                    // entry itself.
                    string[] listeb = currs.Split(delimiter);
                    string[] teilbilder = currs.Split(delimiter);
                    // An empty first entry is replaced so the base parameter still has a code.
                    if (String.IsNullOrEmpty(listeb[0])) listeb[0] = "XXX";
                    for (int t = 0; t <= listeb.Length - 1; t++) {
                        if (listeb[t].Contains("|")) {
                            int pipePos = listeb[t].IndexOf("|");
                            teilbilder[t] = listeb[t].Substring(pipePos + 1);
                            listeb[t] = listeb[t].Substring(0, pipePos);
                        }
                        // Labels are HTML-encoded because they go into markup and image paths.
                        teilbilder[t] = System.Web.HttpUtility.HtmlEncode(teilbilder[t]);
                    }
                    // Index 0 is the base; the loop below adds the other codes to a comma list and
                    // to the cache key. 'USD;EUR;GBP' gives symbols=EUR,GBP and the key
                    // AECurrUSDEURGBP, and empty entries become '???'.
                    string url = "http://data.fixer.io/api/latest?access_key="+fixerKey+"&base="+listeb[0]+"&symbols=";
                    string cacheTag = "AECurr"+listeb[0];
                    for (int t = 1; t <= listeb.Length - 1; t++) {
                        if (String.IsNullOrEmpty(listeb[t])) listeb[t] = "???";
                        if (t>1) url += ",";
                        url+=listeb[t];
                        cacheTag+=listeb[t];
                    }
                    // The access key is masked before the URL goes into the trace.
                    if (dbg) dmp = dmp+"<li>"+System.Web.HttpUtility.HtmlEncode(url.Replace(fixerKey, "***"))+"<br>CacheTag="+System.Web.HttpUtility.HtmlEncode(cacheTag);
                    string data = null;
                    try {
                        // A miss yields null; the cache key depends only on the codes, so parts
                        // with the same list share one entry.
                        data = (string)System.Web.HttpContext.Current.Cache[cacheTag];
                        if (data != null) {
                            if (dbg) dmp += "<li>getting data from cache..";
                        }
                    } catch(Exception z) {
                        writer.Write("<br>Cache Fetch Error:"+z.Message);
                    }
                    // With caching off, any cached value is ignored and a new request is made.
                    bool nocache = (this._CacheDuration == 0);
                    if ((data==null) || nocache) {
                        try {
                            LogEvent("getting data from fixer.io");
                            if (dbg) dmp = dmp+"<li>getting Data..";
                            System.Net.HttpWebRequest req = (HttpWebRequest)System.Net.WebRequest.Create(url);
                            // An AECR_KeepAlive appSetting of 0 makes the request close its
                            // connection afterwards.
                            if (System.Configuration.ConfigurationSettings.AppSettings["AECR_KeepAlive"]=="0") {
                                if (dbg) dmp += "<br>KeepAlive disabled";
                                req.KeepAlive = false;
                            }
                            System.Net.WebResponse response = req.GetResponse();
                            System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream());
                            data = sr.ReadToEnd();
                            sr.Close();
                            response.Close();
                            if (dbg) dmp = dmp+"<br>"+data;
                        } catch (Exception exx) {
                            // A failed request ends rendering after writing the error and, when
                            // tracing, the collected list with the stack trace.
                            writer.Write("<br>Error accessing the Fixer Finance service:"+exx.Message);
                            dmp = dmp+"<br>"+exx.StackTrace;
                            if (dbg) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>"+dmp+"</ul>");
                            return;
                        }
                        if (!nocache) {
                            try {
                                // Stored with absolute expiry CacheDuration minutes from now and
                                // no sliding expiration, so reads do not extend its life.
                                System.Web.HttpContext.Current.Cache.Add(cacheTag, data, null, DateTime.Now.AddMinutes(_CacheDuration), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                            } catch (Exception xcc) {
                                writer.Write("<br>Cache Add Error:"+xcc.Message);
                            }
                        }
                    } 
                    if (dbg) dmp = dmp+"<li>Data="+data;
                    // Cuts the response down to the rates object: it skips the 9-character
                    // "rates":{ marker and removes the closing braces, so
                    // {...,"rates":{"EUR":0.9,"GBP":0.8}} becomes "EUR":0.9,"GBP":0.8.
                    int p = data.IndexOf("\"rates\":{");
                    if (p > 0) {
                        data = data.Substring(p+9).Replace("}}","");
                        if (dbg) dmp = dmp+"<li>Data="+data;
                    }
                    // Each piece is split at its colon. The quoted name becomes label k+1, with
                    // Substring(1, p1-2) dropping the quotes so "EUR":0.9 gives EUR, and the
                    // number stays in kurse[k]. kurse[k] is thus the rate of currency k+1 per base
                    // unit, and input labels past the base are replaced by the returned names.
                    string[] kurse = data.Split(',');
                    for (int k = 0; k < kurse.Length; k++) {
                      int p1 = kurse[k].IndexOf(":");
                      if (p1 > 0) {
                        teilbilder[k + 1] = kurse[k].Substring(1, p1 - 2);
                        kurse[k] = kurse[k].Substring(p1 + 1);
                      }
                    }
                    string headst = "";
                    string rowst1 = "";
                    string rowst2 = "";
                    // A colour produces bgcolor attributes; an empty one uses SharePoint list
                    // classes.
                    if (!String.IsNullOrEmpty(headerColor)) {
                        headst = " bgcolor="+headerColor;
                        rowst1 = "";
                    } else {
                        headst = " class=ms-vh";
                        rowst1 = " class=ms-vb";
                    }
                    if (!String.IsNullOrEmpty(altRowColor)) {
                        rowst2 = " bgcolor="+altRowColor;
                    } else {
                        rowst2 = " class=ms-alternating";
                    }
                    string th = "";
                    string tc = "";
                    string cs = "";
                    string styl = _TextStyle;
                    bool crs = _Cross;
                    // Metro mode draws one tile per currency and turns the cross layout off;
                    // otherwise the cell prefixes and the opening table tag are prepared.
                    if (metro) {
                      string c1 = _CSSStyle;
                      if (String.IsNullOrEmpty(c1)) c1 = "width:125px;height:125px;padding:5px;background:orange;color:white;float:left;margin-right:10px;margin-bottom:10px";
                      cs = "<div class=AECRtile style='"+c1+"'>";
                      if (String.IsNullOrEmpty(_TextStyle)) styl = "text-align:right;height:100%;margin-top:20%;font:18pt Segoe UI";
                      crs = false;
                    } else {
                      th = "<th class=AECRhead align=right style='border-bottom:1px solid silver;border-right:1px solid white;"+_TextStyle+"'"+rowst1+">";
                      tc = "<td class=AECRcell align=right style='border-bottom:1px solid silver;border-right:1px solid silver;"+_TextStyle+"'>&nbsp;";
                      lit += "<table class=AECRtable border=0 cellpadding=3 cellspacing=0 style='"+_CSSStyle+"'>";
                    }
                    // von is the first row and bis the last column. The cross layout runs rows and
                    // columns 0..n including the base; otherwise rows run 1..n with only column 0,
                    // the value in the base currency.
                    int bis = 0;
                    int von = 1;
                    // The header row lists every label, base first, each optionally with a flag
                    // image from a folder chosen by version.
                    if (crs && !_Ticker && !metro) {
                      bis = kurse.Length;
                      von = 0;
                      lit += "<tr"+headst+">"+th+"&nbsp;</td>";
                      for (int b=0; b<=bis; b++) {
                        string imgt = "";
                        if (_ShowFlags) {
                          if (spVersionMajor >= 15) {
                              imgt = "<img border=0 src='/_layouts/15/images/EvtaRen/" + teilbilder[b] + ".gif'> ";
                          } else {
                              imgt = "<img border=0 src='/_layouts/images/EvtaRen/" + teilbilder[b] + ".gif'> ";
                          }
                        }
                        lit += th+imgt+"<strong>"+teilbilder[b]+"&nbsp;</th>";
                      }
                      lit += "</tr>";
                    }
                    float wert = 0;
                    // Ticker entries are joined by the AERS_TickerDelimiter appSetting, which
                    // defaults to ' +++ '.
                    string delim = System.Configuration.ConfigurationSettings.AppSettings["AERS_TickerDelimiter"];
                    if (string.IsNullOrEmpty(delim)) delim = " +++ ";
                    // The loop runs to kurse.Length inclusive because there is one more label (the
                    // base) than rates; the rate for label a is kurse[a-1].
                    for (int a = von; a <= kurse.Length; a++) {
                        if (metro) {
                            lit += cs + _Units + "&nbsp;" + teilbilder[a];
                        } else {
                            lit += "<tr";
                            // Odd rows get the alternate row style.
                            if (a % 2 != 0) lit += rowst2;
                            lit += ">" + tc + "<nobr>" + _Units + "&nbsp;" + teilbilder[a] + " = </nobr></td>";
                        }
                        if (!String.IsNullOrEmpty(tickermsg)) tickermsg += delim;
                        tickermsg += _Units + "&nbsp;" + teilbilder[a] + "=";
                        for (int b=0; b<=bis; b++) {
                            if (dbg) dmp=dmp+"<li>Next="+a+","+b;
                            lit += tc;
                            string bloombergLink = "<a href='http://www.bloomberg.com/quote/" + teilbilder[a] + teilbilder[b] + ":CUR' target=_blank title='get details..'>";
                            // Diagonal cells show the unit amount, since a currency converts to
                            // itself one to one.
                            if (a == b) {
                                lit += _Units;
                            } else if (b == 0) {
                                if (dbg) dmp = dmp+"|Val0="+kurse[a - 1];
                                if (kurse[a - 1] == "N/A") wert = 0;
                                else wert = float.Parse(kurse[a - 1], System.Globalization.CultureInfo.InvariantCulture);
                                if (wert == 0) {
                                    lit += "???";
                                    tickermsg += "???";
                                } else {
                                    wert = 1/wert * _Units;
                                    if (_Bloomberg) lit += bloombergLink;
                                    if (metro) lit += "<div style='"+styl+"'>";
                                    lit += String.Format("{0:N" + (_DecimalPlaces) + "}", wert);
                                    if (_Bloomberg) lit += "</a>";
                                    tickermsg += String.Format("{0:N" + (_DecimalPlaces) + "}", wert) + "&nbsp;" + teilbilder[0];
                                    // Without cross headers, the base label follows the value so
                                    // it names its currency.
                                    if (!crs) {
                                        lit += "&nbsp;" + teilbilder[0];
                                        if (metro) lit += "</div>";
                                    }
                                }
                            } else if (a == 0) {
                                if (kurse[b - 1] == "N/A") wert = 0;
                                else wert = float.Parse(kurse[b - 1], System.Globalization.CultureInfo.InvariantCulture) * _Units;
                                if (_Bloomberg) lit += bloombergLink;
                                lit += String.Format("{0:N" + (_DecimalPlaces) + "}", wert);
                                if (_Bloomberg) lit += "</a>";
                            } else {
                                if (dbg)dmp=dmp+"|Val="+kurse[a - 1];
                                if (kurse[a - 1] == "N/A") wert = 0;
                                else wert = float.Parse(kurse[a - 1], System.Globalization.CultureInfo.InvariantCulture);
                                if (wert == 0) {
                                  lit += "???";
                                  tickermsg += "???";
                                } else {
                                  if (kurse[b - 1] == "N/A") wert = 0;
                                  else wert = float.Parse(kurse[b - 1], System.Globalization.CultureInfo.InvariantCulture) * _Units / wert;
                                  if (_Bloomberg) lit += bloombergLink;
                                  lit += String.Format("{0:N" + (_DecimalPlaces) + "}", wert);
                                  if (_Bloomberg) lit += "</a>";
                                }
                            }
                            if (!metro) lit += "</td>";
                        }
                        if (metro) {
                            lit += "</div>";
                        } else {
                            lit += "</tr>";
                        }
                    }
                    if (!metro) lit += "</table>";

                    // The footer is added to lit after the table, so ticker mode does not show it.
                    if (!String.IsNullOrEmpty(_Footer)) {
                        lit += _Footer; 
                    }
                } catch(Exception ex) {
                    writer.Write("Webpart General Error:"+ex.Message);
                    if (dbg) {
                        dmp = dmp+"<li>"+ex.StackTrace;
                        writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>"+dmp+"</ul>");
                    }
                    return;
                }
            } else {
                // An empty list skips the request and shows this message instead of a table.
                lit = "No Currencies defined!";
            }  
            // The script reloads the page by assigning location.href to itself after the interval.
            if (_PageReload > 0) {
              lit += "<script type=\"text/javascript\">\n";
              lit += "function AECRpageReload() {\n";
              lit += "  u = location.href;";
              lit += "  location.href = u;";
              lit += "}\n";
              lit+="setTimeout(\"AECRpageReload();\","+(this._PageReload*60000)+");\n";
              lit += "</script>\n";
            }
            // Ticker mode writes only the marquee, so lit with its table, footer and reload script
            // is dropped. tickeramount and tickerdelay come from the options and default to 1.
            if (this._Ticker && !String.IsNullOrEmpty(tickermsg)) {
                int MarqueeHeight = 20;
                string bgc = "";
                if (!String.IsNullOrEmpty(altRowColor)) bgc = "background-color:" + altRowColor;
                writer.Write("<MARQUEE DIRECTION=LEFT width=100% height=" + MarqueeHeight + " vspace=3 BEHAVIOR=SCROLL SCROLLAMOUNT=" + tickeramount + " SCROLLDELAY=" + tickerdelay + " style='line-height:" + (MarqueeHeight - 2) + "px; color:" + headerColor + ";" + bgc + "'>" + tickermsg + "</MARQUEE>");
            } else {
                // A timestamp option of '1' shows only the time, and any other text is shown
                // before it; timestampformat is a .NET date format such as 'HH:mm'.
                if (!String.IsNullOrEmpty(timest)) {
                    if (timest != "1") lit += timest + "&nbsp;";
                    if (!String.IsNullOrEmpty(timestf)) {
                        lit += String.Format("{0:" + timestf + "}", DateTime.Now);
                    } else {
                        lit += DateTime.Now.ToString();
                    }
                }
                writer.Write(lit);
            }
            // Any remaining license note, such as the days left, follows the output.
            if (licIssue!="") writer.Write("<br>"+licIssue);
            if (dbg) writer.Write("<div style='clear:both'><ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul></div>");
            // The css option is emitted as a style block after the content.
            if (!String.IsNullOrEmpty(css)) {
                writer.Write("<style>"+css+"</style>");
            }
        }
    }
}
