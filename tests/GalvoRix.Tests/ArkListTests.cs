/*
 * Checks the list display and list insert parts against the Tasks list kept in the test site file.
 * Display tests set a list name, a CAML query and stylesheets, and read rows shaped as
 * /rowset/row/fields with field and linked elements. Insert tests build rows with InsertXSL, then
 * read the Tasks items back with TestSite.Tasks. The Duplicates and Execution settings decide what
 * happens to matching items and when the insert runs. Each scenario starts from Reset, so the list
 * holds its three base items (Alpha, Beta, Gamma) again.
 */
using System.Linq;
using Xunit;

namespace GalvoRix.Tests
{
    public class ArkListTests
    {
        /// <summary>
        /// For each row this prints Title | the linked Tip's Title | the linked AssignedTo's EMail
        /// | the Notes nodes copied as they are, with ";" closing the row.
        /// </summary>
        private const string Rows = "<xsl:for-each select='/rowset/row/fields'><xsl:value-of select=\"field[@internalName='Title']\"/>|" +
            "<xsl:value-of select=\"linked[@internalName='Tip']/field[@internalName='Title']\"/>|" +
            "<xsl:value-of select=\"linked[@internalName='AssignedTo']/field[@internalName='EMail']\"/>|" +
            "<xsl:copy-of select=\"field[@internalName='Notes']/node()\"/>;</xsl:for-each>";

        private readonly TestSite site = TestSite.Shared;

        private static string Xsl(string body)
        {
            // The xml output method, so list XML such as CAML and rowsets comes out as XML text.
            return TestSite.Xsl(body, "xml");
        }

        /// <summary>
        /// The extra name/value pairs are appended after the defaults. A later pair replaces an
        /// earlier one, so they can override a default, for example CDataFields with "".
        /// </summary>
        private void Display(params string[] more)
        {
            // Tip is named a URL field and AssignedTo a username field; both come back as linked
            // elements. Notes is named a CDATA field.
            site.Reset("ArkListDisplay", new[] { "Command", "$<list=\"Tasks\">", "ListNameXSL", Xsl("<xsl:value-of select='/root/list'/>"),
                "CAMLQueryXSL", Xsl("<Where><Eq><FieldRef Name='Status'/><Value Type='Text'>New</Value></Eq></Where>"),
                "DisplayXSL", Xsl(Rows), "UrlFields", "Tip", "UsernameFields", "AssignedTo", "CDataFields", "Notes" }.Concat(more).ToArray());
        }

        [Fact]
        public void DisplayRendersTheQueriedRowsWithLinkedItems()
        {
            Display();
            // The Status=New query keeps Alpha and Gamma. Gamma has no tip, assignee or notes, so
            // its three pieces are empty. Notes held as CDATA is plain text, so copy-of prints its
            // markup escaped.
            Assert.Contains("Alpha|Tip two|bob@example.org|&lt;b&gt;one &amp; two&lt;/b&gt;;Gamma|||;", site.Get("/ArkListDisplay.aspx").Body);

            // at most Max Records rows; a field that is no CDATA field is XML
            Display("MaxRecordsXSL", Xsl("1"), "CDataFields", "");
            string body = site.Get("/ArkListDisplay.aspx").Body;
            Assert.Contains("Alpha|Tip two|bob@example.org|<b>one &amp; two</b>;", body);
            Assert.DoesNotContain("Gamma|", body);
        }

        [Fact]
        public void ExportIsADownloadThroughExportXsl()
        {
            // ExportID names an export. A request whose export parameter equals it gets the
            // ExportXSL output.
            Display("ExportID", "report", "ExportXSL", Xsl("<xsl:for-each select='/rowset/row/fields'>[<xsl:value-of select=\"field[@internalName='Title']\"/>]</xsl:for-each>"));
            Response export = site.Get("/ArkListDisplay.aspx?export=report");
            // The file name is the export id plus .html.
            Assert.Equal("attachment; filename=report.html", export.Headers["Content-Disposition"]);
            Assert.Contains("[Alpha][Gamma]", export.Body);
            // The download holds only the stylesheet output, without the page around it.
            Assert.DoesNotContain("<html>", export.Body);
            Assert.DoesNotContain("</form>", export.Body);

            // With format=PDF, the response is a page that has a form but none of the rows.
            string pdf = site.Get("/ArkListDisplay.aspx?export=report&format=PDF").Body;
            Assert.DoesNotContain("Alpha", pdf);
            Assert.Contains("</form>", pdf);
            // An export parameter that does not match ExportID leaves the ordinary display in
            // place.
            Assert.Contains("Alpha|", site.Get("/ArkListDisplay.aspx?export=other").Body);
        }

