using System;
using Sage.Common.Actions;
using Sage.Common.Metadata.Model;
using Sage.Integration.Presentation.Xml;
using Sage.Integration.Presentation.Model;
namespace Sage.Integration.Presentation
{
    /// <summary>
    /// The base result carries no data. Each action's ResultConstructor picks the concrete subclass
    /// that its emitted code fills.
    /// </summary>
    public class PresentationActionResult
    {
    }

    /// <summary>
    /// Defines a result that holds values about a label action.
    /// </summary>
    public class LabelActionResult : PresentationActionResult
    {
        public String Label;
        public String Value;
        public String Image;

        /// <summary>
        /// Fields start as String.Empty rather than null, so skipped expressions render as empty
        /// text.
        /// </summary>
        public LabelActionResult()
        {
            Label = String.Empty;
            Value = String.Empty;
            Image = String.Empty;
        }
    }

    /// <summary>
    /// Defines a result that holds values about a link label action.
    /// </summary>
    public class LinkLabelActionResult : LabelActionResult
    {
        public String Description;

        public LinkLabelActionResult()
        {
            Description = String.Empty;
        }
    }
}
