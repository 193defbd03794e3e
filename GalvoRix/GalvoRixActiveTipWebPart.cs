/*
 * A web part that shows one tip, taken either from a SharePoint list or from an RSS feed, with an
 * optional image beside it. Shared properties hold the source, the refresh mode and the list,
 * field or feed settings, and GetToolParts adds the custom tool part that edits them.
 * CreateChildControls calls LicenseManager.Instance.ValidateKey and checks the configuration. It
 * then picks one item, either by day of year for daily tips or at random on every load. It passes
 * that item's link, title and text to PrintTip, which encodes them and writes a single table. Any
 * exception on that path ends in an on-page message.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace GalvoRix
{
    [Category("GalvoRix.com")]
    [DisplayName("GalvoRix.com Active Tip Web Part")]
    [XmlRoot(Namespace = "GalvoRix")]
    public class GalvoRixActiveTipWebPart : WebPart
    {
        /// <summary>
        /// SPList is the first member, so it is the value of a DataSource that was never set. The
        /// member names double as the tool part's radio values and as its script arguments.
        /// </summary>
        public enum DataSourceEnum
        {
            SPList, RSS,
        }

        /// <summary>
        /// EveryDay maps the day of year onto an item, so the same tip shows for a whole day;
        /// EveryLoad draws a new random item on each render.
        /// </summary>
        public enum ShowNewTipEnum
        {
            EveryLoad, EveryDay,
        }

        #region Properties
        /// <summary>
        /// With shared storage, these settings are the same for every user who views the page.
        /// </summary>
        [Browsable(true)]
        [Category("GalvoRix.com Active Tip Web Part")]
        [FriendlyName("Data Source")]
        [WebPartStorage(Storage.Shared)]
        public DataSourceEnum DataSource { get; set; }

        [Browsable(true)]
        [Category("GalvoRix.com Active Tip Web Part")]
        [FriendlyName("Show New Tip")]
        [WebPartStorage(Storage.Shared)]
        public ShowNewTipEnum ShowNewTip { get; set; }

        [Browsable(true)]
        [Category("GalvoRix.com Active Tip Web Part")]
        [FriendlyName("Image URL")]
        [WebPartStorage(Storage.Shared)]
        public string ImageURL { get; set; }

        [Browsable(true)]
        [Category("GalvoRix.com Active Tip Web Part")]
        [FriendlyName("RSS URL")]
        [WebPartStorage(Storage.Shared)]
        public string RSSURL { get; set; }

        [Browsable(true)]
        [Category("GalvoRix.com Active Tip Web Part")]
        [FriendlyName("Tip Title Field")]
        [WebPartStorage(Storage.Shared)]
        public string TipTitleField { get; set; }

        [Browsable(true)]
        [Category("GalvoRix.com Active Tip Web Part")]
        [FriendlyName("Tip Body Field")]
        [WebPartStorage(Storage.Shared)]
        public string TipTextField { get; set; }

        [Browsable(true)]
        [Category("GalvoRix.com Active Tip Web Part")]
        [FriendlyName("Tip Link Field")]
        [WebPartStorage(Storage.Shared)]
        public string TipLinkField { get; set; }

        /// <summary>
        /// Holds a list title, and the list is looked up by that title through the current web's
        /// Lists indexer.
        /// </summary>
        [Browsable(true)]
        [Category("GalvoRix.com Active Tip Web Part")]
        [FriendlyName("SharePoint List")]
        [WebPartStorage(Storage.Shared)]
        public string SPListName { get; set; }
        #endregion

        /// <summary>
        /// Returns the standard WebPartToolPart followed by the custom tool part.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            var toolparts = new ToolPart[2];
            var basepart = new WebPartToolPart();
            var mypart = new GalvoRixActiveTipToolPart();
            toolparts[0] = basepart;
            toolparts[1] = mypart;
            return toolparts;
        }

        /// <summary>
        /// Splits the text on the marker "--SECTION--" and wraps each non-blank piece in a numbered
        /// div inside an outer div that hides overflow. All ids are prefixed with the web part's
        /// ID. For example, "A--SECTION-- --SECTION--B" yields the pieces "A", " " and "B", which
        /// produce _Div_0 holding A and _Div_1 holding B.
        /// </summary>
        protected void PrintChunks(string text)
        {
            var textSP = text.Split(new string[] { "--SECTION--" }, StringSplitOptions.RemoveEmptyEntries);
            int count = 0;

            // print scrolling teaser as div
            Controls.Add(new LiteralControl(@"
                        <div id='" + ID + @"_Outer' style='overflow: hidden;'>
                        "));

            // output as text columns
            foreach (string col in textSP)
            {
                // Whitespace-only pieces are skipped, and count advances only for kept pieces, so
                // the div numbers stay consecutive.
                if (col.Trim() != "")
                {
                    Controls.Add(new LiteralControl(@"
                                <div id='" + ID + @"_Div_" + count + @"' style='position: relative;'>
                                " + col + @"
                                </div>"));
                    count = count + 1;
                }
            }

            // close the output
            Controls.Add(new LiteralControl(@"
                        </div>
                        "));
        }


        /// <summary>
        /// Vets a link before it goes into an href: null or empty comes back unchanged, a rejected
        /// link becomes "", and anything else is trimmed and HTML-encoded.
        /// </summary>
        private static string ToLinkAttribute(string link)
        {
            if (string.IsNullOrEmpty(link)) return link;
            string value = link.Trim();
            Uri uri;
            if (Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                // An absolute URI passes only with the http or https scheme; any other scheme
                // turns into "".
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return "";
            }
            else
            {
                int colon = value.IndexOf(':');
                int delimiter = value.IndexOfAny(new char[] { '/', '?', '#' });
                // For a relative value, a colon before the first '/', '?' or '#' reads as a scheme
                // prefix and is rejected. For example, "tips/a:b" has its colon at 6 and its '/'
                // at 4, so it is kept.
                if (colon >= 0 && (delimiter < 0 || colon < delimiter)) return "";
            }
            return SPHttpUtility.HtmlEncode(value);
        }


        /// <summary>
        /// Writes one tip as a table: an image cell when ImageURL is set, and the title and text,
        /// wrapped in an anchor when the vetted link is non-empty.
        /// </summary>
        protected void PrintTip(string link, string title, string text)
        {
            link = ToLinkAttribute(link);
            // The title is encoded here, but text is written as given; the callers here encode
            // field and feed text beforehand, so only the configuration message carries markup.
            title = (title == null ? null : SPHttpUtility.HtmlEncode(title));
            Controls.Add(new LiteralControl(@"
                                <table id='Tip_0'><tr>
                                    " + (ImageURL == null || ImageURL == "" ? "" : "<td style='vertical-align: top;'><img src='" + SPHttpUtility.HtmlEncode(ImageURL) + @"' border='0' /></td>") + @"
                                    <td>
                                    " + (link == "" ? "" : "<a style='text-decoration: inherit; color: inherit;' href='" + link + @"'>") + @"
                                        " + (title == "" ? "" : @"<span style='font-weight: bold;' id='Title_0'>" + title + "</span><br />") + @"
                                        <span id='Text_0'>" + text + @"</span>
                                    " + (link == "" ? "" : "</a>") + @"
                                    </td>
                                </tr></table>
                                "));
        }


        /// <summary>
        /// Chooses and renders one tip. Nothing is rendered beyond a message when the license check
        /// fails, the settings are incomplete or any step throws.
        /// </summary>
        protected override void CreateChildControls()
        {
            try
            {
                // validate license
                if (!LicenseManager.Instance.ValidateKey("ActiveTipWebPart"))
                {
                    // The exception is caught by the outer catch, which renders the error message
                    // and passes the exception to PrintException.
                    throw new LicenseException("<strong><u>Your trial license has expired.</u> Please purchase a valid license from http://www.galvorix.com/ if you wish to continue using this product.</strong>");
                }

                // check for configuration
                if ((DataSource == DataSourceEnum.RSS && (RSSURL == "" || RSSURL == null)) ||
                    (DataSource == DataSourceEnum.SPList && (SPListName == "" || SPListName == null)))
                {
                    // The check catches an RSS source without a URL or a list source without a
                    // list name. Since SPList is the default source, a newly added part with no
                    // list set stops here. Returning before base.CreateChildControls leaves this
                    // message as the only output.
                    Controls.Add(new LiteralControl(@"<strong>You have not configured this web part yet. Please modify this web part's properties.</strong><br /><br />"));
                    return;
                }

                // prepare the html elements
                base.CreateChildControls();

                // pick the tip to display
                string title, link, text;
                int index;
                // The outer switch picks the selection rule and the inner switches pick the
                // source; the EveryDay and EveryLoad branches differ only in how the index is
                // computed.
                switch (ShowNewTip)
                {
                    case ShowNewTipEnum.EveryDay:
                        // switch by data source
                        switch (DataSource)
                        {
                            case DataSourceEnum.SPList:
                                // find the tip for today
                                SPList l = SPContext.Current.Web.Lists[SPListName];
                                // The index is zero-based for the item collection. For example, on
                                // day 45 with 10 items, 45 % 10 gives index 5; an empty list makes
                                // the modulo throw DivideByZeroException.
                                index = DateTime.Now.DayOfYear % l.Items.Count;
                                SPListItem li = l.Items[index];

                                // convert spfields to text
                                link = (TipLinkField == "" ? "" : l.Fields[TipLinkField].GetFieldValueAsText(li[TipLinkField]));
                                // An empty field name skips the lookup and yields ""; otherwise
                                // the field turns the item's raw value into display text.
                                title = (TipTitleField == "" ? "" : l.Fields[TipTitleField].GetFieldValueAsText(li[TipTitleField]));
                                // Only the body text is encoded at this point; PrintTip encodes
                                // the title and vets the link.
                                text = (TipTextField == "" ? "" : SPHttpUtility.HtmlEncode(l.Fields[TipTextField].GetFieldValueAsText(li[TipTextField])));

                                // check for output errors
                                if (title == "" || title == null)
                                {
                                    // When both title and body come out empty, the text is
                                    // replaced by an instruction to pick a field, so the table is
                                    // not blank.
                                    if (text == "" || text == null)
                                    {
                                        text = "<strong>Please select either a tip title field or a tip body field; otherwise, there is nothing is display. Please modify this web part's properties.</strong>";
                                    }
                                }

                                // print the tip we found
                                PrintTip(link, title, text);
                                break;
                            case DataSourceEnum.RSS:
                                // retrieve the rss feed
                                string doc;
                                try
                                {
                                    // The feed is fetched with a plain HTTP GET and read to the
                                    // end as one string before any parsing happens.
                                    System.Net.HttpWebRequest webRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(RSSURL);
                                    using (System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)webRequest.GetResponse())
                                    using (System.IO.StreamReader sr = new System.IO.StreamReader(webResponse.GetResponseStream()))
                                    {
                                        doc = sr.ReadToEnd();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The failure is rewrapped with a readable message and the
                                    // original kept as the inner exception, and the outer catch
                                    // reports it.
                                    throw new Exception("Cannot retrieve the RSS feed. Check your permissions for accessing the feed and try again.", ex);
                                }

                                // parse the rss feed and prepare for output
                                System.Xml.XmlDocument d;
                                try
                                {
                                    d = new System.Xml.XmlDocument();
                                    d.LoadXml(doc);
                                }
                                catch (Exception ex)
                                {
                                    // The same wrapping applies when the response is not
                                    // well-formed XML.
                                    throw new Exception("Cannot parse the RSS feed. Check the XML format of the feed and try again.", ex);
                                }

                                // The modulo is taken before the + 1, giving 1..count, which fits
                                // XPath's one-based positions. For example, on day 45 with 7
                                // items, 45 % 7 + 1 gives 4, so item[4] is used.
                                index = DateTime.Now.DayOfYear % d.SelectNodes("/rss/channel/item").Count + 1;
                                System.Xml.XmlNode n = d.SelectSingleNode("/rss/channel/item[" + index + "]");
                                // The title, link and description child elements are read from the
                                // chosen item; only the description is encoded here.
                                title = n.SelectSingleNode("title").InnerText;
                                link = n.SelectSingleNode("link").InnerText;
                                text = SPHttpUtility.HtmlEncode(n.SelectSingleNode("description").InnerText);

                                // print the tip we found
                                PrintTip(link, title, text);
                                break;
                        }
                        break;
                    case ShowNewTipEnum.EveryLoad:
                        // switch by data source
                        switch (DataSource)
                        {
                            case DataSourceEnum.SPList:
                                // predefine a random generator
                                Random r = new Random();

                                // find a random tip
                                SPList l = SPContext.Current.Web.Lists[SPListName];
                                // Next(count) returns 0..count-1; for an empty list it returns 0,
                                // and the item lookup then throws into the outer catch.
                                index = r.Next(l.Items.Count);
                                SPListItem li = l.Items[index];

                                // convert spfields to text
                                link = (TipLinkField == "" ? "" : l.Fields[TipLinkField].GetFieldValueAsText(li[TipLinkField]));
                                title = (TipTitleField == "" ? "" : l.Fields[TipTitleField].GetFieldValueAsText(li[TipTitleField]));
                                text = (TipTextField == "" ? "" : SPHttpUtility.HtmlEncode(l.Fields[TipTextField].GetFieldValueAsText(li[TipTextField])));

                                // check for output errors
                                if (title == "" || title == null)
                                {
                                    if (text == "" || text == null)
                                    {
                                        text = "<strong>Please select either a tip title field or a tip body field; otherwise, there is nothing is display. Please modify this web part's properties.</strong>";
                                    }
                                }

                                // print the tip we found
                                PrintTip(link, title, text);
                                break;
                            case DataSourceEnum.RSS:
                                // retrieve the rss feed
                                string doc;
                                try
                                {
                                    System.Net.HttpWebRequest webRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(RSSURL);
                                    using (System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)webRequest.GetResponse())
                                    using (System.IO.StreamReader sr = new System.IO.StreamReader(webResponse.GetResponseStream()))
                                    {
                                        doc = sr.ReadToEnd();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception("Cannot retrieve the RSS feed. Check your permissions for accessing the feed and try again.", ex);
                                }

                                // parse the rss feed and prepare for output
                                System.Xml.XmlDocument d;
                                try
                                {
                                    d = new System.Xml.XmlDocument();
                                    d.LoadXml(doc);
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception("Cannot parse the RSS feed. Check the XML format of the feed and try again.", ex);
                                }

                                int rssitems = d.SelectNodes("/rss/channel/item").Count;
                                // The + 1 shifts Next's range of 0..rssitems-1 into XPath's range
                                // of 1..rssitems. For example, with 7 items a draw of 0 selects
                                // item[1].
                                index = new Random().Next(rssitems) + 1;
                                System.Xml.XmlNode n = d.SelectSingleNode("/rss/channel/item[" + index + "]");
                                title = n.SelectSingleNode("title").InnerText;
                                link = n.SelectSingleNode("link").InnerText;
                                text = SPHttpUtility.HtmlEncode(n.SelectSingleNode("description").InnerText);

                                // print the tip we found
                                PrintTip(link, title, text);
                                break;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // print error message
                Controls.Add(new LiteralControl(@"<strong>Unable to render the web part. Please open properties and review the settings.</strong><br /><br />"));
                // Reached for the license, fetch, parse and lookup failures above; the message is
                // added first, then the exception is passed to ArkUI.Instance.PrintException.
                ArkUI.Instance.PrintException(this, ex);
            }
        }
    }
}
