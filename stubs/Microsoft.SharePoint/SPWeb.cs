// Stand-in for SharePoint: the site object model over one XML site file.
// The file is named by the appSetting "SiteFile"; its <list> elements hold <field> declarations and <item> rows,
// the site's users are the items of its "User Information List", and <webpart> elements keep the parts' settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.Hosting;
using System.Xml;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        private SPContext(SPWeb web)
        {
            this.Web = web;
        }

        public SPWeb Web { get; private set; }

        /// <summary>
        /// One context per request: the site file is read once for each request.
        /// </summary>
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                SPContext context = (SPContext)http.Items[typeof(SPContext)];
                if (context == null)
                {
                    context = new SPContext(new SPWeb(HostingEnvironment.MapPath(ConfigurationManager.AppSettings["SiteFile"])));
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }
    }

    public class SPWeb
    {
        private readonly string path;
        internal readonly XmlDocument Site = new XmlDocument();

        internal SPWeb(string path)
        {
            this.path = path;
            this.Site.Load(path);
            this.Lists = new SPListCollection(this);
        }

        public SPListCollection Lists { get; private set; }

        public bool AllowUnsafeUpdates { get; set; }

        public SPUserCollection AllUsers
        {
            get { return new SPUserCollection(this.SiteUserInfoList); }
        }

        public SPList SiteUserInfoList
        {
            get { return this.Lists["User Information List"]; }
        }

        /// <summary>
        /// Finds an item by its URL, absolute or server-relative, in SharePoint's form: list url/ID_.000.
        /// </summary>
        public SPListItem GetListItem(string strUrl)
        {
            Uri uri;
            string path = (Uri.TryCreate(strUrl, UriKind.Absolute, out uri) ? uri.AbsolutePath : strUrl).Trim('/');
            foreach (SPList list in this.Lists)
            {
                string prefix = list.Element.GetAttribute("url") + "/";
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && path.EndsWith("_.000", StringComparison.Ordinal))
                {
                    return list.GetItemById(int.Parse(path.Substring(prefix.Length, path.Length - prefix.Length - "_.000".Length)));
                }
            }
            throw new ArgumentException("No list item has the URL '" + strUrl + "'.");
        }

        internal void Save()
        {
            this.Site.Save(this.path);
        }
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        private readonly List<SPList> lists = new List<SPList>();

        internal SPListCollection(SPWeb web)
        {
            foreach (XmlElement element in web.Site.DocumentElement.SelectNodes("list"))
            {
                this.lists.Add(new SPList(web, element));
            }
        }

        /// <summary>
        /// The list with this title, or null.
        /// </summary>
        public SPList this[string strListName]
        {
            get { return this.lists.Find(l => l.Title == strListName); }
        }

        public IEnumerator<SPList> GetEnumerator()
        {
            return this.lists.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public class SPUser
    {
        internal SPUser(SPListItem item)
        {
            this.ID = item.ID;
            this.Name = Convert.ToString(item["Title"]);
        }

        public int ID { get; private set; }

        public string Name { get; private set; }
    }

    /// <summary>
    /// The site's users, read from the User Information List: its Name field holds the login.
    /// </summary>
    public class SPUserCollection
    {
        private readonly SPList userInfoList;

        internal SPUserCollection(SPList userInfoList)
        {
            this.userInfoList = userInfoList;
        }

        public SPUser this[string loginName]
        {
            get
            {
                SPListItemCollection items = this.userInfoList.Items;
                for (int i = 0; i < items.Count; i++)
                {
                    if (string.Equals(Convert.ToString(items[i]["Name"]), loginName, StringComparison.OrdinalIgnoreCase))
                    {
                        return new SPUser(items[i]);
                    }
                }
                throw new ArgumentException("User cannot be found: " + loginName);
            }
        }
    }
}
