/*
 * Extends the context tool part with the settings of the list insert web part: two XSL boxes, a
 * checkbox, two radio lists built from that part's nested enums, and a condition XSL box. It uses
 * the inherited Create helpers, so each XSL box gets the same Format and Default Template buttons
 * and handlers. ApplyChanges writes every value back onto the selected ArkListInsertWebPart.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.DirectoryServices;

namespace GalvoRix
{
    internal class ArkListInsertToolPart : ArkContextToolPart
    {
        // Text boxes for the controls.
        private TextBox ctlInsertXSL;
        private TextBox ctlListNameXSL;
        private CheckBox ctlUseFieldFeed;
        private RadioButtonList ctlDuplicates;
        private RadioButtonList ctlExecution;
        private TextBox ctlExecutionConditionXSL;

        public ArkListInsertToolPart()
        {
            this.Title = "Ark List Insert Properties";
        }

        /// <summary>
        /// The cast throws if the selected web part is not an ArkListInsertWebPart.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Link the controls to the parent web part.
            ArkListInsertWebPart myWebPart = (ArkListInsertWebPart)this.ParentToolPane.SelectedWebPart;

            // Add the controls to the tool pane.
            this.Controls.Add(new LiteralControl("<br />"));

            this.ctlInsertXSL = CreateXslTextBox("ctlInsertXSL", myWebPart.InsertXSL, "Insert XSL", true);
            this.ctlListNameXSL = CreateXslTextBox("ctlListNameXSL", myWebPart.ListNameXSL, "List Name XSL", true);
            this.ctlUseFieldFeed = CreateCheckbox("ctlUseFieldFeed", myWebPart.UseFieldFeed, "Use Field Feed");
            // The stored enum value is passed by name so that it matches one of the items
            // CreateRadioList generates from the same enum type.
            this.ctlDuplicates = CreateRadioList("ctlDuplicates", myWebPart.Duplicates.ToString(), "Ignore Duplicates", typeof(ArkListInsertWebPart.DuplicateBehavior));
            this.ctlExecution = CreateRadioList("ctlExecution", myWebPart.Execution.ToString(), "Execution Behavior", typeof(ArkListInsertWebPart.ExecutionBehavior));
            this.ctlExecutionConditionXSL = CreateXslTextBox("ctlExecutionConditionXSL", myWebPart.ExecutionConditionXSL, "Execution Condition XSL (must evaluate to True or False)", true);
        }

        /// <summary>
        /// Apply any changes to the Web Part.        
        /// </summary>
        public override void ApplyChanges()
        {
            ArkListInsertWebPart myWebPart = (ArkListInsertWebPart)this.ParentToolPane.SelectedWebPart;
            myWebPart.InsertXSL = this.ctlInsertXSL.Text;
            myWebPart.ListNameXSL = this.ctlListNameXSL.Text;
            myWebPart.UseFieldFeed = this.ctlUseFieldFeed.Checked;
            // Enum.Parse turns the selected item's name back into the enum, reversing the ToString
            // used when the list was built; it throws if SelectedValue is empty or not a member
            // name.
            myWebPart.Duplicates = (ArkListInsertWebPart.DuplicateBehavior)Enum.Parse(typeof(ArkListInsertWebPart.DuplicateBehavior), ctlDuplicates.SelectedValue);
            myWebPart.Execution = (ArkListInsertWebPart.ExecutionBehavior)Enum.Parse(typeof(ArkListInsertWebPart.ExecutionBehavior), ctlExecution.SelectedValue);
            myWebPart.ExecutionConditionXSL = this.ctlExecutionConditionXSL.Text;
        }
    }
}
