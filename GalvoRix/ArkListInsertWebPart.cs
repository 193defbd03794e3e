/*
 * Inserts items into a SharePoint list from XML produced by XSL. ListInsert builds the source XML
 * in one of two ways: it transforms the list's field definitions with InsertXSL, or it takes
 * ark.GetTransformedRoot(InsertXSL). Each rowset/row/fields element then becomes one new item,
 * with each field child giving a value by internal name or title. Before each insert, the
 * Duplicates setting can build a CAML Where from the row and then delete the matching items or
 * skip the row. CreateChildControls uses Execution to decide whether ListInsert runs, and any
 * error goes to ProcessError.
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

using System.Xml;
using System.Net.Mail;

using GalvoRix;

namespace GalvoRix
{
    public class ArkListInsertWebPart : ArkContextWebPart
    {
        /// <summary>
        /// KeepBoth inserts without checking. KeepOld skips a row when a match exists. KeepNew
        /// deletes every match and then inserts.
        /// </summary>
        public enum DuplicateBehavior
        {
            KeepBoth,
            KeepOld,
            KeepNew,
        }

        /// <summary>
        /// Immediate runs on every control creation. CallBack runs only on callbacks, PostBack only
        /// on postbacks, and XSLCondition only when the condition's result is "TRUE" in any letter
        /// case.
        /// </summary>
        public enum ExecutionBehavior
        {
            Immediate,
            CallBack,
            PostBack,
            XSLCondition,
        }


        #region Properties

        /// <summary>
        /// Whichever way it is used, the output must have a root rowset element containing
        /// row/fields elements.
        /// </summary>
        [Category("Ark List Insert")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Insert XSL"), Description("XSL that should be applied to the rowset XML to genereate HTML")]
        [Browsable(true)]
        public string InsertXSL { get; set; }

        [Category("Ark List Insert")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("List Name XSL"), Description("XSL to determine the name of the list.")]
        [Browsable(true)]
        public string ListNameXSL { get; set; }

        /// <summary>
        /// When set, InsertXSL receives one row listing every list field with empty content.
        /// </summary>
        [Category("Ark List Insert")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Use Field Feed"), Description("If checked, Insert XSL will be applied to the list of fields instead of to root.")]
        [Browsable(true)]
        public bool UseFieldFeed { get; set; }

        /// <summary>
        /// An unset value is KeepBoth, the enum's first member, so no duplicate check runs.
        /// </summary>
        [Category("Ark List Insert")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Ignore Duplicates"), Description("If checked, duplicate records will not be inserted.")]
        [Browsable(true)]
        public DuplicateBehavior Duplicates { get; set; }


        /// <summary>
        /// An unset value is Immediate, so the insert runs each time the part builds its controls.
        /// </summary>
        [Category("Ark List Insert")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Execution Behavior"), Description("When should the insertion actually take place?")]
        [Browsable(true)]
        public ExecutionBehavior Execution { get; set; }

        /// <summary>
        /// Read only when Execution is XSLCondition.
        /// </summary>
        [Category("Ark List Insert")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Execution Condition XSL"), Description("")]
        [Browsable(true)]
        public string ExecutionConditionXSL { get; set; }

        #endregion

        protected void ListInsert()
        {
            string listName = ark.ProcessVariables(ListNameXSL);

            SPList list = SPContext.Current.Web.Lists[listName];

            if (list == null)
                throw new Exception("Unable to determine list. Check the name.");

            // Lets the parent web accept the Add, Update and Delete calls below during a GET
            // request.
            list.ParentWeb.AllowUnsafeUpdates = true;


            string xml = "";

            if (UseFieldFeed)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<rowset><row><fields>\n");

                foreach (SPField field in list.Fields)
                {
                    sb.Append("  <field title='" + System.Security.SecurityElement.Escape(field.Title) + "' internalName='" + field.InternalName + "' hidden='" + field.Hidden + "'></field>\n");
                }

                sb.Append("</fields></row></rowset>\n");
                xml = ark.Transform(sb.ToString(), InsertXSL);
            }
            else
            {
                xml = ark.GetTransformedRoot(InsertXSL);
            }

            XmlDocument doc = new XmlDocument();
            // Malformed XSL output makes LoadXml throw an XmlException, which reaches
            // ProcessError.
            doc.LoadXml(xml);

            // The path is relative to the document node, so rowset must be the root element.
            XmlNodeList nodes = doc.SelectNodes("rowset/row/fields");

            foreach (XmlNode row in nodes)
            {
                bool insert = true;

                if (Duplicates == DuplicateBehavior.KeepOld || Duplicates == DuplicateBehavior.KeepNew)
                {
                    StringBuilder delQuery = new StringBuilder();
                    delQuery.Append("<Where>\n");

                    // Only fields marked validateDuplicate='False' are left out of the match. All
                    // other fields take part.
                    XmlNodeList fieldChildren = row.SelectNodes("field[not(@validateDuplicate) or @validateDuplicate != 'False']");

                    // The CAML And takes exactly two children, so the conditions are paired and the
                    // pairs chained. With three fields the result is And(And(Eq0,Eq1),Eq2), with five
                    // And(And(And(Eq0,Eq1),And(Eq2,Eq3)),Eq4). Two fields give one And and a single
                    // field gives a bare Eq.
                    for (int pair = 2; pair < fieldChildren.Count; pair += 2)
                        delQuery.Append("  <And>\n");

                    int fcCounter = 0;
                    foreach (XmlNode field in fieldChildren)
                    {
                        // An even-index field opens a pair's And unless it is the last field. The
                        // last field then sits alone in the enclosing And.
                        if (fcCounter % 2 == 0 && fcCounter != fieldChildren.Count - 1)
                            delQuery.Append("  <And>\n");

                        // internalName is preferred over title. A field with neither attribute
                        // throws a NullReferenceException.
                        string queryTitle = (field.Attributes["internalName"] == null) ? field.Attributes["title"].Value : field.Attributes["internalName"].Value;

                        // Value Type is the list field's SPFieldType name, and the compared text
                        // is escaped.
                        delQuery.Append("    <Eq><FieldRef Name='" + list.Fields[queryTitle].InternalName + "' /><Value Type='" + list.Fields[queryTitle].Type + "'>" + System.Security.SecurityElement.Escape(field.InnerText) + "</Value></Eq>\n");

                        if (fcCounter % 2 == 1)
                            delQuery.Append("  </And>\n");
                        // A complete pair after the first closes the chain's And around it, unless
                        // more fields follow that the outermost And takes.
                        if (fcCounter % 2 == 1 && fcCounter >= 3 && fcCounter < fieldChildren.Count - 1)
                            delQuery.Append("  </And>\n");

                        fcCounter++;
                    }
                    // Closes the outermost And, which only exists when there are three or more
                    // conditions.
                    if (fieldChildren.Count >= 3)
                        delQuery.Append("  </And>\n");

                    delQuery.Append("</Where>\n");

                    SPQuery query2 = new SPQuery();
                    query2.Query = delQuery.ToString();

                    SPListItemCollection readdItems = list.GetItems(query2);

                    // All matching items are deleted before the new item is added.
                    if (Duplicates == DuplicateBehavior.KeepNew)
                        while (readdItems.Count >= 1)
                            readdItems[0].Delete();

                    if (Duplicates == DuplicateBehavior.KeepOld && readdItems.Count >= 1)
                        insert = false;
                }

                if (insert)
                {
                    SPListItem item = list.Items.Add();

                    // All child nodes are written, including fields excluded from the duplicate
                    // match.
                    foreach (XmlNode field in row.ChildNodes)
                    {
                        string title = (field.Attributes["internalName"] == null) ? field.Attributes["title"].Value : field.Attributes["internalName"].Value;

                        // An unknown field aborts the remaining rows. Items from earlier rows have
                        // already been saved by then.
                        if (!list.Fields.ContainsField(title))
                            throw new Exception("Unable to find field '" + title + "'");

                        // Author is set to the user looked up in AllUsers by the field's text, not
                        // to the raw string.
                        if (title == "Author" || title == "Created By")
                        {
                            try
                            {
                                item[title] = SPContext.Current.Web.AllUsers[field.InnerText];
                            }
                            catch (Exception exc)
                            {
                                throw new Exception("Cannot assign Author '" + field.InnerText + "': " + exc.Message);
                            }
                        }
                        else
                        {
                            item[title] = field.InnerText;
                        }
                    }
                    // Nothing is saved until Update, so a throw inside the field loop leaves this
                    // item unsaved.
                    item.Update();
                }
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            try
            {
                if (Execution == ExecutionBehavior.Immediate)
                {
                    ListInsert();
                }
                else if (Execution == ExecutionBehavior.CallBack)
                {
                    if (Page.IsCallback)
                        ListInsert();
                }
                else if (Execution == ExecutionBehavior.PostBack)
                {
                    if (Page.IsPostBack)
                        ListInsert();
                }
                else if (Execution == ExecutionBehavior.XSLCondition)
                {
                    if (ark.GetTransformedRoot(ExecutionConditionXSL).ToUpper() == "TRUE")
                        ListInsert();
                }
            }
            catch (Exception ex)
            {
                ProcessError(ex);
            }
        }

        /// <summary>
        /// Puts ArkListInsertToolPart in the base array's third slot.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            ToolPart[] toolparts = base.GetToolParts();
            toolparts[2] = new ArkListInsertToolPart();
            return toolparts;
        }
    }
}
