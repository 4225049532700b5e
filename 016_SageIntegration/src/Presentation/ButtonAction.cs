/*
 * Defines a label action that differs from LabelAction only in its tag name; attribute loading,
 * the generated code that fills a LabelActionResult, and attribute and content rendering are all
 * inherited unchanged.
 */
using System.Xml.Schema;
using System.Xml.XPath;
using Sage.Utilities.DynamicCode;
using Sage.Common.Metadata;
using Sage.Common.Metadata.Model;
using Sage.Common.Syndication;
using Sage.Integration.Presentation.Model;
using Sage.Integration.Presentation.Html;
using Sage.Integration.Presentation.Xml;
using Sage.Integration.Presentation.Expressions;
using System.Reflection.Emit;
using Sage.Common.Actions;

using PropertySyndication = Sage.Common.Syndication.Property;
using Sage.Integration.Client;
using Sage.Integration.Messaging.Model;

namespace Sage.Integration.Presentation
{
    public class ButtonAction : LabelAction
    {
        #region Constructors
        /// <summary>
        /// Creates a new button action.
        /// </summary>
        public ButtonAction()
            : base()
        {   }
        #endregion

        #region Protected Properties

        /// <summary>
        /// This override is the whole difference from LabelAction; PresentationActions registers
        /// this type under the matching button key.
        /// </summary>
        protected override string TagName
        {
            get { return "button"; }
        }

        #endregion
    }
}
