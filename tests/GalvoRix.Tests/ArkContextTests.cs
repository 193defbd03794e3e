/*
 * Checks the ArkContext page part through the shared in-process site. Each test rewrites the
 * part's settings with Reset, then fetches or posts the page and looks for pieces of the rendered
 * HTML. Variables written as $<name="value"> in the Command setting become elements under /root.
 * The stylesheet settings (XslTransform, TitleXSL, BreadCrumbXSL, ...) then read those elements.
 * One test calls ArkContext directly, with no site behind it.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace GalvoRix.Tests
{
    public class ArkContextTests
    {
        /// <summary>
        /// One hosted application serves every test. Its state lives in the site file, and Reset
        /// overwrites that file, so each test starts with its own Reset.
        /// </summary>
        private readonly TestSite site = TestSite.Shared;

        /// <summary>
        /// These stylesheets use the html output method, so markup in the result is serialized as
        /// HTML.
        /// </summary>
        private static string Xsl(string body)
        {
            return TestSite.Xsl(body);
        }

        [Fact]
        public void CommandRootTransformationAndTitle()
        {
            // The Command setting holds two variables followed by a stylesheet of its own. The
            // page prints that stylesheet's output ahead of the XslTransform output, which gives
            // "<p>Hi alice</p><i>Tasks</i>".
            site.Reset("ArkContext", "Command", "$<user=\"alice\">$<list=\"Tasks\">" + Xsl("<p>Hi <xsl:value-of select='/root/user'/></p>"),
                "XslTransform", Xsl("<i><xsl:value-of select='/root/list'/></i>"), "TitleXSL", Xsl(" Title of <xsl:value-of select='/root/user'/> "));
            string body = site.Get("/ArkContext.aspx").Body;
            Assert.Contains("<p>Hi alice</p><i>Tasks</i>", body);
            // The title stylesheet's surrounding spaces do not end up inside the h2.
            Assert.Contains("<h2>Title of alice</h2>", body);
            // With no activation button, the content is rendered visible.
            Assert.DoesNotContain("display:none", body);
        }

        [Fact]
        public void VariablesReplaceEarlierOnesAndABlankRestPrintsNothing()
        {
            ArkContext ark = new ArkContext();
            // ProcessVariables returns what is left after the variables. Here that rest is only
            // whitespace, so it yields "".
            Assert.Equal("", ark.ProcessVariables("$<a=\"1\">\n $<a=\"2\">$<b=\"x\"> "));
            // count(/root/a) is 1 and its value is 2, so the second $<a> replaced the first rather
            // than adding a node.
            Assert.Equal("1:2:x", ark.GetTransformedRoot(Xsl("<xsl:value-of select='count(/root/a)'/>:<xsl:value-of select='/root/a'/>:<xsl:value-of select='/root/b'/>")));
            // A null or whitespace-only stylesheet is not transformed and gives an empty string.
            Assert.Equal("", ark.GetTransformedRoot(null));
            Assert.Equal("", ark.GetTransformedRoot(" \n"));
        }

        [Fact]
        public void ErrorShowsItsStackUnlessHideDebug()
        {
            // "<not-xsl" is not well-formed, so loading the stylesheet fails.
            site.Reset("ArkContext", "XslTransform", "<not-xsl");
            // The message has no markup in it, and the stack trace follows after a line break,
            // starting with "at ".
            Assert.Matches("<b>An error occurred:</b><br />[^<]+<br />\\s*at ", site.Get("/ArkContext.aspx").Body);
            // the stack of an error in a template names the template: it is encoded
            site.Reset("ArkContext", "XslTransform", Xsl("<xsl:message terminate='yes'/>"));
            // An xsl:message with terminate='yes' aborts the transform.
            Assert.Contains("&lt;xsl:template match=&quot;/&quot;&gt;", site.Get("/ArkContext.aspx").Body);
            // HideDebug drops the whole error block, message included.
            site.Reset("ArkContext", "XslTransform", "<not-xsl", "HideDebug", "True");
            Assert.DoesNotContain("An error occurred", site.Get("/ArkContext.aspx").Body);
        }

        [Fact]
        public void ActivationButtonFloaterAndAsyncPost()
        {
            // Activation button plus floater: the content sits in a hidden panel that a link opens
            // as a draggable popup.
            site.Reset("ArkContext", "UseActivationButton", "True", "FloaterWhenActivated", "True", "ActivationButtonXSL", Xsl("Open"),
                "PopupTitleXSL", Xsl("Popup"), "XslTransform", Xsl("Content"));
            string body = site.Get("/ArkContext.aspx").Body;
            // The panel's id has a generated suffix, so it is taken from the opening link's
            // onclick and reused in the checks below.
            string panel = Regex.Match(body, "onclick=\"document.getElementById\\('(GalvoRixPanel_\\w+)'\\).style.display='block';\">Open</a>").Groups[1].Value;
            Assert.Contains("<div ID=\"" + panel + "\" style=\"display:none;position:absolute;z-index:100 !important;\">", body);
            // Whitespace is collapsed so a single regex can span the popup's header (cursor:move,
            // the title) and its Close link, which hides the same panel, before the content.
            Assert.Matches("cursor:move;.*>Popup\\s.*getElementById\\('" + panel + "'\\).style.display='none';\"><img [^>]*/>Close</a>.*Content", Regex.Replace(body, "\\s+", " "));
            Assert.Contains("<script language='javascript'>\ndocument.onmousemove = mouseMove;", body);

            // after a postback the content is not hidden again
            Assert.DoesNotContain("display:none", site.Post("/ArkContext.aspx").Body);

            // with Use Async Post the drag script is the page's startup script
            site.Reset("ArkContext", "UseAsyncPost", "True");
            // Reset rebuilds the site file from the base copy, so only UseAsyncPost is set for the
            // part here.
            body = site.Get("/ArkContext.aspx").Body;
            Assert.DoesNotContain("<script language='javascript'>\ndocument.onmousemove", body);
            // The framework may wrap a registered startup script in a CDATA comment, so that
            // wrapper is optional in the pattern.
            Assert.Matches("<script type=\"text/javascript\">\\s*(//<!\\[CDATA\\[)?\\s*document.onmousemove = mouseMove;", body);
        }

        [Fact]
        public void BreadCrumbScriptFillsTheContentMap()
        {
            // The breadcrumb output holds a newline, a backslash and a single-quoted href.
            site.Reset("AdjustBreadCrumb", "Command", "$<page=\"Tasks\">", "BreadCrumbXSL", Xsl("<a href='/'>Home</a> &gt;\n\\ <xsl:value-of select='/root/page'/>"));
            // The html output writes href="/", and the script string escapes it. The quotes become
            // \", the newline becomes \n and the backslash becomes \\.
            Assert.Contains("document.getElementById('ctl00_PlaceHolderMain_ContentMap').innerHTML = \"<a href=\\\"/\\\">Home</a> &gt;\\n\\\\ Tasks\";",
                site.Get("/AdjustBreadCrumb.aspx").Body);
        }

        [Fact]
        public void SettingsPanel()
        {
            // ToolPaneView=2 opens the settings pane. Part is the name prefix of that pane's
            // controls.
            const string Url = "/ArkContext.aspx?ToolPaneView=2", Part = "ctl00$ToolPane$ToolPart1$";
            site.Reset("ArkContext", "Command", "$<a=\"1\">", "HideDebug", "True");
            string pane = site.Get(Url).Body;
            // The Command textarea shows the stored setting HTML-encoded.
            Assert.Contains("$&lt;a=&quot;1&quot;&gt;</textarea>", pane);
            Assert.Contains("name=\"" + Part + "ctlHideDebug\" checked=\"checked\"", pane);
            Assert.Contains("<h3>Custom Properties</h3>", pane);

            // Format indents the XML in its box; bad XML gives an alert
            string formatted = site.Submit(Url, pane, "__EVENTTARGET", Part + "ctlXslTransform_Format", Part + "ctlXslTransform", "<a><b>x</b></a>").Body;
            // The XML is re-indented by two spaces and re-encoded in the textarea.
            Assert.Contains("&lt;a&gt;\n  &lt;b&gt;x&lt;/b&gt;\n&lt;/a&gt;</textarea>", formatted);
            string bad = site.Submit(Url, pane, "__EVENTTARGET", Part + "ctlXslTransform_Format", Part + "ctlXslTransform", "<a>").Body;
            Assert.Contains("alert('Unable to format XML. Check the syntax and try again.');", bad);

            // Default Template: an empty stylesheet
            string template = site.Submit(Url, pane, "__EVENTTARGET", Part + "ctlTitleXSL_Default").Body;
            Assert.Contains("&lt;xsl:template match=&#39;/&#39;&gt;&lt;/xsl:template&gt;\n&lt;/xsl:stylesheet&gt;\n</textarea>", template);

            // A null value removes the HideDebug field from the post, as an unchecked box would.
            // "on" checks UseActivationButton, and the Apply field acts as the Apply button.
            Response applied = site.Submit(Url, pane, Part + "ctlXslTransform", Xsl("Applied"), Part + "ctlHideDebug", null,
                Part + "ctlUseActivationButton", "on", "ctl00$ToolPane$Apply", "Apply");
            // Apply answers with a 302 redirect once the settings are stored.
            Assert.Equal(302, applied.Status);
            // Command, which was not changed, is stored again from its textarea as it was.
            Assert.Equal("$<a=\"1\">", site.Setting("ArkContext", "Command"));
            Assert.Equal("False", site.Setting("ArkContext", "HideDebug"));
            Assert.Equal("True", site.Setting("ArkContext", "UseActivationButton"));
            Assert.Contains("Applied", site.Get("/ArkContext.aspx").Body);
        }
    }
}
