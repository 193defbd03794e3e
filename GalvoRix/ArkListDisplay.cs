/*
 * Reads items from a SharePoint list and renders them as HTML through XSL, with a tool part for
 * editing its settings. The tool part fills one text box per setting from the selected web part
 * and, in ApplyChanges, copies each box's text back to the matching property. When the web part
 * creates its controls, it passes its XSL settings through its ark member to get the list name, a
 * record limit, a CAML query and view attributes. It then builds a rowset XML of rows and fields,
 * adding linked blocks for the URL and username fields, and transforms it with the display or
 * export XSL. Render sends the result either in place or as an HTML attachment.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;


namespace GalvoRix
{
    /// <summary>
    /// Edits the ten string settings of the ArkListDisplayWebPart that the tool pane has selected.
    /// </summary>
    internal class ArkListDisplayToolPart : ArkContextToolPart
    {
        public ArkListDisplayToolPart() : base() { this.Title = "Ark List Display Properties"; }

        /// <summary>
        /// These boxes are created in CreateChildControls and read in ApplyChanges, so ApplyChanges
        /// needs CreateChildControls to have run first or these fields are still null.
        /// </summary>
        TextBox ctlListNameXSL;
        TextBox ctlCAMLQueryXSL;
        TextBox ctlDisplayXSL;

        TextBox ctlMaxRecordsXSL;

        TextBox ctlUrlFields;
        TextBox ctlUsernameFields;
        TextBox ctlCDataFields;

        TextBox ctlExportID;
        TextBox ctlExportXSL;

        TextBox ctlViewAttrXSL;

        protected override void CreateChildControls()
        {
            // The cast throws InvalidCastException if the pane's selected part is not an
            // ArkListDisplayWebPart.
            ArkListDisplayWebPart part = (ArkListDisplayWebPart)this.ParentToolPane.SelectedWebPart;

            this.Controls.Add(new LiteralControl("<br />"));

            // Each box starts with the part's stored value, so the pane shows the current setting
            // rather than a blank.
            ctlListNameXSL          = CreateXslTextBox("ctlListNameXSL", part.ListNameXSL, "List Name XSL", true);
            ctlCAMLQueryXSL         = CreateXslTextBox("ctlCAMLQueryXSL", part.CAMLQueryXSL, "CAML Query XSL", true);
            ctlViewAttrXSL          = CreateXslTextBox("ctlViewAttrXSL", part.ViewAttrXSL, "View Attributes XSL", true);

            ctlDisplayXSL           = CreateXslTextBox("ctlDisplayXSL", part.DisplayXSL, "Display XSL", true);
                                    
            ctlMaxRecordsXSL        = CreateXslTextBox("ctlMaxRecordsXSL", part.MaxRecordsXSL, "Max Records XSL", true);

            // The three field-list boxes pass false as the last argument, while the XSL boxes pass
            // true.
            ctlUrlFields            = CreateXslTextBox("ctlUrlFields", part.UrlFields, "URL Fields (semicolor-delimited)", false);
            ctlCDataFields          = CreateXslTextBox("ctlCDataFields", part.CDataFields, "CDATA Fields (semicolor-delimited)", false);
            ctlUsernameFields       = CreateXslTextBox("ctlUsernameFields", part.UsernameFields, "Username Fields (semicolor-delimited)", false);

            // ExportID is a plain identifier compared with the export query-string value, so it
            // uses CreateTextBox rather than the XSL variant.
            ctlExportID             = CreateTextBox("ctlExportID", part.ExportID, "Export ID");
            ctlExportXSL            = CreateXslTextBox("ctlExportXSL", part.ExportXSL, "Export XSL", true);

            ctlUrlFields.Wrap = true;
        }

        /// <summary>
        /// Text is copied as it is, so clearing a box stores "" rather than null. The web part
        /// treats "" like null for the list name, export and record-limit checks.
        /// </summary>
        public override void ApplyChanges()
        {
            ArkListDisplayWebPart part = (ArkListDisplayWebPart)this.ParentToolPane.SelectedWebPart;

            part.ListNameXSL        = ctlListNameXSL.Text;
            part.CAMLQueryXSL       = ctlCAMLQueryXSL.Text;

            part.DisplayXSL         = ctlDisplayXSL.Text;

            part.MaxRecordsXSL      = ctlMaxRecordsXSL.Text;

            // An empty field list splits into one empty entry, which matches no field that has a
            // non-empty internal name.
            part.UrlFields          = ctlUrlFields.Text;
            part.CDataFields        = ctlCDataFields.Text;
            part.UsernameFields     = ctlUsernameFields.Text;

            part.ExportID           = ctlExportID.Text;
            part.ExportXSL          = ctlExportXSL.Text;

            part.ViewAttrXSL        = ctlViewAttrXSL.Text;
        }
    }

    public class ArkListDisplayWebPart : ArkContextWebPart
    {
        /// <summary>
        /// Default stylesheet: a header row from the first row's visible fields, minus a fixed set
        /// of system titles, then one table row per row element, filtered the same way. With no
        /// rows the header is empty. It compares the hidden attribute with the text "False", which
        /// is how a bool is written into the rowset.
        /// </summary>
        public const string DEFAULT_DISPLAYXSL =
            "<?xml version='1.0' encoding='iso-8859-1'?>\r\n" +
            "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>\r\n" +
            "  <xsl:output method='html' omit-xml-declaration='yes' indent='no'/>\r\n" +
            "  <xsl:template match='/rowset'>\r\n" +
            "    <table>\r\n" +
            "      <tr>\r\n" +
            "        <xsl:for-each select='row[1]/fields/field[@hidden=\"False\" and @title != \"ID\" and @title != \"Modified\" and @title != \"Created\" and @title != \"Modified By\" and @title != \"Created By\" and @title != \"Version\" and @title != \"Attachments\" and @title != \"Edit\" and @title != \"Title\" and @title != \"Content Type\" and @title != \"Type\"]'>\r\n" +
            "          <th>\r\n" +
            "            <xsl:value-of select='@title'/>\r\n" +
            "          </th>\r\n" +
            "        </xsl:for-each>\r\n" +
            "      </tr>\r\n" +
            "      <xsl:for-each select='row'>\r\n" +
            "        <tr>\r\n" +
            "          <xsl:for-each select='fields/field[@hidden=\"False\" and @title != \"ID\" and @title != \"Modified\" and @title != \"Created\" and @title != \"Modified By\" and @title != \"Created By\" and @title != \"Version\" and @title != \"Attachments\" and @title != \"Edit\" and @title != \"Title\" and @title != \"Content Type\" and @title != \"Type\"]'>\r\n" +
            "            <td>\r\n" +
            "              <xsl:value-of select='.' />\r\n" +
            "            </td>\r\n" +
            "          </xsl:for-each>\r\n" +
            "        </tr>\r\n" +
            "      </xsl:for-each>\r\n" +
            "    </table>\r\n" +
            "    <!--<xsl:copy-of select='.' />-->\r\n" +
            "  </xsl:template>\r\n" +
            "</xsl:stylesheet>";

        public ArkListDisplayWebPart(): base() { }

        /// <summary>
        /// Shared storage gives every user of the page the same value. The text is passed to
        /// ark.ProcessVariables, and the result is used as the list title in Lists[...].
        /// </summary>
        [Category("Ark List Display")]
        [DefaultValue(NullXSL)]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("List Name XSL"), Description("XSL to determine the name of the list")]
        [Browsable(true)]
        public string ListNameXSL { get; set; }

        /// <summary>
        /// A null value becomes "" before ark.GetTransformedRoot, and the result becomes
        /// SPQuery.Query.
        /// </summary>
        [Category("Ark List Display")]
        [DefaultValue(NullXSL)]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("CAML Query XSL"), Description("XSL to determine the CAML to query the list")]
        [Browsable(true)]
        public string CAMLQueryXSL { get; set; }


        [Category("Ark List Display")]
        [DefaultValue(NullXSL)]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Display XSL"), Description("XSL that should be applied to the rowset XML to genereate HTML")]
        [Browsable(true)]
        public string DisplayXSL { get; set; }


        /// <summary>
        /// A null value becomes "" before ark.GetTransformedRoot, and the result becomes
        /// SPQuery.ViewAttributes.
        /// </summary>
        [Category("Ark List Display")]
        [DefaultValue(NullXSL)]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("View Attributes XSL"), Description("")]
        [Browsable(true)]
        public string ViewAttrXSL { get; set; }


        /// <summary>
        /// The result of ark.GetTransformedRoot is read with Convert.ToInt32. 0 means no limit, and
        /// a negative number yields no rows.
        /// </summary>
        [Category("Ark List Display")]
        [DefaultValue(NullXSL)]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Max Records XSL"), Description("XSL to determine the maximum number of records")]
        [Browsable(true)]
        public string MaxRecordsXSL { get; set; }

        /// <summary>
        /// Semicolon-separated internal names. Each matching field's value is passed to
        /// ark.GetListItem, and that item's fields are added in a linked block.
        /// </summary>
        [Category("Ark List Display")]
        [DefaultValue(NullXSL)]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("URL Fields (semicolor-delimited)"), Description("List of fields that should be parsed as URLs")]
        [Browsable(true)]
        public string UrlFields { get; set; }

        /// <summary>
        /// Internal names whose values are wrapped in CDATA instead of having &amp; escaped.
        /// </summary>
        [Category("Ark List Display")]
        [DefaultValue(NullXSL)]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("CData Fields (semicolor-delimited)"), Description("List of fields that should enclosed in CDATA")]
        [Browsable(true)]
        public string CDataFields { get; set; }

        /// <summary>
        /// Internal names whose values are passed to ark.GetUserItem, and that item's fields are
        /// added in a linked block.
        /// </summary>
        [Category("Ark List Display")]
        [DefaultValue(NullXSL)]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Username Fields (semicolor-delimited)"), Description("List of fields that should be parsed as usernames")]
        [Browsable(true)]
        public string UsernameFields { get; set; }


        /// <summary>
        /// Replaces DisplayXSL only when the request's export parameter equals a non-empty
        /// ExportID.
        /// </summary>
        [Category("Ark List Display")]
        [DefaultValue(NullXSL)]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Export XSL"), Description("XSL that should be used for exporting the data")]
        [Browsable(true)]
        public string ExportXSL { get; set; }

        [Category("Ark List Display")]
        [DefaultValue(NullXSL)]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Export ID"), Description("This ID should be used as follows to export the data: page.aspx?export=ID")]
        [Browsable(true)]
        public string ExportID { get; set; }

        /// <summary>
        /// Builds the output in CreateChildControls, so Render only has to write controls that
        /// already exist.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // Without a list name that resolves to a non-empty string, the part adds nothing and
            // returns.
            if (ListNameXSL == null || ListNameXSL == "" || ark.ProcessVariables(ListNameXSL) == null || ark.ProcessVariables(ListNameXSL) == "")
                return;

            string displayXSL;

            // A matching export request with an empty ExportXSL falls back to DisplayXSL. Render
            // still treats the request as an export.
            if (ExportID != null && ExportID != "" && Page.Request.QueryString["export"] == ExportID && ExportXSL != null && ExportXSL != "")
                displayXSL = ExportXSL;
            else
                displayXSL = DisplayXSL;

            if (displayXSL == null || displayXSL == "")
                return;

            // Every failure below, including a bad limit, list name or query, goes to ProcessError
            // instead of ending the page.
            try
            {
                int maxRecords = 0;

                // A result that is not numeric makes Convert.ToInt32 throw a FormatException,
                // which is caught below.
                if (MaxRecordsXSL != null && MaxRecordsXSL != "")
                    maxRecords = Convert.ToInt32(ark.GetTransformedRoot(MaxRecordsXSL));
                
                string listName = ark.ProcessVariables(ListNameXSL);

                SPList list = SPContext.Current.Web.Lists[listName];

                if(list == null)
                    throw new Exception("Unable to determine list. Check the name.");

                SPQuery query = new SPQuery();
                query.Query = ark.GetTransformedRoot(CAMLQueryXSL == null ? "" : CAMLQueryXSL);
                query.ViewAttributes = ark.GetTransformedRoot(ViewAttrXSL == null ? "" : ViewAttrXSL);
                SPListItemCollection items = list.GetItems(query);

                if (items == null)
                    throw new Exception("Unable to select items. Check the query.");

                // Resulting shape: rowset > row > fields > field with title, internalName and
                // hidden attributes. Any linked blocks sit inside fields, right after the field
                // they belong to.
                StringBuilder xml = new StringBuilder();
                xml.Append("<rowset>\n");

                List<string> urlFields = null;
                List<string> cdataFields = null;
                List<string> usernameFields = null;
                // The split is on ';' with no trimming, and Contains is case-sensitive. For
                // example, "A; B" gives "A" and " B", so a field named B does not match.
                if (UrlFields != null)
                    urlFields = new List<string>(UrlFields.Split(';'));
                if (CDataFields != null)
                    cdataFields = new List<string>(CDataFields.Split(';'));
                if (UsernameFields != null)
                    usernameFields = new List<string>(UsernameFields.Split(';'));

                // The loop stops at whichever limit comes first. With maxRecords 5 and 3 items it
                // reads items 0 to 2, and with maxRecords 2 and 10 items it reads items 0 and 1.
                for (int x = 0; ((maxRecords == 0 || x <= (maxRecords - 1)) && (x <= (items.Count - 1))); x++)
                {
                    string value;
                    SPListItem item = items[x];
                    xml.Append("  <row><fields>\n");

                    // Every field of the item is written, hidden ones included. field.Hidden
                    // becomes "True" or "False", so the XSL can filter on it.
                    foreach (SPField field in item.Fields)
                    {
                        // The URL and username lookups below receive the value itself.
                        value = Convert.ToString(item[field.Id]);

                        // A CDATA field's value is wrapped as it is. In any other value only & is
                        // escaped, so the value goes into the XML as markup.
                        xml.Append("    <field title='" + System.Security.SecurityElement.Escape(field.Title) + "' internalName='" + field.InternalName + "' hidden='" + field.Hidden + "'>" + (cdataFields != null && cdataFields.Contains(field.InternalName) ? "<![CDATA[" + value + "]]>" : value.Replace("&", "&amp;")) + "</field>\n");

                        // If the lookup or the field loop throws, the empty catch drops this
                        // linked block and moves on to the next field.
                        if (urlFields != null && urlFields.Contains(field.InternalName))
                        {
                            try
                            {
                                SPListItem linkedItem = ark.GetListItem(value);

                                xml.Append("    <linked title='" + System.Security.SecurityElement.Escape(field.Title) + "' internalName='" + field.InternalName + "' hidden='" + field.Hidden + "'>\n");
                                foreach (SPField linkedField in linkedItem.Fields)
                                {
                                    xml.Append("      <field title='" + System.Security.SecurityElement.Escape(linkedField.Title) + "' internalName='" + linkedField.InternalName + "' hidden='" + linkedField.Hidden + "'>" + Convert.ToString(linkedItem[linkedField.Id]).Replace("&", "&amp;") + "</field>\n");
                                }
                                xml.Append("    </linked>\n");
                            }
                            catch { }
                        }


                        // A field named in both lists gets two linked blocks, the URL one first.
                        if (usernameFields != null && usernameFields.Contains(field.InternalName))
                        {
                            try
                            {
                                SPListItem linkedItem = ark.GetUserItem(value);

                                xml.Append("    <linked title='" + System.Security.SecurityElement.Escape(field.Title) + "' internalName='" + field.InternalName + "' hidden='" + field.Hidden + "'>\n");
                                foreach (SPField linkedField in linkedItem.Fields)
                                {
                                    xml.Append("      <field title='" + System.Security.SecurityElement.Escape(linkedField.Title) + "' internalName='" + linkedField.InternalName + "' hidden='" + linkedField.Hidden + "'>" + Convert.ToString(linkedItem[linkedField.Id]).Replace("&", "&amp;") + "</field>\n");
                                }
                                xml.Append("    </linked>\n");
                            }
                            catch { }
                        }
                    }

                    xml.Append("</fields></row>\n");
                }

                xml.Append("</rowset>");

                // The transformed HTML is added to ArkControls as a single literal.
                ArkControls.Add(new LiteralControl(ark.Transform(xml.ToString(), displayXSL)));
            }
            catch (Exception ex)
            {
                ProcessError(ex);
            }
        }

        /// <summary>
        /// Replaces the third slot of the base array, so the base must return at least three tool
        /// parts.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            ToolPart[] toolparts = base.GetToolParts();
            toolparts[2] = new ArkListDisplayToolPart();
            return toolparts;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Export mode applies only when ExportID is non-empty and equals the export
            // query-string value.
            if (ExportID != null && ExportID != "" && Page.Request.QueryString["export"] == ExportID)
            {
                // With format=PDF, in any letter case, this part writes nothing at all.
                if (Page.Request.QueryString["format"] != null && Page.Request.QueryString["format"].ToUpper() == "PDF")
                {
                    return;
                }

                // The file name is ExportID plus ".html". Clear drops page output buffered so far,
                // so the attachment holds only this part's rendering.
                Page.Response.AddHeader("Content-Disposition", "attachment; filename=" + ExportID + ".html");
                Page.Response.Clear();

                base.Render(writer);

                // Ending the response stops the rest of the page from being written after the
                // export.
                Page.Response.End();
            }
            else
            {
                base.Render(writer);
            }
        }
    }
}
