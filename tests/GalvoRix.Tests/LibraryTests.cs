/*
 * Exercises library pieces directly, without the hosted site. These are ArkUI's builders for
 * settings controls, its exception printer, ItemFeedItem's XML, and LicenseManager's keys in the
 * registry. Built panels are inspected through the text of their literal controls. Link clicks are
 * simulated by invoking LinkButton's protected OnClick through reflection, because no postback
 * runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.Win32;
using Xunit;

namespace GalvoRix.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// An enum whose member names become radio items, in declaration order.
        /// </summary>
        public enum Choice
        {
            First, Second,
        }

        /// <summary>
        /// Joins the text of the LiteralControl children only; the panel's other controls are
        /// skipped.
        /// </summary>
        private static string Text(Control panel)
        {
            return string.Concat(panel.Controls.OfType<LiteralControl>().Select(l => l.Text));
        }

        private static void Click(Control part, string id)
        {
            // OnClick is protected, so it is invoked through reflection. It raises the Click
            // handlers that ArkUI wired to the link with that id.
            typeof(LinkButton).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(part.FindControl(id), new object[] { EventArgs.Empty });
        }

        [Fact]
        public void ArkUIControls()
        {
            Panel panel = new Panel();
            // AddJavaScript adds the script that defines ToggleParsedField.
            ArkUI.Instance.AddJavaScript(panel);
            // With no labels, each item's text and value are both the enum name, and "Second" is
            // selected.
            RadioButtonList plain = ArkUI.Instance.AddRadioList(panel, "plain", "Second", "Plain", typeof(Choice));
            // Labels give the item texts in order, while the values stay the enum names.
            RadioButtonList labelled = ArkUI.Instance.AddRadioList(panel, "labelled", "First", "Labelled", typeof(Choice), new[] { "One", "Two" });
            CheckBox box = ArkUI.Instance.AddCheckBox(panel, "box", true, "Box");

            Assert.Equal(new[] { "First=First", "Second=Second" }, plain.Items.Cast<ListItem>().Select(i => i.Text + "=" + i.Value));
            Assert.Equal("Second", plain.SelectedValue);
            Assert.Equal(RepeatDirection.Horizontal, plain.RepeatDirection);
            Assert.Equal(new[] { "One=First", "Two=Second" }, labelled.Items.Cast<ListItem>().Select(i => i.Text + "=" + i.Value));
            Assert.Equal("First", labelled.SelectedValue);
            Assert.True(box.Checked);
            Assert.Equal("Box", box.Text);
            Assert.Contains("function ToggleParsedField(LinkID, ID)", Text(panel));
            Assert.Contains("Plain<br />", Text(panel));
            Assert.Contains("<div id='labelled_Div'>Labelled<br />", Text(panel));
        }

        [Fact]
        public void ParsedFieldFormatsAndSetsItsDefault()
        {
            ToolPart part = new ToolPart();
            // A null handler makes Default Template use the built-in template.
            TextBox xml = ArkUI.Instance.AddParsedField(part, "xml", "Template", null);
            // The part's text calls ToggleParsedField with the toggle link's id and the text box's
            // client id.
            Assert.Contains("ToggleParsedField(\"xml_Toggle\", \"" + xml.ClientID + "\")", Text(part));

            Click(part, "xml_Default");
            Assert.Contains("<!-- Add Text Here -->", xml.Text);
            xml.Text = "<a><b/></a>";
            Click(part, "xml_Format");
            // Format indents child elements by two spaces. Carriage returns are removed so the
            // check holds whatever the platform's line ending is.
            Assert.Equal("<a>\n  <b />\n</a>", xml.Text.Replace("\r", ""));

            // bad XML: an alert in the response, the text stays
            StringWriter response = new StringWriter();
            // The format error alert is written to the current response, so a context is set up
            // whose response goes into a StringWriter.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(response));
            xml.Text = "<a>";
            Click(part, "xml_Format");
            // The response is flushed so the alert reaches the writer before it is read.
            HttpContext.Current.Response.Flush();
            Assert.Contains("alert('Unable to format XML.", response.ToString());
            Assert.Equal("<a>", xml.Text);
            // The context is cleared so later tests don't see this fake request.
            HttpContext.Current = null;

            // a caller's own Default Template handler replaces the built-in one
            bool called = false;
            // A handler passed in replaces the built-in one. The flag is set, and the box stays
            // empty.
            TextBox other = ArkUI.Instance.AddParsedField(part, "other", "Other", (sender, e) => called = true);
            Click(part, "other_Default");
            Assert.True(called);
            Assert.Equal("", other.Text);
        }

        [Fact]
        public void PrintExceptionShowsTwoLevelsOfInnerExceptions()
        {
            // Builds a chain four exceptions deep: first wraps second, which wraps third, which
            // wraps fourth.
            Exception error = null;
            try
            {
                try
                {
                    try
                    {
                        try { throw new Exception("fourth"); }
                        catch (Exception e) { throw new Exception("third", e); }
                    }
                    catch (Exception e) { throw new Exception("second", e); }
                }
                catch (Exception e) { throw new Exception("first", e); }
            }
            catch (Exception e) { error = e; }
            Panel panel = new Panel();
            ArkUI.Instance.PrintException(panel, error);
            string text = Text(panel);
            Assert.Contains("<b>An error occurred:</b><br />first<br />", text);
            Assert.Contains("<b>Inner Exception:</b><br />second<br />", text);
            Assert.Contains("<b>Inner Exception (2):</b><br />third<br />", text);
            // Only the outer message and two levels of inner exceptions are printed; the fourth is
            // dropped.
            Assert.DoesNotContain("fourth", text);
        }

        [Fact]
        public void ItemFeedItemXmlEscapesFreeText()
        {
            // The URL carries an ampersand and the caption carries markup and quotes. Parsing the
            // XML back proves both were escaped.
            ItemFeedItem item = new ItemFeedItem() { URL = "http://x/?a=1&b=2", Caption = "<b>'Caption'</b>", Status = ItemFeedItem.StatusEnum.Visited };
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(item.GetXML());
            Assert.Equal("http://x/?a=1&b=2", xml.SelectSingleNode("/item/url").InnerText);
            Assert.Equal("<b>'Caption'</b>", xml.SelectSingleNode("/item/caption").InnerText);
            // An unset description still gives an empty description element.
            Assert.Equal("", xml.SelectSingleNode("/item/description").InnerText);
            // The status is written as the enum member's name.
            Assert.Equal("Visited", xml.SelectSingleNode("/item/status").InnerText);
        }

        [Fact]
        public void LicenseKeyCalls()
        {
            // the tests' own registry is this process's too
            Assert.NotNull(TestSite.Shared);
            // The trial key checked below is present in the registry that the shared site's
            // constructor pointed the process at.
            LicenseManager licences = LicenseManager.Instance;
            Assert.True(licences.ValidateKey("ActiveColPack"));
            LicenseManager.LicenseKey trial = licences.GetKeys().Cast<LicenseManager.LicenseKey>().Single(k => k.Product == "ActiveColPack");
            // The trial expires 30 days from today, shown as yyyy-MM-dd.
            Assert.Equal("ActiveColPack (expires on " + DateTime.Now.AddDays(30).ToString("yyyy-MM-dd") + ")", trial.DisplayName);
            Assert.Equal("VALID", trial.DisplayStatus);
            Assert.Equal("Trial License", trial.DisplayType);
            Assert.Equal("Active Column Pack", trial.DisplayProduct);

            RegistryKey stored = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GalvoRix.com\\SharePoint Add-Ons\\License");
            // At least one stored value under the License key parses to the trial product's key.
            Assert.Contains(stored.GetValueNames(), name => licences.GetKey((string)stored.GetValue(name)).Product == "ActiveColPack");

            // a value that is no key takes the next name and is left out of the keys
            int keys = licences.GetKeys().Count;
            string next = licences.GetNextLicenseName();
            licences.SaveLicenseKey("not a key");
            Assert.Equal("not a key", stored.GetValue(next));
            Assert.NotEqual(next, licences.GetNextLicenseName());
            licences.LoadKeys();
            Assert.Equal(keys, licences.GetKeys().Count);
        }
    }
}
