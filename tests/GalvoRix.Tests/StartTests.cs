/*
 * Runs the example folder's start script as a separate process on a free loopback port, with its
 * own new registry folder. It waits until the pages answer through the web server that script
 * starts, then checks each example page and that App_Data is refused. The finally block stops the
 * process and writes back the example's site file, which the pages may have changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace GalvoRix.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartServesEveryExamplePage()
        {
            // The example folder lies five levels above the test output folder.
            string example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../example"));
            // The site file's text is kept so the finally block can restore it.
            string siteFile = Path.Combine(example, "App_Data", "site.xml"), data = File.ReadAllText(siteFile);
            // FreePort releases the port it found, so the start script can bind it. The port is
            // passed as the script's argument.
            string address = "http://127.0.0.1:" + TestSite.FreePort() + "/";
            ProcessStartInfo command = new ProcessStartInfo(Path.Combine(example, "start"), new Uri(address).Port.ToString()) { UseShellExecute = false };
            // A new registry folder keeps this run apart from the registry the in-process tests
            // use.
            command.EnvironmentVariables["MONO_REGISTRY_PATH"] = TestSite.NewFolder();
            Process start = Process.Start(command);
            try
            {
                WebClient web = new WebClient();
                string tip;
                // Up to 121 attempts, one second apart. The when filter catches failures only
                // while tries < 120, so the 121st failure fails the test.
                for (int tries = 0; ; tries++)
                {
                    // nginx answers 502 until the FastCGI server listens
                    try { tip = web.DownloadString(address + "ActiveTip.aspx"); break; }
                    catch (WebException) when (tries < 120) { Thread.Sleep(1000); }
                }
                Assert.Contains("id='Title_0'>", tip);
                Assert.Contains("<rss version=\"2.0\">", web.DownloadString(address + "tips.xml"));
                // Only the product part of the Server header is compared, before any "/version".
                Assert.Equal("nginx", web.ResponseHeaders["Server"].Split('/')[0]);
                Assert.Contains("href='https://example.org/feed/", web.DownloadString(address + "ActiveTipFeed.aspx"));
                Assert.Contains("Environment set for alice.", web.DownloadString(address + "ArkContext.aspx"));
                Assert.Contains("<td>alice@example.org</td>", web.DownloadString(address + "ArkListDisplay.aspx"));
                Assert.Contains("<h1>Tasks</h1>", web.DownloadString(address + "ArkListDisplay.aspx?export=tasks"));
                Assert.Contains("Each post back adds a task", web.DownloadString(address + "ArkListInsert.aspx"));
                Assert.Contains("ContentMap').innerHTML", web.DownloadString(address + "AdjustBreadCrumb.aspx"));
                Assert.Contains("Ark List Insert Properties", web.DownloadString(address + "ArkListInsert.aspx?ToolPaneView=2"));
                // Files under App_Data are refused with 403 Forbidden.
                WebException denied = Assert.Throws<WebException>(() => web.DownloadString(address + "App_Data/site.xml"));
                Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)denied.Response).StatusCode);
            }
            finally
            {
                // kill -TERM signals the start process. The test then waits for that process to
                // end before restoring the site file.
                Process.Start("kill", "-TERM " + start.Id).WaitForExit();
                start.WaitForExit();
                File.WriteAllText(siteFile, data);
            }
        }
    }
}
