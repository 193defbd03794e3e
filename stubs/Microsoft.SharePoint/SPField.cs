// Stand-in for SharePoint: the fields of a list in the XML site file (see SPWeb.cs),
// declared as <field title="..." internalName="..." type="..." hidden="True|False" />.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Text, Note, URL, User,
    }

    public class SPField
    {
        private readonly XmlElement element;

        internal SPField(XmlElement element)
        {
            this.element = element;
        }

        public string Title
        {
            get { return this.element.GetAttribute("title"); }
        }

        public string InternalName
        {
            get { return this.element.GetAttribute("internalName"); }
        }

        public bool Hidden
        {
            get { return this.element.GetAttribute("hidden") == "True"; }
        }

        /// <summary>
        /// A field's id follows from its internal name, so the site file need not hold one.
        /// </summary>
        public Guid Id
        {
            get
            {
                using (MD5 md5 = MD5.Create())
                {
                    return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(this.InternalName)));
                }
            }
        }

        public SPFieldType Type
        {
            get
            {
                string type = this.element.GetAttribute("type");
                return type == "" ? SPFieldType.Text : (SPFieldType)Enum.Parse(typeof(SPFieldType), type);
            }
        }

        /// <summary>
        /// The value as text: the URL of a URL field (stored as "url, description"), the name of a user (stored as "ID;#Name").
        /// </summary>
        public string GetFieldValueAsText(object value)
        {
            string text = Convert.ToString(value);
            if (this.Type == SPFieldType.URL && text.Contains(", "))
            {
                return text.Substring(0, text.IndexOf(", ", StringComparison.Ordinal));
            }
            if (this.Type == SPFieldType.User && text.Contains(";#"))
            {
                return text.Substring(text.IndexOf(";#", StringComparison.Ordinal) + 2);
            }
            return text;
        }
    }

    public class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly List<SPField> fields = new List<SPField>();

        internal SPFieldCollection(XmlElement list)
        {
            foreach (XmlElement element in list.SelectNodes("field"))
            {
                this.fields.Add(new SPField(element));
            }
        }

        /// <summary>
        /// The field with this title or internal name.
        /// </summary>
        public SPField this[string strDisplayName]
        {
            get
            {
                SPField field = this.Named(strDisplayName);
                if (field == null)
                {
                    throw new ArgumentException("Field does not exist: " + strDisplayName);
                }
                return field;
            }
        }

        internal SPField this[Guid id]
        {
            get { return this.fields.Find(f => f.Id == id); }
        }

        public bool ContainsField(string strFieldName)
        {
            return this.Named(strFieldName) != null;
        }

        private SPField Named(string name)
        {
            return this.fields.Find(f => f.Title == name || f.InternalName == name);
        }

        public IEnumerator<SPField> GetEnumerator()
        {
            return this.fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
