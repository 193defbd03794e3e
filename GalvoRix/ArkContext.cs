using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using Microsoft.SharePoint;

namespace GalvoRix
{
    /// <summary>
    /// The context of the Ark parts: a root document, &lt;root /&gt;, that carries the environment variables set
    /// so far, and the XSL transformations applied to it.
    /// </summary>
    public class ArkContext
    {
        private static readonly Regex Variable = new Regex("\\$<([^=\\s]+)=\"(.*?)\">");

        private XmlDocument root = new XmlDocument();

        public ArkContext()
        {
            root.LoadXml("<root />");
        }

        /// <summary>
        /// Sets each $&lt;name="value"&gt; of the text as &lt;name&gt;value&lt;/name&gt; in the root, and applies
        /// the rest of the text, unless it is blank, as XSL to the root.
        /// </summary>
        public string ProcessVariables(string text)
        {
            string rest = Variable.Replace(text, delegate(Match m)
            {
                XmlNode variable = root.DocumentElement.SelectSingleNode(m.Groups[1].Value) ?? root.DocumentElement.AppendChild(root.CreateElement(m.Groups[1].Value));
                variable.InnerText = m.Groups[2].Value;
                return "";
            });
            return GetTransformedRoot(rest);
        }

        /// <summary>
        /// The XSL applied to the root; a null or blank XSL gives an empty string.
        /// </summary>
        public string GetTransformedRoot(string xsl)
        {
            if (xsl == null || xsl.Trim() == "")
                return "";
            return Transform(root.OuterXml, xsl);
        }

        /// <summary>
        /// The XSL applied to the XML, written as its xsl:output says.
        /// </summary>
        public string Transform(string xml, string xsl)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(XmlReader.Create(new StringReader(xsl)));
            StringWriter output = new StringWriter();
            transform.Transform(XmlReader.Create(new StringReader(xml)), null, output);
            return output.ToString();
        }

        /// <summary>
        /// The item that a URL field's value ("url, description") points at.
        /// </summary>
        public SPListItem GetListItem(string value)
        {
            int comma = value.IndexOf(", ");
            return SPContext.Current.Web.GetListItem(comma < 0 ? value : value.Substring(0, comma));
        }

        /// <summary>
        /// The user's item in the site's user information list, from a user field's value ("ID;#Name").
        /// </summary>
        public SPListItem GetUserItem(string value)
        {
            return SPContext.Current.Web.SiteUserInfoList.GetItemById(Convert.ToInt32(value.Substring(0, value.IndexOf(";#"))));
        }
    }
}
