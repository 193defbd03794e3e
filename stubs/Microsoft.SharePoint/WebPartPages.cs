// Stand-in for SharePoint: web part and tool pane classes on top of ASP.NET's own web parts.
// Shared properties are kept in the XML site file (see SPWeb.cs) as <webpart page="~/x.aspx" id="part ID">,
// one child element per property; the tool pane shows a part's tool parts when the page has ?ToolPaneView=2.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

namespace Microsoft.SharePoint.WebPartPages
{
    public enum Storage
    {
        None, Personal, Shared,
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage)
        {
            this.Storage = storage;
        }

        public Storage Storage { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string friendlyName)
        {
            this.FriendlyName = friendlyName;
        }

        public string FriendlyName { get; private set; }
    }

    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Mono keeps the style and attributes that a part gives its controls while it builds them in view state,
        /// and restores them by position on a postback, so a part that adds controls later breaks the postback.
        /// The parts build their controls on every request; they keep no view state here.
        /// </summary>
        public WebPart()
        {
            this.EnableViewState = false;
        }

        /// <summary>
        /// Mono's web part throws NotImplementedException for Direction when it renders.
        /// </summary>
        public override ContentDirection Direction
        {
            get { return ContentDirection.NotSet; }
            set { }
        }

        /// <summary>
        /// Draws the part's title above it, as SharePoint's chrome does; a part that clears the response clears it too.
        /// </summary>
        public override void RenderControl(HtmlTextWriter writer)
        {
            if (!string.IsNullOrEmpty(this.Title))
            {
                writer.Write("<h2>" + HttpUtility.HtmlEncode(this.Title) + "</h2>");
            }
            base.RenderControl(writer);
        }

        public virtual ToolPart[] GetToolParts()
        {
            return new ToolPart[] { new WebPartToolPart(), new CustomPropertyToolPart() };
        }

        /// <summary>
        /// Loads the stored shared properties before the part builds its controls.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            XmlElement stored = this.Stored();
            if (stored != null)
            {
                foreach (PropertyInfo property in this.SharedProperties())
                {
                    XmlElement value = stored[property.Name];
                    if (value != null)
                    {
                        property.SetValue(this, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value.InnerText), null);
                    }
                }
            }
        }

        internal void SaveProperties()
        {
            SPWeb web = SPContext.Current.Web;
            XmlElement stored = this.Stored() ?? (XmlElement)web.Site.DocumentElement.AppendChild(web.Site.CreateElement("webpart"));
            stored.RemoveAll();
            stored.SetAttribute("page", this.Page.AppRelativeVirtualPath);
            stored.SetAttribute("id", this.ID);
            foreach (PropertyInfo property in this.SharedProperties())
            {
                object value = property.GetValue(this, null);
                if (value != null)
                {
                    stored.AppendChild(web.Site.CreateElement(property.Name)).InnerText = TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(value);
                }
            }
            web.Save();
        }

        private XmlElement Stored()
        {
            foreach (XmlElement stored in SPContext.Current.Web.Site.DocumentElement.SelectNodes("webpart"))
            {
                if (stored.GetAttribute("page") == this.Page.AppRelativeVirtualPath && stored.GetAttribute("id") == this.ID)
                {
                    return stored;
                }
            }
            return null;
        }

        private PropertyInfo[] SharedProperties()
        {
            return this.GetType().GetProperties().Where(p => p.GetCustomAttributes(typeof(WebPartStorageAttribute), true)
                .Any(a => ((WebPartStorageAttribute)a).Storage == Storage.Shared)).ToArray();
        }
    }

    public class ToolPart : Panel, INamingContainer
    {
        public string Title { get; set; }

        public ToolPane ParentToolPane { get; internal set; }

        public virtual void ApplyChanges()
        {
        }
    }

    // SharePoint's tool part for the standard web part properties: a plain stand-in.
    public class WebPartToolPart : ToolPart
    {
        public WebPartToolPart()
        {
            this.Title = "Web Part Properties";
        }
    }

    // SharePoint's tool part for the browsable custom properties: a plain stand-in.
    public class CustomPropertyToolPart : ToolPart
    {
        public CustomPropertyToolPart()
        {
            this.Title = "Custom Properties";
        }
    }

    /// <summary>
    /// With ?ToolPaneView=2 the pane shows the tool parts of the page's web part; Apply has each tool part
    /// apply its changes, stores the part's settings and shows the page again.
    /// </summary>
    public class ToolPane : Panel, INamingContainer
    {
        private ToolPart[] toolParts;

        public WebPart SelectedWebPart { get; private set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.Visible = this.Page.Request.QueryString["ToolPaneView"] == "2";
            if (!this.Visible)
            {
                return;
            }
            this.SelectedWebPart = FindWebPart(this.Page);
            this.toolParts = this.SelectedWebPart.GetToolParts();
            for (int i = 0; i < this.toolParts.Length; i++)
            {
                this.toolParts[i].ID = "ToolPart" + i;
                this.toolParts[i].ParentToolPane = this;
                this.Controls.Add(new LiteralControl("<h3>" + this.toolParts[i].Title + "</h3>"));
                this.Controls.Add(this.toolParts[i]);
            }
            Button apply = new Button() { ID = "Apply", Text = "Apply" };
            apply.Click += new EventHandler(this.Apply_Click);
            this.Controls.Add(apply);
        }

        /// <summary>
        /// Renders without indentation: Mono indents a text area's text with tabs, which a browser posts back as part
        /// of the text.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(new HtmlTextWriter(writer.InnerWriter, ""));
        }

        private void Apply_Click(object sender, EventArgs e)
        {
            foreach (ToolPart toolPart in this.toolParts)
            {
                toolPart.ApplyChanges();
            }
            this.SelectedWebPart.SaveProperties();
            this.Page.Response.Redirect(this.Page.Request.RawUrl);
        }

        private static WebPart FindWebPart(Control control)
        {
            foreach (Control child in control.Controls)
            {
                WebPart part = child as WebPart ?? FindWebPart(child);
                if (part != null)
                {
                    return part;
                }
            }
            return null;
        }
    }
}
