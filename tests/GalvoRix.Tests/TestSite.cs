/*
 * Hosts the example pages in an ASP.NET application domain built over a temporary folder, and
 * sends them requests built in memory. The constructor copies the site files and assemblies,
 * writes the base site file, points MONO_REGISTRY_PATH at the given folder and makes one request.
 * After that, tests call Reset to rewrite site.xml, Get, Post and Submit to send requests through
 * Host and WorkerRequest, and Tasks and Setting to read back what the pages stored. Form collects
 * a page's form fields the way a browser posts them. Parallel test runs are turned off for the
 * assembly because every test shares one site and one site file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Xml;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalvoRix.Tests
{
    /// <summary>
    /// The example's pages on Mono's ASP.NET, hosted in process over a folder of their own with the tests' site file
    /// (site.xml) and a registry of their own for the licence keys.
    /// </summary>
    public class TestSite
    {
        /// <summary>
        /// Created on first use, with a new folder as its registry.
        /// </summary>
        public static readonly TestSite Shared = new TestSite(NewFolder());

        public readonly string Folder;
        private readonly Host host;

        /// <summary>
        /// registry is the folder that MONO_REGISTRY_PATH is set to before the host starts.
        /// </summary>
        public TestSite(string registry)
        {
            this.Folder = NewFolder();
            string output = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(this.Folder, "App_Data"));
            Directory.CreateDirectory(Path.Combine(this.Folder, "bin"));
            // Files from the output's site folder go to the application root. The assemblies go to
            // bin so the new domain can load them; this one is needed because Host is defined
            // here.
            foreach (string file in Directory.GetFiles(Path.Combine(output, "site")))
                File.Copy(file, Path.Combine(this.Folder, Path.GetFileName(file)));
            foreach (string dll in new[] { "GalvoRix.dll", "Microsoft.SharePoint.dll", "GalvoRix.Tests.dll" })
                File.Copy(Path.Combine(output, dll), Path.Combine(this.Folder, "bin", dll));
            // Writes the base site file with no part settings, so the first request finds a site
            // file.
            this.Reset(null);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            // Host is created inside the new application domain; calls on it go through a proxy.
            this.host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", this.Folder);
            // the first Active Tip page fixes the registry of the site's domain: its licence check reads it
            this.Get("/ActiveTip.aspx");
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no dashes, so every call makes a new folder
            // name.
            string folder = Path.Combine(Path.GetTempPath(), "galvorix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped so the caller can
            // bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public string SiteFile
        {
            get { return Path.Combine(this.Folder, "App_Data", "site.xml"); }
        }

        /// <summary>
        /// Puts the tests' site file back, with these settings (name, value, ...; a later one replaces an earlier one)
        /// stored for the part of the page.
        /// </summary>
        public void Reset(string page, params string[] settings)
        {
            XmlDocument site = new XmlDocument();
            // Each reset starts again from the base site file in the output folder, which drops
            // earlier part settings and list changes.
            site.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml"));
            if (page != null)
            {
                XmlElement part = site.CreateElement("webpart");
                // The part is found later by id, through Setting, and matched to its page through
                // the page attribute.
                part.SetAttribute("page", "~/" + page + ".aspx");
                part.SetAttribute("id", page);
                for (int i = 0; i < settings.Length; i += 2)
                    (part[settings[i]] ?? part.AppendChild(site.CreateElement(settings[i]))).InnerText = settings[i + 1];
                site.DocumentElement.AppendChild(part);
            }
            site.Save(this.SiteFile);
        }

        /// <summary>
        /// The values of a field of the Tasks list's items in the site file.
        /// </summary>
        public string[] Tasks(string field)
        {
            XmlDocument site = new XmlDocument();
            site.Load(this.SiteFile);
            // Items are returned in document order. An item without the field gives "".
            return site.SelectNodes("/site/list[@title='Tasks']/item").Cast<XmlNode>().Select(n => n[field] == null ? "" : n[field].InnerText).ToArray();
        }

        /// <summary>
        /// A setting stored for the part of the page.
        /// </summary>
        public string Setting(string page, string name)
        {
            XmlDocument site = new XmlDocument();
            site.Load(this.SiteFile);
            // Returns null when the part or the setting is not in the site file.
            XmlNode setting = site.SelectSingleNode("/site/webpart[@id='" + page + "']/" + name);
            return setting == null ? null : setting.InnerText;
        }

        public Response Get(string url)
        {
            // A null form makes WorkerRequest send a GET.
            return this.Request(url, null);
        }

        /// <summary>
        /// Gets the page and posts its form back as a browser does, with these fields (name, value, ...) changed;
        /// a null value leaves the field out.
        /// </summary>
        public Response Post(string url, params string[] changes)
        {
            // Two requests: a GET to read the current form, then a POST of that form with the
            // changes.
            return this.Submit(url, this.Get(url).Body, changes);
        }

        /// <summary>
        /// Posts the form of this page back.
        /// </summary>
        public Response Submit(string url, string page, params string[] changes)
        {
            Dictionary<string, string> fields = Form(page);
            // Changes come as name/value pairs, applied in order over the fields the page
            // rendered.
            for (int i = 0; i < changes.Length; i += 2)
            {
                if (changes[i + 1] == null)
                    fields.Remove(changes[i]);
                else
                    fields[changes[i]] = changes[i + 1];
            }
            // Fields are URL-encoded and joined with "&", in dictionary order.
            return this.Request(url, string.Join("&", fields.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value))));
        }

        private Response Request(string url, string form)
        {
            // Only the first "?" splits the path from the query; a URL without one gets an empty
            // query.
            string[] parts = url.Split(new[] { '?' }, 2);
            // The leading slash is trimmed so the page path is relative to the application root.
            return this.host.Process(parts[0].TrimStart('/'), parts.Length > 1 ? parts[1] : "", form);
        }

        /// <summary>
        /// The values that a browser posts for the page's form.
        /// </summary>
        public static Dictionary<string, string> Form(string html)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // Hidden and text inputs are always sent. Checkboxes and radios are sent only when
            // rendered checked, with "on" when they have no value, as browsers do. Buttons are
            // never sent, so a test adds the button it presses.
            foreach (Match input in Regex.Matches(html, "<input [^>]*>"))
            {
                string type = Attribute(input.Value, "type");
                if (type == "hidden" || type == "text" || ((type == "checkbox" || type == "radio") && input.Value.Contains("checked=\"checked\"")))
                    fields[Attribute(input.Value, "name")] = Attribute(input.Value, "value") ?? "on";
            }
            // One newline right after the textarea tag is not part of its value, as in HTML
            // parsing. Names and contents are HTML-decoded.
            foreach (Match area in Regex.Matches(html, "<textarea [^>]*name=\"([^\"]*)\"[^>]*>\r?\n?(.*?)</textarea>", RegexOptions.Singleline))
                fields[HttpUtility.HtmlDecode(area.Groups[1].Value)] = HttpUtility.HtmlDecode(area.Groups[2].Value);
            foreach (Match select in Regex.Matches(html, "<select [^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                // Only an option rendered with selected before value is recognised. A select
                // without one is left out.
                Match option = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (option.Success)
                    fields[HttpUtility.HtmlDecode(select.Groups[1].Value)] = HttpUtility.HtmlDecode(option.Groups[1].Value);
            }
            return fields;
        }

        private static string Attribute(string tag, string name)
        {
            // The leading space keeps a name from matching the end of a longer attribute name.
            Match value = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return value.Success ? HttpUtility.HtmlDecode(value.Groups[1].Value) : null;
        }

        /// <summary>
        /// A stylesheet whose root template is this body.
        /// </summary>
        public static string Xsl(string body, string method = "html")
        {
            // The output has no XML declaration and no indentation, so tests can compare exact
            // strings.
            return "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:output method='" + method +
                "' omit-xml-declaration='yes' indent='no'/><xsl:template match='/'>" + body + "</xsl:template></xsl:stylesheet>";
        }
    }

    /// <summary>
    /// Serializable because it is copied back out of the site's application domain.
    /// </summary>
    [Serializable]
    public class Response
    {
        public int Status;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public string Body;
    }

    /// <summary>
    /// Runs in the site's application domain and serves one request at a time.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        /// <summary>
        /// page is relative to the application root, query has no "?", and form is URL-encoded text
        /// or null for a GET.
        /// </summary>
        public Response Process(string page, string query, string form)
        {
            StringWriter output = new StringWriter();
            WorkerRequest request = new WorkerRequest(page, query, output, form == null ? null : Encoding.UTF8.GetBytes(form));
            // ProcessRequest may finish on another thread, so the response is read only after
            // EndOfRequest sets Done.
            HttpRuntime.ProcessRequest(request);
            // After 60 seconds, whatever has been written so far is returned.
            request.Done.WaitOne(TimeSpan.FromSeconds(60));
            request.Response.Body = output.ToString();
            return request.Response;
        }

        /// <summary>
        /// A null lease keeps the proxy to this object from expiring between tests.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// Feeds a request to the runtime with an optional preloaded form body, and records the status,
    /// headers and end of the response.
    /// </summary>
    internal class WorkerRequest : SimpleWorkerRequest
    {
        private readonly byte[] body;
        public readonly Response Response = new Response();
        public readonly System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false);

        public WorkerRequest(string page, string query, TextWriter output, byte[] body)
            : base(page, query, output)
        {
            this.body = body;
        }

        public override string GetHttpVerbName()
        {
            // A body, even an empty one, makes the request a POST.
            return this.body == null ? "GET" : "POST";
        }

        public override string GetKnownRequestHeader(int index)
        {
            // A posted body is described as a URL-encoded form of its byte length.
            if (this.body != null && index == HeaderContentType)
                return "application/x-www-form-urlencoded";
            if (this.body != null && index == HeaderContentLength)
                return this.body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }

        public override byte[] GetPreloadedEntityBody()
        {
            return this.body;
        }

        /// <summary>
        /// The whole body is preloaded, so the runtime never asks to read more of it.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded()
        {
            return true;
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            this.Response.Status = statusCode;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            // Known headers are stored under their names; a later value for the same header
            // replaces an earlier one.
            this.Response.Headers[GetKnownResponseHeaderName(index)] = value;
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            this.Response.Headers[name] = value;
        }

        public override void EndOfRequest()
        {
            // Releases Host.Process, which waits on this event before reading the output.
            this.Done.Set();
        }
    }
}
