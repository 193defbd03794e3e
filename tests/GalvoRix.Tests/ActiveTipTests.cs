/*
 * Tests the tip web part through pages of a shared test site, with tips from a list or from an RSS
 * feed, chosen on every load or by the day of the year. It also checks HTML encoding, dropped
 * links, error messages, trial expiry and the settings pane's postbacks. A background listener
 * serves the static feedXml, so each feed test sets that field before it requests the page. Shown
 * parses the first rendered tip and checks that its link, title and body all point to the same
 * entry of Titles and Bodies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace GalvoRix.Tests
{
    public class ActiveTipTests
    {
        /// <summary>
        /// Shown indexes these by the link's digit minus one, and compares titles without their
        /// first three characters, so "Tip one" stands for both "Tip one" and "Feed one".
        /// </summary>
        private static readonly string[] Titles = { "Tip one", "Tip two", "Tip three" };
        /// <summary>
        /// These are the bodies exactly as they appear in the rendered page, with the markup still
        /// escaped.
        /// </summary>
        private static readonly string[] Bodies = { "Body &lt;i&gt;one&lt;/i&gt;", "Body &lt;i&gt;two&lt;/i&gt;", "Body &lt;i&gt;three&lt;/i&gt;" };
        private static readonly string Feed = "<rss version='2.0'><channel><title>Tips</title>" +
            "<item><title>Feed one</title><link>https://example.org/1</link><description>Body &lt;i&gt;one&lt;/i&gt;</description></item>" +
            "<item><title>Feed two</title><link>https://example.org/2</link><description>Body &lt;i&gt;two&lt;/i&gt;</description></item>" +
            "<item><title>Feed three</title><link>https://example.org/3</link><description>Body &lt;i&gt;three&lt;/i&gt;</description></item></channel></rss>";
        /// <summary>
        /// The listener thread reads this on each request, so a test can change the feed between
        /// page loads.
        /// </summary>
        private static string feedXml;
        /// <summary>
        /// This runs once, when the class is first used, so every feed test shares one listener and
        /// one URL.
        /// </summary>
        private static readonly string FeedUrl = ServeFeed();

        private readonly TestSite site = TestSite.Shared;

        /// <summary>
        /// A feed server on 127.0.0.1 that answers every request with the current feedXml, as a web server serves a file:
        /// with its Content-Length, keeping the connection open.
        /// </summary>
        private static string ServeFeed()
        {
            string url = "http://127.0.0.1:" + TestSite.FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The thread is a background thread, so the endless accept loop does not keep the test
            // process alive.
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // feedXml is read anew for each request. This is how the errors test can serve
                    // the truncated "<rss><channel>" after the valid feed.
                    byte[] xml = Encoding.UTF8.GetBytes(feedXml);
                    // The Content-Length lets the response end without closing the kept-alive
                    // connection.
                    context.Response.ContentLength64 = xml.Length;
                    context.Response.KeepAlive = true;
                    context.Response.OutputStream.Write(xml, 0, xml.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url + "tips.xml";
        }

        private string ListTip(string showNewTip, string list = "Tips", string titleField = "Title", string textField = "Body")
        {
            site.Reset("ActiveTip", "DataSource", "SPList", "ShowNewTip", showNewTip, "SPListName", list, "ImageURL", "tip.svg",
                "TipTitleField", titleField, "TipTextField", textField, "TipLinkField", "Link");
            return site.Get("/ActiveTip.aspx").Body;
        }

        private string FeedTip(string showNewTip, string url)
        {
            site.Reset("ActiveTip", "DataSource", "RSS", "ShowNewTip", showNewTip, "RSSURL", url);
            return site.Get("/ActiveTip.aspx").Body;
        }

        /// <summary>
        /// The number of the tip shown, after checking that its link, title and body belong together.
        /// </summary>
        private static int Shown(string body, string titlePrefix)
        {
            // Group 1 is the link's digit, group 2 the title and group 3 the body. Only the
            // elements with the _0 suffix, the first tip, are matched.
            Match tip = Regex.Match(body, "href='https://example.org/(\\d)'>\\s*<span style='font-weight: bold;' id='Title_0'>(.*?)</span><br />\\s*<span id='Text_0'>(.*?)</span>");
            Assert.True(tip.Success, body);
            // For example, a link ending in 2 gives index 1, which expects "Tip two" (or "Feed
            // two") and "Body &lt;i&gt;two&lt;/i&gt;".
            int index = int.Parse(tip.Groups[1].Value) - 1;
            Assert.Equal(titlePrefix + Titles[index].Substring(3), tip.Groups[2].Value);
            Assert.Equal(Bodies[index], tip.Groups[3].Value);
            return index;
        }

        [Fact]
        public void ListTipEveryLoadIsARandomItem()
        {
            HashSet<int> shown = new HashSet<int>();
            for (int i = 0; i < 20; i++)
            {
                string body = ListTip("EveryLoad");
                Assert.Contains("<img src='tip.svg' border='0' />", body);
                shown.Add(Shown(body, "Tip"));
            }
            // With 20 random picks from 3 tips, all 20 match only with probability 3·(1/3)^20, so
            // a single value means the choice is not random.
            Assert.True(shown.Count > 1);
        }

        [Fact]
        public void ListTipOfTheDayIsTheItemAtDayOfYearModuloCount()
        {
            // On day 100 of the year, 100 % 3 = 1, so the second tip, "Tip two", is expected.
            Assert.Equal(DateTime.Now.DayOfYear % 3, Shown(ListTip("EveryDay"), "Tip"));
        }

        [Fact]
        public void TitleIsEncodedAndALinkThatIsNotHttpIsDropped()
        {
            // This uses the Unsafe list with no text field, so only the title and the link are
            // rendered.
            string body = ListTip("EveryLoad", "Unsafe", "Title", "");
            Assert.Contains("id='Title_0'>&lt;b&gt;Bold&lt;/b&gt; &amp; &#39;quoted&#39;</span>", body);
            // The search starts at Tip_0, so any href earlier in the page does not count.
            Assert.DoesNotContain("href='", body.Substring(body.IndexOf("Tip_0")));
        }

        [Fact]
        public void FeedTipEveryLoadIsARandomItem()
        {
            feedXml = Feed;
            HashSet<int> shown = new HashSet<int>();
            for (int i = 0; i < 20; i++)
                shown.Add(Shown(FeedTip("EveryLoad", FeedUrl), "Feed"));
            Assert.True(shown.Count > 1);
        }

        [Fact]
        public void FeedTipOfTheDayIsTheItemAtDayOfYearModuloCount()
        {
            feedXml = Feed;
            // Three loads on the same day must all show the same item.
            for (int i = 0; i < 3; i++)
                Assert.Equal(DateTime.Now.DayOfYear % 3, Shown(FeedTip("EveryDay", FeedUrl), "Feed"));
        }

        [Fact]
        public void NotConfiguredMissingFieldsAndFeedErrors()
        {
            const string NotConfigured = "You have not configured this web part yet.";
            Assert.Contains(NotConfigured, ListTip("EveryLoad", ""));
            Assert.Contains(NotConfigured, FeedTip("EveryLoad", ""));

            // This sets a list but leaves both the title field and the text field empty.
            Assert.Contains("Please select either a tip title field or a tip body field", ListTip("EveryDay", "Tips", "", ""));

            // a feed that cannot be fetched: nothing listens on port 1
            string body = FeedTip("EveryDay", "http://127.0.0.1:1/tips.xml");
            Assert.Contains("Unable to render the web part.", body);
            Assert.Contains("<b>An error occurred:</b><br />Cannot retrieve the RSS feed.", body);
            Assert.Contains("<b>Inner Exception:</b>", body);

            feedXml = "<rss><channel>";
            Assert.Contains("Cannot parse the RSS feed.", FeedTip("EveryLoad", FeedUrl));
        }

        [Fact]
        public void TrialLicence()
        {
            // the site's first page wrote the product's trial key to the site's own registry, so the part shows
            Assert.Contains("id='Title_0'>Tip", ListTip("EveryDay"));

            // the product's own code writes its trial 31 days back (under faketime), in a registry of its own: it has expired.
            // The registry is flushed at once: Mono under faketime may crash as it shuts down.
            string registry = TestSite.NewFolder();
            string script = Path.Combine(registry, "trial.cs");
            // The script validates the key, which writes the trial, then flushes the license key
            // before the process exits.
            File.WriteAllText(script, "GalvoRix.LicenseManager.Instance.ValidateKey(\"ActiveTipWebPart\");\n" +
                "Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@\"SOFTWARE\\GalvoRix.com\\SharePoint Add-Ons\\License\").Flush();\n");
            ProcessStartInfo trial = new ProcessStartInfo("faketime", "-f -31d csharp -r:" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalvoRix.dll") + " " + script)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // The script writes to its own registry folder, so the shared site's trial stays
            // valid.
            trial.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            trial.EnvironmentVariables["FAKETIME_DONT_FAKE_MONOTONIC"] = "1";
            Process process = Process.Start(trial);
            process.BeginErrorReadLine();
            // Standard output is read to the end before WaitForExit, and standard error is read
            // asynchronously, so neither full pipe can stall the child.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // This proves the script wrote a license value before the expired site is checked.
            Assert.Contains("LicenseKey", File.ReadAllText(Directory.GetFiles(registry, "values.xml", SearchOption.AllDirectories)[0]));

            // A second test site is given the back-dated registry folder.
            TestSite expired = new TestSite(registry);
            expired.Reset("ActiveTip", "DataSource", "SPList", "SPListName", "Tips", "TipTitleField", "Title", "TipTextField", "Body", "TipLinkField", "Link");
            string body = expired.Get("/ActiveTip.aspx").Body;
            Assert.Contains("<u>Your trial license has expired.</u>", body);
            Assert.DoesNotContain("Tip_0", body);
        }

        [Fact]
        public void SettingsPanel()
        {
            // ToolPane names its parts ToolPart0, ToolPart1 and so on in GetToolParts order, so
            // ToolPart1 is the part's second tool part.
            const string Url = "/ActiveTip.aspx?ToolPaneView=2", Part = "ctl00$ToolPane$ToolPart1$";
            // This stores known settings first, so the pane has saved values to show as selected.
            ListTip("EveryLoad");
            string pane = site.Get(Url).Body;
            Assert.Contains("value=\"SPList\" checked=\"checked\"", pane);
            Assert.Contains("value=\"EveryLoad\" checked=\"checked\"", pane);
            Assert.Contains("<option selected=\"selected\" value=\"Tips\">Tips</option>", pane);
            Assert.Contains("<option selected=\"selected\" value=\"Body\">Body</option>", pane);
            Assert.Contains("value=\"tip.svg\" name=\"" + Part + "ctlImageURL\"", pane);

            // picking a list posts back and fills the field drop-downs with its fields, the saved ones selected
            string picked = site.Submit(Url, pane, "__EVENTTARGET", Part + "ctlSPListName", Part + "ctlSPListName", "Unsafe").Body;
            // The Unsafe list has no Body field.
            Assert.DoesNotContain("value=\"Body\"", picked);
            Assert.Contains("<option selected=\"selected\" value=\"Title\">Title</option>", picked);
            Assert.Contains("<option selected=\"selected\" value=\"Link\">Link</option>", picked);

            Response applied = site.Submit(Url, picked, Part + "ctlShowNewTip", "EveryDay", Part + "ctlImageURL", "new.svg",
                Part + "ctlRSSURL", "http://127.0.0.1/feed", "ctl00$ToolPane$Apply", "Apply");
            // Apply_Click saves the properties and then redirects to the same URL, which gives the
            // 302.
            Assert.Equal(302, applied.Status);
            Assert.Equal("EveryDay", site.Setting("ActiveTip", "ShowNewTip"));
            Assert.Equal("SPList", site.Setting("ActiveTip", "DataSource"));
            Assert.Equal("Unsafe", site.Setting("ActiveTip", "SPListName"));
            Assert.Equal("Title", site.Setting("ActiveTip", "TipTitleField"));
            // The text field is stored empty, since the Unsafe list offered no Body option to
            // keep.
            Assert.Equal("", site.Setting("ActiveTip", "TipTextField"));
            Assert.Equal("Link", site.Setting("ActiveTip", "TipLinkField"));
            // The RSS URL is stored even though the data source stays SPList.
            Assert.Equal("http://127.0.0.1/feed", site.Setting("ActiveTip", "RSSURL"));
            string body = site.Get("/ActiveTip.aspx").Body;
            Assert.Contains("<img src='new.svg'", body);
            // The page now shows the Unsafe list's title with its markup encoded.
            Assert.Contains("&lt;b&gt;Bold&lt;/b&gt;", body);
        }
    }
}
