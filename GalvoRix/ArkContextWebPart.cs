using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

using System.Runtime.InteropServices;
using System.ComponentModel;


namespace GalvoRix
{
    [XmlRoot(Namespace = "GalvoRix")]
    public class ArkContextWebPart : WebPart
    {
        /// <summary>
        /// Its only template matches the document and outputs nothing, so applying it gives an
        /// empty string.
        /// </summary>
        public const string NullXSL = "<?xml version='1.0' encoding='iso-8859-1'?>\r\n<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>\r\n  <xsl:output method='html' omit-xml-declaration='yes' indent='no'/>\r\n  <xsl:template match='/'></xsl:template>\r\n</xsl:stylesheet>\r\n";

        /// <summary>
        /// Each part instance has its own context, so variables set by Command are seen only by
        /// this part's later transforms.
        /// </summary>
        protected ArkContext ark = new ArkContext();

        #region Private vars
        private System.Web.UI.WebControls.Panel containerPanel;
        #endregion

        #region Public properties
        private System.Web.UI.WebControls.Panel ContainerPanel
        {
            get
            {
                if (this.containerPanel == null)
                {
                    this.containerPanel = new System.Web.UI.WebControls.Panel();
                    // This is set as an attribute rather than as ID so the client-side id is
                    // exactly this value; the activation and close links find the panel by it.
                    // Each instance draws a new value.
                    this.containerPanel.Attributes["ID"] = "GalvoRixPanel_" + Guid.NewGuid().ToString("N");
                }
                return this.containerPanel;
            }
        }

        private System.Web.UI.Control outerPanel;
        private System.Web.UI.Control OuterPanel
        {
            get
            {
                if (this.outerPanel == null)
                {
                    this.outerPanel = new System.Web.UI.WebControls.Panel();
                    this.outerPanel.ID = "ArkContextOuterPanel";
                }
                return this.outerPanel;
            }
        }

        protected ControlCollection OuterPanelControls
        {
            get
            {
                return this.OuterPanel.Controls;
            }
        }

        public ControlCollection ArkControls
        {
            get
            {
                return this.ContainerPanel.Controls;
            }
        }
        #endregion

