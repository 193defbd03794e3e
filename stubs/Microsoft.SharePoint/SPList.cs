// Stand-in for SharePoint: lists and items of the XML site file (see SPWeb.cs).
// An item is <item ID="n"> with one child element per field, named by the field's internal name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Microsoft.SharePoint
{
    public class SPList
    {
        internal readonly XmlElement Element;

        internal SPList(SPWeb web, XmlElement element)
        {
            this.ParentWeb = web;
            this.Element = element;
            this.Fields = new SPFieldCollection(element);
        }

        public string Title
        {
            get { return this.Element.GetAttribute("title"); }
        }

        public SPWeb ParentWeb { get; private set; }

        public SPFieldCollection Fields { get; private set; }

        public SPListItemCollection Items
        {
            get { return this.GetItems(new SPQuery()); }
        }

        /// <summary>
        /// The items that the query's CAML Where selects (Eq, Neq, And and Or of two conditions); an empty query selects every item.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XmlElement where = null;
            if (!string.IsNullOrWhiteSpace(query.Query))
            {
                XmlDocument caml = new XmlDocument();
                caml.LoadXml("<Query>" + query.Query + "</Query>");
                where = caml.DocumentElement["Where"];
            }
            XmlElement condition = where == null ? null : where.ChildNodes.OfType<XmlElement>().FirstOrDefault();

            SPListItemCollection items = new SPListItemCollection(this);
            foreach (XmlElement element in this.Element.SelectNodes("item"))
            {
                SPListItem item = new SPListItem(element, items);
                if (condition == null || Matches(condition, item))
                {
                    items.Items.Add(item);
                }
            }
            return items;
        }

        public SPListItem GetItemById(int id)
        {
            foreach (SPListItem item in this.Items.Items)
            {
                if (item.ID == id)
                {
                    return item;
                }
            }
            throw new ArgumentException("Item does not exist: " + id);
        }

        private static bool Matches(XmlElement condition, SPListItem item)
        {
            IEnumerable<XmlElement> operands = condition.ChildNodes.OfType<XmlElement>();
            if ((condition.Name == "And" || condition.Name == "Or") && operands.Count() != 2)
            {
                throw new ArgumentException("CAML " + condition.Name + " takes exactly two conditions.");
            }
            switch (condition.Name)
            {
                case "And":
                    return operands.All(c => Matches(c, item));
                case "Or":
                    return operands.Any(c => Matches(c, item));
                case "Eq":
                case "Neq":
                    string name = condition["FieldRef"].GetAttribute("Name");
                    string wanted = condition["Value"].InnerText;
                    object value = item[name];
                    // a user or URL field also matches on its text, as a CAML Value of its type does
                    bool equal = Convert.ToString(value) == wanted || item.Fields[name].GetFieldValueAsText(value) == wanted;
                    return condition.Name == "Eq" ? equal : !equal;
                default:
                    throw new NotSupportedException("CAML element " + condition.Name + " is not supported.");
            }
        }
    }

    public class SPListItemCollection
    {
        internal readonly SPList List;
        internal readonly List<SPListItem> Items = new List<SPListItem>();

        internal SPListItemCollection(SPList list)
        {
            this.List = list;
        }

        public int Count
        {
            get { return this.Items.Count; }
        }

        public SPListItem this[int index]
        {
            get { return this.Items[index]; }
        }

        /// <summary>
        /// A new item of the list; it is stored by its Update().
        /// </summary>
        public SPListItem Add()
        {
            return new SPListItem(this.List.Element.OwnerDocument.CreateElement("item"), this);
        }
    }

    public class SPListItem
    {
        private readonly XmlElement element;
        private readonly SPListItemCollection collection;

        internal SPListItem(XmlElement element, SPListItemCollection collection)
        {
            this.element = element;
            this.collection = collection;
        }

        public int ID
        {
            get { return int.Parse(this.element.GetAttribute("ID")); }
        }

        public SPFieldCollection Fields
        {
            get { return this.collection.List.Fields; }
        }

        /// <summary>
        /// The value of the field with this title or internal name. A user is stored as SharePoint stores it: ID;#Name.
        /// </summary>
        public object this[string fieldName]
        {
            get { return this.Get(this.Fields[fieldName]); }
            set
            {
                string name = this.Fields[fieldName].InternalName;
                XmlElement field = this.element[name] ?? (XmlElement)this.element.AppendChild(this.element.OwnerDocument.CreateElement(name));
                SPUser user = value as SPUser;
                field.InnerText = user != null ? user.ID + ";#" + user.Name : Convert.ToString(value);
            }
        }

        public object this[Guid fieldId]
        {
            get { return this.Get(this.Fields[fieldId]); }
        }

        private object Get(SPField field)
        {
            XmlElement value = this.element[field.InternalName];
            return value == null ? null : value.InnerText;
        }

        /// <summary>
        /// Stores the item in the site file; a new item gets the next ID.
        /// </summary>
        public void Update()
        {
            if (this.element.ParentNode == null)
            {
                int last = this.collection.List.Items.Items.Select(i => i.ID).DefaultIfEmpty(0).Max();
                this.element.SetAttribute("ID", (last + 1).ToString());
                this.collection.List.Element.AppendChild(this.element);
            }
            this.collection.List.ParentWeb.Save();
        }

        /// <summary>
        /// Removes the item from the site file and from the collection it was read from.
        /// </summary>
        public void Delete()
        {
            this.collection.List.Element.RemoveChild(this.element);
            this.collection.Items.Remove(this);
            this.collection.List.ParentWeb.Save();
        }
    }

    public class SPQuery
    {
        public string Query { get; set; }

        public string ViewAttributes { get; set; }
    }
}
