/*
 * Builds the editing pane for the context web part's settings and writes the edits back.
 * CreateChildControls reads each current value from the selected web part. It lays out labeled
 * multiline boxes and checkboxes through the Create helpers, which append markup and controls to
 * this.Controls in call order. Each XSL box has Format and Default Template link buttons whose IDs
 * are the box's ID plus a suffix, so the shared click handlers find the target box by trimming
 * that suffix. ApplyChanges copies every control's value back onto the same web part.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Xml;
using System.DirectoryServices;
using System.IO;

namespace GalvoRix
{
    /// <summary>
    /// The fields hold the controls built in CreateChildControls so that ApplyChanges can read the
    /// posted values later; they stay null until that method has run.
    /// </summary>
    internal class ArkContextToolPart : ToolPart
    {
        // Text boxes for the controls.
        private TextBox ctlTitleXSL;
        private TextBox ctlPopupTitleXSL;
        private CheckBox ctlUseAsyncPost;
        private CheckBox ctlUseHoverDuringAsync;
        private CheckBox ctlHideDebug;

        private CheckBox ctlUseActivationButton;
        private CheckBox ctlFloaterWhenActivated;

        private TextBox ctlActivationButtonXSL;
        private TextBox ctlCommand;
        private TextBox ctlXslTransform;

        public ArkContextToolPart()
        {
            this.Title = "Ark Context Properties";
        }

        protected override void CreateChildControls()
        {
            // The base controls are added first, so the labeled settings below render after them.
            base.CreateChildControls();

            // Link the controls to the parent web part.
            ArkContextWebPart myWebPart = (ArkContextWebPart)this.ParentToolPane.SelectedWebPart;

            // Add the controls to the tool pane.
            this.Controls.Add(new LiteralControl("<br />"));

            // The order of these calls is the order on the pane, because every helper appends
            // straight to this.Controls.
            this.ctlTitleXSL = CreateXslTextBox("ctlTitleXSL", myWebPart.TitleXSL, "Substitute Title XSL", true);
            this.ctlPopupTitleXSL = CreateXslTextBox("ctlPopupTitleXSL", myWebPart.PopupTitleXSL, "Popup Titlte XSL", true);
            this.ctlUseAsyncPost = CreateCheckbox("ctlUseAsyncPost", myWebPart.UseAsyncPost, "Use Async Post");
            this.ctlUseHoverDuringAsync = CreateCheckbox("ctlUseHoverDuringAsync", myWebPart.UseHoverDuringAsync, "Use Semi-Transparent Hover");
            this.ctlHideDebug = CreateCheckbox("ctlHideDebug", myWebPart.HideDebug, "Hide Debug");
            
            this.ctlUseActivationButton = CreateCheckbox("ctlUseActivationButton", myWebPart.UseActivationButton, "Use Activation Button");
            this.ctlFloaterWhenActivated = CreateCheckbox("ctlFloaterWhenActivated", myWebPart.FloaterWhenActivated, "Use Floater Popup");

            this.ctlActivationButtonXSL = CreateXslTextBox("ctlActivationButtonXSL", myWebPart.ActivationButtonXSL, "Activation Button XSL", true);

            this.ctlCommand = CreateXslTextBox("ctlCommand", myWebPart.Command, "Environment Settings (command)", true);
            this.ctlXslTransform = CreateXslTextBox("ctlXslTransform", myWebPart.XslTransform, "Root Transformation", true);
        }

        /// <summary>
        /// Create a new multiline text box.
        /// </summary>
        protected TextBox CreateXslTextBox(string name, string value, string title, bool allowFormat)
        {
            // A one-row table puts the title on the left and, when formatting is allowed, the link
            // buttons on the right.
            this.Controls.Add(new LiteralControl("<table border='0' cellspacing='0' cellpadding='0' width='100%'><tr><td>"));
            this.Controls.Add(new LiteralControl(title + "<br />"));
            this.Controls.Add(new LiteralControl("</td>"));
            if (allowFormat)
            {
                this.Controls.Add(new LiteralControl("<td style='text-align: right; padding-right: 10px;'>"));

                // The suffix after the last underscore is what the click handlers strip to find
                // this box; for example, "ctlCommand_Format" leads back to "ctlCommand".
                LinkButton btnFmt = new LinkButton() { Text = "Format", ID = name + "_Format" }; btnFmt.Click += new EventHandler(btnFormat_Click);
                this.Controls.Add(btnFmt);

                this.Controls.Add(new LiteralControl(" | "));

                LinkButton btnSet = new LinkButton() { Text = "Default Template", ID = name + "_Default" }; btnSet.Click += new EventHandler(btnDefault_Click);
                this.Controls.Add(btnSet);

                this.Controls.Add(new LiteralControl("</td>"));
            }
            this.Controls.Add(new LiteralControl("</tr></table>"));
            // The box's ID is the bare name, so FindControl(name) in the handlers returns it, and
            // ASP.NET restores its posted text on postback by that ID.
            TextBox textbox = new TextBox();
            textbox.TextMode = TextBoxMode.MultiLine;
            textbox.ID = name;
            textbox.Width = Unit.Pixel(400);
            textbox.Height = Unit.Pixel(200);
            textbox.Text = value;
            textbox.Wrap = false;
            this.Controls.Add(textbox);
            this.Controls.Add(new LiteralControl("<br /><br />"));
            return textbox;
        }

        /// <summary>
        /// Create a new single-line text box.
        /// </summary>
        protected TextBox CreateTextBox(string name, string value, string title)
        {
            this.Controls.Add(new LiteralControl(title + "<br />"));
            TextBox textbox = new TextBox();
            textbox.ID = name;
            textbox.Width = Unit.Pixel(400);
            textbox.Text = value;
            textbox.Wrap = false;
            this.Controls.Add(textbox);
            this.Controls.Add(new LiteralControl("<br /><br />"));
            return textbox;
        }

        /// <summary>
        /// Format the contents of the textbox as xml.
        /// </summary>
        void btnFormat_Click(object sender, EventArgs e)
        {
            try
            {
                string name = ((LinkButton)sender).ID;
                // The text after the last underscore is cut off, so "ctlTitleXSL_Default" becomes
                // "ctlTitleXSL"; an underscore inside the name itself survives because only the
                // last one is used.
                name = name.Substring(0, name.LastIndexOf("_"));

                // Locate the form control from its name.
                TextBox textCtl = (TextBox)this.FindControl(name);

                // Load and format the xml.
                XmlDocument xml = new XmlDocument();
                // LoadXml throws on empty or malformed text, and the catch below handles it; the
                // text is rewritten only after the whole document has parsed.
                xml.LoadXml(textCtl.Text);
                StringWriter sw = new StringWriter();
                XmlTextWriter xtw = new XmlTextWriter(sw);
                // Indented output puts each element on its own line, and the result replaces the
                // box's text.
                xtw.Formatting = Formatting.Indented;
                xml.WriteTo(xtw);
                textCtl.Text = sw.ToString();
            }
            catch
            {
                // On any failure, including a box that cannot be found, the text stays as it was
                // and a script that raises a browser alert is appended to the pane.
                this.Controls.Add(new LiteralControl("<script language='javascript'>alert('Unable to format XML. Check the syntax and try again.');</script>"));
            }
        }

        /// <summary>
        /// Supply default XML.
        /// </summary>
        void btnDefault_Click(object sender, EventArgs e)
        {
            // The box is found in the same way as in btnFormat_Click, by trimming the suffix after
            // the last underscore from the button's ID.
            string name = ((LinkButton)sender).ID;
            name = name.Substring(0, name.LastIndexOf("_"));

            // Locate the form control from its name.
            TextBox textCtl = (TextBox)this.FindControl(name);

            // Only an exact ID match gets the table stylesheet. That stylesheet builds a header
            // row from the first row's visible fields, leaving out the listed system titles, and
            // then one row for each record. Every other box gets the empty root template. In both
            // cases the current text is overwritten.
            if (textCtl.ID == "ctlDisplayXSL")
            {
                textCtl.Text = @"<?xml version='1.0' encoding='iso-8859-1'?>
<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
  <xsl:output method='html' omit-xml-declaration='yes' indent='no'/>
  <xsl:template match='/rowset'>
    <table>
      <tr>
        <xsl:for-each select='row[1]/fields/field[@hidden=""False"" and @title != ""ID"" and @title != ""Modified"" and @title != ""Created"" and @title != ""Modified By"" and @title != ""Created By"" and @title != ""Version"" and @title != ""Attachments"" and @title != ""Edit"" and @title != ""Title"" and @title != ""Content Type"" and @title != ""Type""]'>
          <th>
            <xsl:value-of select='@title'/>
          </th>
        </xsl:for-each>
      </tr>
      <xsl:for-each select='row'>
        <tr>
          <xsl:for-each select='fields/field[@hidden=""False"" and @title != ""ID"" and @title != ""Modified"" and @title != ""Created"" and @title != ""Modified By"" and @title != ""Created By"" and @title != ""Version"" and @title != ""Attachments"" and @title != ""Edit"" and @title != ""Title"" and @title != ""Content Type"" and @title != ""Type""]'>
            <td>
              <xsl:value-of select='.' />
            </td>
          </xsl:for-each>
        </tr>
      </xsl:for-each>
    </table>
    <!--<xsl:copy-of select='.' />-->
  </xsl:template>
</xsl:stylesheet>";
            }
            else
            {
                // The root template has no body, so the transform produces no output until it is
                // edited.
                textCtl.Text = @"<?xml version='1.0' encoding='iso-8859-1'?>
<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
  <xsl:output method='html' omit-xml-declaration='yes' indent='no'/>
  <xsl:template match='/'></xsl:template>
</xsl:stylesheet>
";
            }
        }

        /// <summary>
        /// Add a checkbox with as a label to the Web Part.
        /// </summary>
        protected CheckBox CreateCheckbox(string name, bool value, string title)
        {
            CheckBox checkbox = new CheckBox();
            checkbox.ID = name;
            // The checkbox starts from the web part's stored value, and its Text acts as the label
            // beside it.
            checkbox.Checked = value;
            checkbox.Text = title;
            this.Controls.Add(checkbox);
            this.Controls.Add(new LiteralControl("<br /><br />"));
            return checkbox;
        }

        /// <summary>
        /// Add a radio button list with a label to the Web Part.        
        /// </summary>
        protected RadioButtonList CreateRadioList(string name, string value, string title, Type list)
        {
            RadioButtonList radioList = new RadioButtonList();
            radioList.ID = name;
            // Every enum member's name becomes one item, and that name is used as both the text
            // and the value.
            Array values = Enum.GetValues(list);
            foreach (object o in values)
                radioList.Items.Add(o.ToString());
            // The value must be one of those names, which is why callers pass the enum's
            // ToString().
            radioList.SelectedValue = value;
            radioList.RepeatDirection = RepeatDirection.Horizontal;
            this.Controls.Add(new LiteralControl(title + "<br />"));
            this.Controls.Add(radioList);
            this.Controls.Add(new LiteralControl("<br /><br />"));
            return radioList;
        }

        /// <summary>
        /// Apply any changes to the Web Part.        
        /// </summary>
        public override void ApplyChanges()
        {
            // Base processing runs before the values are copied onto the selected web part.
            base.ApplyChanges();
            ArkContextWebPart myWebPart = (ArkContextWebPart)this.ParentToolPane.SelectedWebPart;
            // The text is stored exactly as typed; nothing here checks that the XSL parses.
            myWebPart.TitleXSL = this.ctlTitleXSL.Text;
            myWebPart.PopupTitleXSL = this.ctlPopupTitleXSL.Text;
            myWebPart.UseAsyncPost = this.ctlUseAsyncPost.Checked;
            myWebPart.UseHoverDuringAsync = this.ctlUseHoverDuringAsync.Checked;
            myWebPart.HideDebug = this.ctlHideDebug.Checked;

            myWebPart.UseActivationButton = this.ctlUseActivationButton.Checked;
            myWebPart.FloaterWhenActivated = this.ctlFloaterWhenActivated.Checked;

            myWebPart.ActivationButtonXSL = this.ctlActivationButtonXSL.Text;

            myWebPart.Command = this.ctlCommand.Text;
            myWebPart.XslTransform = this.ctlXslTransform.Text;
        }
    }
}
