/*
 * Builds ASP.NET Web Forms editing UI and models a feed entry that writes itself out as an XML
 * fragment. ArkUI is a single shared helper whose methods append server controls and literal HTML
 * to a container the caller passes in. The toggle links emitted by AddParsedField call script
 * functions that exist only once AddJavaScript has added them to the page. The two click handlers
 * find their text box by cutting the last underscore suffix off the clicked button's ID, so the
 * IDs built in AddParsedField and the handlers must stay in step.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Xsl;
using System.IO;


namespace GalvoRix
{
    /// <summary>
    /// Holds one feed entry's data; GetXML turns it into an item element using the string forms of
    /// the dates.
    /// </summary>
    public class ItemFeedItem
    {

        /// <summary>
        /// Written into the status element by member name.
        /// </summary>
        public enum StatusEnum
        {
             NotStarted, Visited, Completed
        }

        public string URL { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public string Rating { get; set; }
        public DateTime ModifiedDate { get; set; }
        public DateTime VisitedDate { get; set; }
        public StatusEnum Status { get; set; }

        /// <summary>
        /// The getter gives only the long date form, so the time of day is lost in the XML. The
        /// setter never throws: if TryParse fails, d holds DateTime.MinValue, so an unparsable
        /// string resets the date to MinValue.
        /// </summary>
        public string ModifiedDateString
        {
            get
            {
                return ModifiedDate.ToLongDateString();
            }
            set
            {
                DateTime d;
                DateTime.TryParse(value, out d);
                this.ModifiedDate = d;
            }
        }

        /// <summary>
        /// Same round trip as ModifiedDateString, with the same fallback to DateTime.MinValue on
        /// unparsable input.
        /// </summary>
        public string VisitedDateString
        {
            get
            {
                return VisitedDate.ToLongDateString();
            }
            set
            {
                DateTime d;
                DateTime.TryParse(value, out d);
                this.VisitedDate = d;
            }
        }

        /// <summary>
        /// Builds the element by concatenation with CRLF line breaks and fixed indentation. A null
        /// property adds nothing, so it gives an empty element, for example
        /// &lt;rating&gt;&lt;/rating&gt;. Status is added through the enum's ToString without
        /// escaping, giving a name such as Completed.
        /// </summary>
        public string GetXML()
        {
            return "<item>\r\n    <url>" + XmlText(URL) + "</url>\r\n    <caption>" + XmlText(Caption) +
                "</caption>\r\n    <modified>" + XmlText(ModifiedDateString) + "</modified>\r\n    <visited>" + XmlText(VisitedDateString) +
                "</visited>\r\n    <description>" + XmlText(Description) + "</description>\r\n    <rating>" + XmlText(Rating) + 
                "</rating>\r\n    <status>" + Status + "</status>\r\n  </item>";
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with entities, so "A &amp; B"
        /// becomes "A &amp;amp; B". Null is passed through unchanged.
        /// </summary>
        private static string XmlText(string value)
        {
            return value == null ? null : System.Security.SecurityElement.Escape(value);
        }


    }

    /// <summary>
    /// Has no state beyond the shared instance, so every caller gets the same stateless helper.
    /// </summary>
    public class ArkUI
    {

        static ArkUI instance;
        private ArkUI() { }
        public static ArkUI Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ArkUI();
                }
                return instance;
            }
        }


        /// <summary>
        /// ToggleParsedField switches an element between a 20px box with hidden overflow and a
        /// 200px box with scrollbars, and swaps the link's icon to match. ToggleSection expects
        /// elements whose IDs end in _Content and _CollapseImage.
        /// </summary>
        public void AddJavaScript(Panel MainPanel)
        {
            MainPanel.Controls.Add(new LiteralControl(@"
<script language='javascript' type='text/javascript'><!--
function ToggleParsedField(LinkID, ID) {
    if (document.getElementById(ID).style.height != '200px') {
        document.getElementById(ID).style.height = '200px';
        document.getElementById(ID).style.overflowX = 'scroll';
        document.getElementById(ID).style.overflowY = 'scroll';
        document.getElementById(LinkID).innerHTML = ""<img style='border-width: 0px;' src='/_layouts/images/checkin.gif' alt='Show single-line field' />"";
    } else {
        document.getElementById(ID).style.height = '20px';
        document.getElementById(ID).style.overflowX = 'hidden';
        document.getElementById(ID).style.overflowY = 'hidden';
        document.getElementById(LinkID).innerHTML = ""<img style='border-width: 0px;' src='/_layouts/images/checkout.gif' alt='Show multi-line field' />"";
    }
}
function ToggleSection(ID) {
    if (document.getElementById(ID + '_Content').style.display == 'none') {
        document.getElementById(ID + '_Content').style.display = 'block';
        document.getElementById(ID + '_CollapseImage').src = '/_layouts/images/collapseminus.gif';
    } else {
        document.getElementById(ID + '_Content').style.display = 'none';
        document.getElementById(ID + '_CollapseImage').src = '/_layouts/images/collapseplus.gif';
    }
}
--></script>
            "));
        }

        /// <summary>
        /// Adds one item per enum member, using the member name as both text and value, laid out
        /// horizontally under the title.
        /// </summary>
        public RadioButtonList AddRadioList(Control MainPanel, string name, string value, string title, Type list)
        {
            RadioButtonList ret = new RadioButtonList() { ID = name };
            Array eValues = Enum.GetValues(list);
            foreach (object val in eValues)
            { ret.Items.Add(val.ToString()); }
            // value must be a member name, for example "Visited" for StatusEnum.
            ret.SelectedValue = value;
            ret.RepeatDirection = RepeatDirection.Horizontal;
            MainPanel.Controls.Add(new LiteralControl(title + "<br />"));
            MainPanel.Controls.Add(ret);
            MainPanel.Controls.Add(new LiteralControl("<br /><br />"));
            return ret;
        }

        /// <summary>
        /// The title is rendered as the checkbox's own label, followed by a blank line.
        /// </summary>
        public CheckBox AddCheckBox(Control MainPanel, string name, bool value, string title)
        {
            CheckBox ret = new CheckBox() { ID = name, Checked = value, Text = title };
            MainPanel.Controls.Add(ret);
            MainPanel.Controls.Add(new LiteralControl("<br /><br />"));
            return ret;
        }

        /// <summary>
        /// Writes the message and the stack trace, with each newline turned into a &lt;br /&gt;
        /// line break. It goes down at most two levels of InnerException, and a missing inner stack
        /// trace prints as empty.
        /// </summary>
        public void PrintException(Control MainPanel, Exception ex)
        {
            MainPanel.Controls.Add(new LiteralControl("<br /><b>An error occurred:</b><br />" + ex.Message + "<br />" + 
                ex.StackTrace.Replace("\n", "<br />\n")));
            if (ex.InnerException != null)
            {
                MainPanel.Controls.Add(new LiteralControl("<br /><b>Inner Exception:</b><br />" + ex.InnerException.Message + "<br />" +
                    (ex.InnerException.StackTrace ?? "").Replace("\n", "<br />\n")));
                if (ex.InnerException.InnerException != null)
                {
                    MainPanel.Controls.Add(new LiteralControl("<br /><b>Inner Exception (2):</b><br />" + ex.InnerException.InnerException.Message + "<br />" +
                        (ex.InnerException.InnerException.StackTrace ?? "").Replace("\n", "<br />\n")));
                }
            }
        }

        /// <summary>
        /// labels[i] is the text shown for the i-th enum member, in GetValues order, while the
        /// member name stays the submitted value. labels therefore needs at least as many entries
        /// as the enum has members. The list keeps the default vertical layout and is wrapped in a
        /// div with the ID name_Div.
        /// </summary>
        public RadioButtonList AddRadioList(Control MainPanel, string name, string value, string title, Type list, string[] labels)
        {
            RadioButtonList ret = new RadioButtonList() { ID = name };
            Array eValues = Enum.GetValues(list);
            int i = 0;
            foreach (object val in eValues)
            { ret.Items.Add(new ListItem(labels[i], val.ToString())); i++; }
            ret.SelectedValue = value;
            MainPanel.Controls.Add(new LiteralControl("<div id='" + name + "_Div'>" + title + "<br />"));
            MainPanel.Controls.Add(ret);
            MainPanel.Controls.Add(new LiteralControl("<br /></div>"));
            return ret;
        }



        /// <summary>
        /// Produces a titled header row with "Default Template" and "Format" links, then the text
        /// box with a toggle icon beside it. The box starts at 20px with hidden overflow, which
        /// matches the collapsed state ToggleParsedField expects. The box is returned so the caller
        /// can read its Text.
        /// </summary>
        public TextBox AddParsedField(Control MainPanel, string ID, string Title, EventHandler DefaultTemplate)
        {
            TextBox uiXmlTemplate = new TextBox() { TextMode = TextBoxMode.MultiLine, Width = Unit.Pixel(400), 
                Height = Unit.Pixel(20), Wrap = false};
            uiXmlTemplate.ID = ID;
            uiXmlTemplate.Style["display"] = "inline-block";
            uiXmlTemplate.Style["overflow-y"] = "hidden";
            uiXmlTemplate.Style["overflow-x"] = "hidden";
            MainPanel.Controls.Add(new LiteralControl("<div id='" + ID + "_Div'>"));

            MainPanel.Controls.Add(new LiteralControl(@"
                <table width='100%' cellspacing='0' cellpadding='0' border='0'><tr>
                    <td>" + Title + @":</td>
                    <td style='text-align: right; vertical-align: top; padding-right: 18px;'>"));            
            
            LinkButton uiResetTemplate = new LinkButton() { Text = "Default Template" };
            uiResetTemplate.ID = ID + "_Default";
            // With no handler given, the reset link fills the box with the built-in XSLT skeleton
            // from btnDefault_Click.
            if (DefaultTemplate == null)
            {
                uiResetTemplate.Click += new EventHandler(btnDefault_Click);
            }
            else
            {
                uiResetTemplate.Click += DefaultTemplate;
            }
            MainPanel.Controls.Add(uiResetTemplate);
            MainPanel.Controls.Add(new LiteralControl(" | "));
            LinkButton uiFormatTemplate = new LinkButton() { Text = "Format" };
            // The _Format and _Default suffixes are what the click handlers strip off to get back
            // the text box ID.
            uiFormatTemplate.ID = ID + "_Format";
            uiFormatTemplate.Click += new EventHandler(btnFormat_Click);
            MainPanel.Controls.Add(uiFormatTemplate);
            
            MainPanel.Controls.Add(new LiteralControl(@"
                    </td>
                </tr></table>
            "));

            MainPanel.Controls.Add(new LiteralControl(@"
                <table border='0' cellspacing='0' cellpadding='0'><tr><td style='vertical-align: top;'>
            "));
            MainPanel.Controls.Add(uiXmlTemplate);
            // The script call uses the text box's ClientID, because the rendered id can carry
            // naming-container prefixes that differ from the server ID.
            MainPanel.Controls.Add(new LiteralControl(@"
                </td><td style='vertical-align: top;'>
                    <a style='vertical-align: middle; display: inline-block;' id='" + ID + "_Toggle' href='javascript:ToggleParsedField(\"" +
                        ID + "_Toggle\", \"" + uiXmlTemplate.ClientID + "\")'><img style='border-width: 0px;' src='/_layouts/images/checkout.gif' alt='Show multi-line field' /></a>" +
                @"
                </td></tr></table>
            "));
            MainPanel.Controls.Add(new LiteralControl("<br /></div>"));
            return uiXmlTemplate;
        }


        /// <summary>
        /// Re-serializes the box's XML with indentation and writes it back into the same box.
        /// Setting XmlResolver to null stops the load from fetching external resources. Any
        /// failure, including malformed XML, is answered with an alert script written straight into
        /// the response.
        /// </summary>
        public void btnFormat_Click(object sender, EventArgs e)
        {
            try
            {
                string id = ((LinkButton)sender).ID;
                // For example, "Xsl_Format" becomes "Xsl", the ID of the text box created
                // alongside the button.
                id = id.Substring(0, id.LastIndexOf("_"));
                // Looks up the box from the button's parent, the container that both controls were
                // added to.
                TextBox uiXmlTemplate = (TextBox)((LinkButton)sender).Parent.FindControl(id);

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;

                doc.LoadXml(uiXmlTemplate.Text);
                StringWriter sw = new StringWriter();
                XmlTextWriter xtw = new XmlTextWriter(sw);
                xtw.Formatting = Formatting.Indented;


                doc.WriteTo(xtw);
                uiXmlTemplate.Text = sw.ToString();
            }
            catch
            {
                System.Web.HttpContext.Current.Response.Write("<script language='javascript'>alert('Unable to format XML. Check the syntax and try again.');</script>");
            }
        }


        /// <summary>
        /// Replaces the box's text with a minimal XSLT 1.0 stylesheet that has XML output without a
        /// declaration and one empty template for the root. It finds the box the same way
        /// btnFormat_Click does.
        /// </summary>
        public void btnDefault_Click(object sender, EventArgs e)
        {
            try
            {
                string id = ((LinkButton)sender).ID;
                id = id.Substring(0, id.LastIndexOf("_"));
                TextBox uiXmlTemplate = (TextBox)((LinkButton)sender).Parent.FindControl(id);
                uiXmlTemplate.Text = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">\r\n" +
                    "<xsl:output method=\"xml\" omit-xml-declaration=\"yes\" />\r\n<xsl:template match=\"/\">\r\n" +
                    "    <!-- Add Text Here -->\r\n</xsl:template>\r\n</xsl:stylesheet>";
            }
            catch
            {
                System.Web.HttpContext.Current.Response.Write("<script language='javascript'>alert('Unable to set the default value.');</script>");
            }
        }

    }
}