        [Fact]
        public void DisplaySettingsPanel()
        {
            // This part's controls are named under ToolPart2, not ToolPart1.
            const string Url = "/ArkListDisplay.aspx?ToolPaneView=2", Part = "ctl00$ToolPane$ToolPart2$";
            Display();
            string pane = site.Get(Url).Body;
            Assert.Contains("&lt;xsl:value-of select=&#39;/root/list&#39;/&gt;", pane);
            // The UrlFields textarea content starts on the line after the tag.
            Assert.Contains("\nTip</textarea>", pane);

            // Display XSL's default template lists the rows in a table
            string template = site.Submit(Url, pane, "__EVENTTARGET", Part + "ctlDisplayXSL_Default").Body;
            // The default display template takes its column headers from the first row's fields
            // whose hidden attribute is False.
            Assert.Contains("&lt;xsl:for-each select=&#39;row[1]/fields/field[@hidden=&quot;False&quot;", template);

            // Only MaxRecords and ExportID are changed. The other settings are posted back from
            // the pane as they were.
            Assert.Equal(302, site.Submit(Url, pane, Part + "ctlMaxRecordsXSL", Xsl("1"), Part + "ctlExportID", "report", "ctl00$ToolPane$Apply", "Apply").Status);
            Assert.Equal("report", site.Setting("ArkListDisplay", "ExportID"));
            Assert.Equal("Tip", site.Setting("ArkListDisplay", "UrlFields"));
            Assert.Equal("$<list=\"Tasks\">", site.Setting("ArkListDisplay", "Command"));
            string body = site.Get("/ArkListDisplay.aspx").Body;
            Assert.Contains("Alpha|", body);
            Assert.DoesNotContain("Gamma|", body);
        }

        /// <summary>
        /// Row builds a New item with a Title. Its author field is addressed by its title, not by
        /// an internal name, and carries validateDuplicate='False'.
        /// </summary>
        private static string Row(string title, string author = "alice")
        {
            return "<row><fields><field internalName='Title'>" + title + "</field><field internalName='Status'>New</field>" +
                "<field title='Created By' validateDuplicate='False'>" + author + "</field></fields></row>";
        }

        /// <summary>
        /// Resets the insert part over the Tasks list and fetches the page once. Under Immediate
        /// execution, that single GET performs the insert.
        /// </summary>
        private string Insert(string rows, string duplicates = "KeepBoth", string execution = "Immediate", params string[] more)
        {
            // The extra pairs come last, so they can replace InsertXSL, as the field feed case
            // does.
            site.Reset("ArkListInsert", new[] { "ListNameXSL", Xsl("Tasks"), "InsertXSL", Xsl("<rowset>" + rows + "</rowset>"),
                "Duplicates", duplicates, "Execution", execution }.Concat(more).ToArray());
            return site.Get("/ArkListInsert.aspx").Body;
        }

        [Fact]
        public void InsertAddsAnItemPerRow()
        {
            Insert(Row("Delta") + Row("Epsilon", "bob"));
            // The two rows are appended after the three base items, in row order.
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma", "Delta", "Epsilon" }, site.Tasks("Title"));
            // Authors are stored as "id;#display name" for the login given in the row. Skip(3)
            // reads only the new items.
            Assert.Equal(new[] { "1;#Alice Adams", "2;#Bob Brown" }, site.Tasks("Author").Skip(3));

            // over the list's own fields
            Insert("", "KeepBoth", "Immediate", "UseFieldFeed", "True", "InsertXSL", Xsl("<rowset><row><fields><xsl:for-each select=\"//field[@internalName='Title' or " +
                "@internalName='Status']\"><field internalName='{@internalName}'>Feed</field></xsl:for-each></fields></row></rowset>"));
            Assert.Equal("Feed", site.Tasks("Title").Last());
            Assert.Equal("Feed", site.Tasks("Status").Last());
        }