        #region Web Part Properties (Public)
        [Category("Ark Configuration")]
        [FriendlyName("Substitute Title XSL")]
        [Description("XSL that should be applied to <root /> to get the title")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        public string TitleXSL { get; set; }

        [Category("Ark Configuration")]
        [FriendlyName("Popup Title XSL")]
        [Description("The result will be displayed as the title of the popup window.")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        public string PopupTitleXSL { get; set; }

        [Category("Ark Configuration")]
        [FriendlyName("Use Async Post")]
        [Description("If true, all postbacks initiated by this web part will be partial post-backs to update the web part only.")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        public bool UseAsyncPost { get; set; }

        [Category("Ark Configuration")]
        [FriendlyName("Use semi-transparent hover")]
        [Description("Select if you would like to use a semi-transparent layer over the content of the web part during async operations")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        public bool UseHoverDuringAsync { get; set; }

        [Category("Ark Configuration")]
        [FriendlyName("Hide Debug")]
        [Description("Whether to hide debug information")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        public bool HideDebug { get; set; }

        [Category("Ark Configuration")]
        [FriendlyName("Use Activation Button")]
        [Description("If true, the content will be hidden by default and will only be shown when activation button is clicked")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        public bool UseActivationButton { get; set; }

        [Category("Ark Configuration")]
        [FriendlyName("Use Popup Floater")]
        [Description("If true and activation button is used, the content will be 'floated' and won't occupy any space on the page")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        public bool FloaterWhenActivated { get; set; }

        [Category("Ark Configuration")]
        [FriendlyName("Activation Button XSL")]        
        [Description("Activation Button XSL")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        public string ActivationButtonXSL { get; set; }
        #endregion

        #region Web Part Properties (Public Ark Settings)
        [Category("Ark Configuration")]
        [FriendlyName("Environment settings")]
        [Description("Enter environment settings in the following format: $<variable=\"value\">. The output will be printed on the screen.")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        public string Command { get; set; }

        [Category("Ark Configuration")]
        [FriendlyName("Root Transformation")]
        [Description("Enter an XSL transformation that should be applied to <root />. The output will be printed on the screen.")]
        [WebPartStorage(Storage.Shared)]
        [Browsable(true)]
        public string XslTransform { get; set; }
        #endregion


        public ArkContextWebPart()
        {
            // Exporting the part includes every property.
            this.ExportMode = System.Web.UI.WebControls.WebParts.WebPartExportMode.All;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The children are built during Init, so they are in the tree before view state and
            // posted data are loaded.
            this.EnsureChildControls();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // This runs after CreateChildControls has filled the panel. AddAt(0) puts the frame's
            // opening before the title bar and content, and Add puts its closing after them, so
            // the table wraps everything. The opening ends inside the white cell.
            if (UseActivationButton && FloaterWhenActivated)
            {
                ArkControls.AddAt(0, new LiteralControl(@"
<table border='0' cellpadding='0' cellspacing='0'>
  <tr>
    <td><img border='0' src='/Images/E-Learning/corner_tl.gif' style='opacity:0.6;filter:alpha(opacity=60);'></td>
    <td style='background-color: #000000; opacity:0.6;filter:alpha(opacity=60);'><img src='/_layouts/images/blank.gif' height='1' width='1' /></td>
    <td><img border='0' src='/Images/E-Learning/corner_tr.gif' style='opacity:0.6;filter:alpha(opacity=60);'></td>
  </tr><tr>
    <td style='background-color: #000000; opacity:0.6;filter:alpha(opacity=60);'><img src='/_layouts/images/blank.gif' height='1' width='1' /></td>
    <td style='background-color: #ffffff;'>
"));

                ArkControls.Add(new LiteralControl(@"
    </td>
    <td style='background-color: #000000; opacity:0.6;filter:alpha(opacity=60);'><img src='/_layouts/images/blank.gif' height='1' width='1' /></td>
  </tr><tr>
    <td><img border='0' src='/Images/E-Learning/corner_bl.gif' style='opacity:0.6;filter:alpha(opacity=60);'></td>
    <td style='background-color: #000000; opacity:0.6;filter:alpha(opacity=60);'><img src='/_layouts/images/blank.gif' height='1' width='1' /></td>
    <td><img border='0' src='/Images/E-Learning/corner_br.gif' style='opacity:0.6;filter:alpha(opacity=60);'></td>
  </tr>
</table>
"));
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
        }

        protected override void CreateChildControls()
        {
            try
            {
                base.CreateChildControls();
                this.Controls.Add(this.OuterPanel);

                PrintMovableJavaScript();
                if (UseActivationButton)
                {
                    // Only the first request hides the content here; postbacks and callbacks leave
                    // display unset by this code.
                    if (!this.Page.IsPostBack && !this.Page.IsCallback)
                    {

                        this.ContainerPanel.Style["display"] = "none";
                    }

                    // This and the popup title are transformed before Command is processed below,
                    // so on this request they cannot see variables that Command sets.
                    OuterPanelControls.Add(new LiteralControl("<a href=\"javascript:void(0);\" onclick=\"document.getElementById('" + this.ContainerPanel.Attributes["ID"] + "').style.display='block';\">" + ark.GetTransformedRoot(ActivationButtonXSL) + "</a>"));                    

                    if (FloaterWhenActivated)
                    {
                        this.ContainerPanel.Style[HtmlTextWriterStyle.Position] = "absolute";
                        this.ContainerPanel.Style[HtmlTextWriterStyle.ZIndex] = "100 !important";
                        Panel TitleBar = new Panel();
                        TitleBar.Style["background-color"] = "#40b3d9";
                        TitleBar.Style["cursor"] = "move";
                        TitleBar.Style["padding"] = "0px";
                        // Five parents lead from the title bar div through td, tr, tbody and table
                        // to the container panel, which is the absolutely positioned element to
                        // drag. This holds only while the OnPreRender frame surrounds it and the
                        // browser inserts tbody.
                        TitleBar.Attributes.Add("onmousedown", "dragObject = this.parentNode.parentNode.parentNode.parentNode.parentNode; mouseOffset = getMouseOffset(dragObject);");
                        TitleBar.ID="TitleBar";
                        TitleBar.Controls.Add(new LiteralControl(@"
<table width='100%' style='background-color: transparent;' cellspacing='0' cellpadding='3' border='0'><tr>
  <td style='color: #ffffff; white-space: nowrap; padding-right: 10px;'>" + ark.GetTransformedRoot(PopupTitleXSL) + @"
  <td style='color: #ffffff; text-align: right; padding-right: 5px;'><a href=""javascript:void(0);"" onclick=""document.getElementById('" + this.ContainerPanel.Attributes["ID"] + @"').style.display='none';""><img src='/Images/E-Learning/close.gif' border='0' style='margin-right: 3px;' align='absmiddle' />Close</a></td>
</tr></table>
                        "));

                        // It is added before the Command and XslTransform output, so the bar sits
                        // at the top of the content.
                        ArkControls.Add(TitleBar);
                    }
                }

                /// Add user ark controls
                if (Command != null && Command != "")
                    ArkControls.Add(new LiteralControl(ark.ProcessVariables(Command)));
                // This runs after Command, so it can read the variables Command has just set.
                if (XslTransform != null && XslTransform != "")
                    ArkControls.Add(new LiteralControl(ark.GetTransformedRoot(XslTransform)));

                // This also comes after Command. A blank or whitespace-only result keeps the
                // current title.
                string newTitle = ark.GetTransformedRoot(TitleXSL);
                if (newTitle != null) newTitle = newTitle.Trim();
                if (newTitle != null && newTitle != "")
                    this.Title = newTitle;
                // The panel is added last, so the script and activation link come before the
                // content.
                OuterPanelControls.Add(this.ContainerPanel);
            }
            catch (Exception ex)
            {
                // An exception stops the remaining steps, so only the controls added before it
                // appear.
                this.ProcessError(ex);
            }
        }

        protected void ProcessError(Exception ex)
        {
            // With HideDebug set, errors are dropped without any output. The message and stack
            // trace are HTML-encoded, and their line breaks become <br />.
            if (!HideDebug)
            {
                this.Controls.Add(new LiteralControl("<br /><b>An error occurred:</b><br />" + SPHttpUtility.HtmlEncode(ex.Message) + "<br />" + SPHttpUtility.HtmlEncode(ex.StackTrace).Replace("\n", "<br />\n")));
                if (ex.InnerException != null)
                {
                    // An inner exception that was never thrown itself can have a null stack trace,
                    // hence the fallback.
                    this.Controls.Add(new LiteralControl("<br /><b>Inner Exception:</b><br />" + SPHttpUtility.HtmlEncode(ex.InnerException.Message) + "<br />" + SPHttpUtility.HtmlEncode(ex.InnerException.StackTrace ?? "").Replace("\n", "<br />\n")));
                }
            }
        }

        protected void AddScriptManager()
        {
        }

        protected void EnsureUpdatePanelFixups()
        {
        }

        protected void RegisterUpdatePanelStartupScript(string key, string script)
        {
            // The key and type identify the script, so several parts register it only once; true
            // makes the manager add the script tags.
            ScriptManager.RegisterStartupScript(this, typeof(ArkContextWebPart), key, script, true);
        }

        protected void PrintMovableJavaScript()
        {
                // The handlers are page globals on document, and every copy of this script
                // reassigns the same names.
                string str = @"
document.onmousemove = mouseMove;
document.onmouseup = mouseUp;
var mouseOffset = null;
var dragObject = null;
function mouseUp(ev) {
  dragObject = null;
}
function mouseCoords(ev){ 
  if(ev.pageX || ev.pageY) {
    return {x:ev.pageX, y:ev.pageY}; 
  }
  //alert('' + ev.clientX + ' ~ ' + document.body.scrollLeft + ' ~ ' + document.body.clientLeft);
  return { 
    x:ev.clientX + document.body.scrollLeft - document.body.clientLeft,
    y:ev.clientY + document.body.scrollTop  - document.body.clientTop 
  }
}
function mouseMove(ev) {
  if(dragObject){ 
    ev = ev || window.event; 
    var mousePos = mouseCoords(ev); 
    dragObject.style.top      = mousePos.y - mouseOffset.y; 
    dragObject.style.left     = mousePos.x - mouseOffset.x; 
    return false; 
  } 
} 
function getMouseOffset(target){ 
  var ev = window.event; 
  var docPos    = getPosition(target); 
  var mousePos  = mouseCoords(ev); 
  return {x:mousePos.x - docPos.x, y:mousePos.y - docPos.y}; 
  //return {x:mousePos.x - docPos.x + 350, y:mousePos.y - docPos.y + 120}; 
} 
function getPosition(e){ 
  var left = 0; 
  var top  = 0; 
  //while (e.offsetParent) {
    left += e.offsetLeft;
    top  += e.offsetTop; 
    e     = e.offsetParent;
  //} 
  //left += e.offsetLeft; 
  //top  += e.offsetTop;
  return {x:left, y:top}; 
} 
";
                // In async mode the script goes through the script manager, which also delivers it
                // on partial postbacks; otherwise it is written inline into the outer panel.
                if (UseAsyncPost)
                {
                    RegisterUpdatePanelStartupScript("MovableJavaScript", str);
                }
                else
                {
                    this.OuterPanelControls.Add(new LiteralControl(@"<script language='javascript'>" + str + @"</script>"));
                }
                return;
        }

        public override ToolPart[] GetToolParts()
        {
            // Slot order matters: subclasses replace slot 2, keeping the standard pane first and
            // the Ark pane second.
            ToolPart[] toolParts = new ToolPart[3];
            WebPartToolPart standardToolParts = new WebPartToolPart();
            CustomPropertyToolPart customPropertyToolPart = new CustomPropertyToolPart();
            toolParts[0] = standardToolParts;
            toolParts[1] = new ArkContextToolPart();
            toolParts[2] = customPropertyToolPart;
            return toolParts;
        }

        public ToolPart[] GetBaseToolParts()
        {
            // This returns the base class's default tool parts, bypassing the override above.
            return base.GetToolParts();
        }

        public class MyUpdateTemplate : ITemplate
        {
            public void InstantiateIn(Control container)
            {
            }
        }
    }
}
