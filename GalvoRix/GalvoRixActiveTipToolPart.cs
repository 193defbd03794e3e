/*
 * Builds the editing panel for the tip web part and writes the chosen settings back onto it.
 * CreateChildControls reads the current values through MyWebPart. It adds radio lists for the data
 * source and the refresh mode, text boxes for the image and RSS addresses, and a list picker with
 * three field drop-downs, then emits a script that shows only the connection section for the
 * chosen source. Picking a list posts back and refills the field drop-downs through
 * PopulateSPFields. ApplyChanges copies each control's value onto the web part's properties, so it
 * depends on CreateChildControls having built the controls first.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace GalvoRix
{
    internal class GalvoRixActiveTipToolPart : ToolPart
    {
        /// <summary>
        /// The controls are kept as fields so that ApplyChanges and PopulateSPFields can reach what
        /// CreateChildControls built.
        /// </summary>
        protected RadioButtonList ctlDataSource;
        protected RadioButtonList ctlShowNewTip;
        protected ListBox ctlSPListName;
        protected DropDownList ctlTipTitleField;
        protected DropDownList ctlTipTextField;
        protected DropDownList ctlTipLinkField;
        protected TextBox ctlRSSURL;
        protected TextBox ctlImageURL;

        public GalvoRixActiveTipToolPart()
        {
            this.Title = "GalvoRix.com Active Tip Web Part";
        }


        /// <summary>
        /// Casts the web part the tool pane is editing; if the pane holds any other web part type,
        /// the cast throws InvalidCastException.
        /// </summary>
        protected GalvoRixActiveTipWebPart MyWebPart
        {
            get
            {
                return (GalvoRixActiveTipWebPart)ParentToolPane.SelectedWebPart;
            }
        }

        
        protected override void CreateChildControls()
        {
            try
            {
                // prepare html elements
                base.CreateChildControls();
                ArkUI.Instance.AddJavaScript(this);

                // add configuration radio button controls
                ctlDataSource = ArkUI.Instance.AddRadioList(this, "ctlDataSource", MyWebPart.DataSource.ToString(), "Data Source", typeof(GalvoRixActiveTipWebPart.DataSourceEnum), new string[] { "SharePoint List", "RSS" });
                // Each item's value goes to OnClickDataSource, which compares it with 'RSS' and
                // 'SPList'. ApplyChanges later runs the selected value through Enum.Parse, so the
                // item values have to be the DataSourceEnum member names.
                foreach (ListItem r in this.ctlDataSource.Items) { r.Attributes.Add("onclick", "OnClickDataSource('" + r.Value + "')"); }
                // The same holds here: the values are parsed back into ShowNewTipEnum, so they
                // must be its member names.
                ctlShowNewTip = ArkUI.Instance.AddRadioList(this, "ctlShowNewTip", MyWebPart.ShowNewTip.ToString(), "Show New Tip", typeof(GalvoRixActiveTipWebPart.ShowNewTipEnum), new string[] { "Every Page Load", "Every Day" });
                foreach (ListItem r in this.ctlShowNewTip.Items) { r.Attributes.Add("onclick", "OnClickShowNewTip('" + r.Value + "')"); }

                // add image configuration controls
                this.Controls.Add(new LiteralControl(@"<div id='ctlImageURL_Div'>Image URL:<br />"));
                // The ?? "" keeps the box empty when ImageURL was never set; this section sits
                // outside both toggled divs and stays visible for either source.
                ctlImageURL = new TextBox() { ID = "ctlImageURL", Text = MyWebPart.ImageURL ?? "" };
                this.Controls.Add(ctlImageURL);
                this.Controls.Add(new LiteralControl("</div><br />"));

                // add rss configuration controls
                this.Controls.Add(new LiteralControl(@"<div id='ctlRSSURL_Div'><b>RSS Connection:</b><br />RSS URL:<br />"));
                ctlRSSURL = new TextBox() { ID = "ctlRSSURL", Text = MyWebPart.RSSURL ?? "" };
                this.Controls.Add(ctlRSSURL);
                this.Controls.Add(new LiteralControl("</div>"));

                // add sharepoint list configuration controls
                this.Controls.Add(new LiteralControl(@"<div id='ctlSPListName_Div'><b>SharePoint List Connection:</b><br />Select List:<br />"));
                // AutoPostBack makes a new list choice post back at once, so SelectedIndexChanged
                // can refill the three field drop-downs for that list.
                ctlSPListName = new ListBox() { ID = "ctlSPListName", Width = Unit.Pixel(200), AutoPostBack = true };
                // Offers the title of each list in the current site, and the web part later looks
                // the list up by this same title.
                foreach (SPList l in SPContext.Current.Web.Lists) { ctlSPListName.Items.Add(l.Title); }
                // Preselects the stored list so that PopulateSPFields, called below, can load that
                // list's fields on first display.
                ctlSPListName.SelectedValue = MyWebPart.SPListName;
                ctlSPListName.SelectedIndexChanged += new EventHandler(ctlSPListName_SelectedIndexChanged);
                this.Controls.Add(ctlSPListName);
                this.Controls.Add(new LiteralControl("<br /><br />"));
                ctlTipTitleField = new DropDownList() { ID = "ctlTipTitleField", Width = Unit.Pixel(200) };
                this.Controls.Add(new LiteralControl("Tip Title Field: "));
                this.Controls.Add(ctlTipTitleField);
                this.Controls.Add(new LiteralControl("<br /><br />"));
                ctlTipTextField = new DropDownList() { ID = "ctlTipTextField", Width = Unit.Pixel(200) };
                this.Controls.Add(new LiteralControl("Tip Body Field: "));
                this.Controls.Add(ctlTipTextField);
                this.Controls.Add(new LiteralControl("<br /><br />"));
                ctlTipLinkField = new DropDownList() { ID = "ctlTipLinkField", Width = Unit.Pixel(200) };
                this.Controls.Add(new LiteralControl("Tip URL Field: "));
                this.Controls.Add(ctlTipLinkField);
                this.Controls.Add(new LiteralControl("<br /><br />"));
                this.Controls.Add(new LiteralControl("</div>"));

                // Must run after all three drop-downs exist, because it fills them. The script
                // added next hides both connection sections and shows only the one matching the
                // clicked value. It then calls both handlers with the stored settings so the panel
                // opens with the right section visible. OnClickShowNewTip returns at once when no
                // element with id ctlDelayBetweenRecords_Div is on the page.
                PopulateSPFields();

                // script onclick functions
                this.Controls.Add(new LiteralControl(@"
                    <script language='javascript' type='text/javascript'><!--
                    function OnClickDataSource(value) {
                        document.getElementById('ctlSPListName_Div').style.display = 'none';
                        document.getElementById('ctlRSSURL_Div').style.display = 'none';
                        if (value == 'RSS') {
                            document.getElementById('ctlRSSURL_Div').style.display = 'block';
                        }
                        if (value == 'SPList') {
                            document.getElementById('ctlSPListName_Div').style.display = 'block';
                        }
                    }
                    function OnClickShowNewTip(value) {
                        if (document.getElementById('ctlDelayBetweenRecords_Div') == null) return;
                        document.getElementById('ctlDelayBetweenRecords_Div').style.display = 'none';
                        if (value == 'AutoScroll') {
                            document.getElementById('ctlDelayBetweenRecords_Div').style.display = 'block';
                        }
                    }
                    OnClickDataSource('" + MyWebPart.DataSource.ToString() + @"');
                    OnClickShowNewTip('" + MyWebPart.ShowNewTip.ToString() + @"');
                    --></script>
                "));
            }
            catch (Exception ex)
            {
                // An exception here leaves the controls added so far in place and is passed to
                // ArkUI.Instance.PrintException instead of propagating.
                ArkUI.Instance.PrintException(this, ex);
            }
        }


        /// <summary>
        /// Refills the title, body and link drop-downs from the fields of the list selected in
        /// ctlSPListName. It preselects the field names stored on the web part, and it is called
        /// both on first build and after each list change.
        /// </summary>
        protected void PopulateSPFields()
        {
            try
            {
                // With no list selected the drop-downs are left as they are, which on first build
                // means empty.
                if (ctlSPListName.SelectedValue != null && ctlSPListName.SelectedValue != "")
                {
                    // The indexer looks the list up by title; an unknown title throws, and the
                    // catch below reports it.
                    SPList l = SPContext.Current.Web.Lists[ctlSPListName.SelectedValue];

                    ctlTipTitleField.Items.Clear();
                    // The leading item has an empty value, which ApplyChanges stores as "" and the
                    // web part reads as "no field chosen".
                    ctlTipTitleField.Items.Add(new ListItem("-- NONE --", ""));
                    // The sel flag keeps at most one item marked selected when several fields
                    // share a title. For example, with a stored "Title" and fields Title, Body,
                    // Title, the items are NONE, Title (selected), Body, Title.
                    bool sel = false;
                    foreach (SPField f in l.Fields)
                    {
                        if (f.Title == MyWebPart.TipTitleField && !sel)
                        {
                            ctlTipTitleField.Items.Add(new ListItem() { Value = f.Title, Text = f.Title, Selected = true });
                            sel = true;
                        }
                        else
                        {
                            ctlTipTitleField.Items.Add(new ListItem(f.Title, f.Title));
                        }
                    }

                    // Same fill-and-preselect pass for the body field, with sel reset so this
                    // drop-down gets its own single selection.
                    ctlTipTextField.Items.Clear();
                    ctlTipTextField.Items.Add(new ListItem("-- NONE --", ""));
                    sel = false;
                    foreach (SPField f in l.Fields)
                    {
                        if (f.Title == MyWebPart.TipTextField && !sel)
                        {
                            ctlTipTextField.Items.Add(new ListItem() { Value = f.Title, Text = f.Title, Selected = true });
                            sel = true;
                        }
                        else
                        {
                            ctlTipTextField.Items.Add(new ListItem(f.Title, f.Title));
                        }
                    }

                    // Same pass for the link field.
                    ctlTipLinkField.Items.Clear();
                    ctlTipLinkField.Items.Add(new ListItem("-- NONE --", ""));
                    sel = false;
                    foreach (SPField f in l.Fields)
                    {
                        if (f.Title == MyWebPart.TipLinkField && !sel)
                        {
                            ctlTipLinkField.Items.Add(new ListItem() { Value = f.Title, Text = f.Title, Selected = true });
                            sel = true;
                        }
                        else
                        {
                            ctlTipLinkField.Items.Add(new ListItem(f.Title, f.Title));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ArkUI.Instance.PrintException(this, ex);
            }
        }


        /// <summary>
        /// Runs on the postback triggered by AutoPostBack and reloads the field choices for the
        /// newly picked list.
        /// </summary>
        private void ctlSPListName_SelectedIndexChanged(object sender, EventArgs e)
        {
            PopulateSPFields();
        }

        
        /// <summary>
        /// Copies every control value onto the web part, then re-emits the toggle script so the
        /// sections shown match the values just saved.
        /// </summary>
        public override void ApplyChanges()
        {
            base.ApplyChanges();
            
            // If no radio item is selected, SelectedValue is "" and Enum.Parse throws
            // ArgumentException.
            MyWebPart.ShowNewTip = (GalvoRixActiveTipWebPart.ShowNewTipEnum)Enum.Parse(typeof(GalvoRixActiveTipWebPart.ShowNewTipEnum), ctlShowNewTip.SelectedValue);
            MyWebPart.DataSource = (GalvoRixActiveTipWebPart.DataSourceEnum)Enum.Parse(typeof(GalvoRixActiveTipWebPart.DataSourceEnum), ctlDataSource.SelectedValue);
            MyWebPart.SPListName = ctlSPListName.SelectedValue;
            // Choosing "-- NONE --" stores "", which the web part treats as skipping that field.
            MyWebPart.TipTitleField = ctlTipTitleField.SelectedValue;
            MyWebPart.TipTextField = ctlTipTextField.SelectedValue;
            MyWebPart.TipLinkField = ctlTipLinkField.SelectedValue;
            MyWebPart.RSSURL = ctlRSSURL.Text;
            MyWebPart.ImageURL = ctlImageURL.Text;

            this.Controls.Add(new LiteralControl(@"
                <script language='javascript' type='text/javascript'><!--
                OnClickDataSource('" + MyWebPart.DataSource.ToString() + @"');
                OnClickShowNewTip('" + MyWebPart.ShowNewTip.ToString() + @"');
                --></script>
            "));
        }
    }
} 