        [Fact]
        public void Duplicates()
        {
            // KeepBoth adds the row even though an Alpha already exists.
            Insert(Row("Alpha"), "KeepBoth");
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma", "Alpha" }, site.Tasks("Title"));
            // KeepOld adds nothing when an item already matches.
            Insert(Row("Alpha"), "KeepOld");
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, site.Tasks("Title"));
            // Beta is not New in the base list (the Status=New display query leaves it out), so
            // the row's Title and Status match no item and it is added. The author is not part of
            // the match.
            Insert(Row("Beta"), "KeepOld");
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma", "Beta" }, site.Tasks("Title"));
            // KeepNew deletes the matching Alpha and appends the new one at the end, with the new
            // row's author.
            Insert(Row("Alpha"), "KeepNew");
            Assert.Equal(new[] { "Beta", "Gamma", "Alpha" }, site.Tasks("Title"));
            Assert.Equal("1;#Alice Adams", site.Tasks("Author").Last());

            // five fields checked: the query's And conditions are chained in twos
            Insert("<row><fields><field internalName='Title'>Alpha</field><field internalName='Status'>New</field><field internalName='Notes'>&lt;b&gt;one &amp; two&lt;/b&gt;</field>" +
                "<field internalName='Tip'>http://intranet/Lists/Tips/2_.000, Tip two</field><field internalName='AssignedTo'>2;#Bob Brown</field></fields></row>", "KeepNew");
            Assert.Equal(new[] { "Beta", "Gamma", "Alpha" }, site.Tasks("Title"));
        }

        [Fact]
        public void Execution()
        {
            // With PostBack execution the first GET inserts nothing; the post that follows does.
            Insert(Row("Delta"), "KeepBoth", "PostBack");
            Assert.Equal(3, site.Tasks("Title").Length);
            site.Post("/ArkListInsert.aspx");
            Assert.Equal("Delta", site.Tasks("Title").Last());

            // With CallBack execution an ordinary postback inserts nothing. Only a callback
            // addressed to the part's control does.
            Insert(Row("Delta"), "KeepBoth", "CallBack");
            site.Post("/ArkListInsert.aspx");
            Assert.Equal(3, site.Tasks("Title").Length);
            site.Post("/ArkListInsert.aspx", "__CALLBACKID", "ctl00$PlaceHolderMain$ArkListInsert", "__CALLBACKPARAM", "");
            Assert.Equal("Delta", site.Tasks("Title").Last());

            // Only a condition output of exactly "true" runs the insert; "True " does not.
            Insert(Row("Delta"), "KeepBoth", "XSLCondition", "ExecutionConditionXSL", Xsl("True "));
            Assert.Equal(3, site.Tasks("Title").Length);
            Insert(Row("Delta"), "KeepBoth", "XSLCondition", "ExecutionConditionXSL", Xsl("true"));
            Assert.Equal("Delta", site.Tasks("Title").Last());
        }

        [Fact]
        public void InsertReportsAnUnknownFieldOrUser()
        {
            // Failures are reported on the page with HTML-encoded quotes.
            Assert.Contains("Unable to find field &#39;Nope&#39;", Insert("<row><fields><field internalName='Nope'>x</field></fields></row>"));
            Assert.Contains("Cannot assign Author &#39;nobody&#39;", Insert(Row("Delta", "nobody")));
            // Neither failing insert added an item.
            Assert.Equal(3, site.Tasks("Title").Length);
        }

        [Fact]
        public void InsertSettingsPanel()
        {
            const string Url = "/ArkListInsert.aspx?ToolPaneView=2", Part = "ctl00$ToolPane$ToolPart2$";
            // A false condition keeps the insert from running while the pane is checked.
            Insert(Row("Delta"), "KeepOld", "XSLCondition", "ExecutionConditionXSL", Xsl("false"));
            string pane = site.Get(Url).Body;
            Assert.Contains("value=\"KeepOld\" checked=\"checked\"", pane);
            Assert.Contains("&lt;row&gt;&lt;fields&gt;", pane);

            // The radio lists and the checkbox are changed in the form and stored on Apply.
            Assert.Equal(302, site.Submit(Url, pane, Part + "ctlDuplicates", "KeepNew", Part + "ctlExecution", "PostBack", Part + "ctlUseFieldFeed", "on",
                "ctl00$ToolPane$Apply", "Apply").Status);
            Assert.Equal("KeepNew", site.Setting("ArkListInsert", "Duplicates"));
            Assert.Equal("PostBack", site.Setting("ArkListInsert", "Execution"));
            Assert.Equal("True", site.Setting("ArkListInsert", "UseFieldFeed"));
            // The condition stylesheet goes round trip: rendered encoded in its textarea, decoded
            // by Form, and posted back unchanged.
            Assert.Equal(TestSite.Xsl("false", "xml"), site.Setting("ArkListInsert", "ExecutionConditionXSL"));
        }
    }
}
