/*
 * Defines a label action whose tag name is title and which otherwise behaves exactly as
 * LabelAction.
 */
using System.Xml.XPath;
using System.Xml.Schema;
using Sage.Utilities.DynamicCode;
using Sage.ObjectStore.Metadata;
using Sage.Common.Actions;
using ActionResolve = Sage.Common.Actions.Resolve;
using Sage.Common.Metadata;
using Sage.Common.Metadata.Model;
using Sage.Common.Syndication;
using Sage.Integration.Messaging;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Presentation.Model;
using Sage.Integration.Presentation.Xml;
using Sage.Integration.Presentation.Html;
using Sage.Integration.Presentation.Expressions;
using System.Reflection.Emit;
namespace Sage.Integration.Presentation
{
    /// <summary>
	/// Defines a presentation title action.
    /// </summary>
    public class TitleAction : LabelAction
    {
        protected override string TagName
        {
            // PresentationActions.Load compares types exactly, so it never marks a TitleAction
            // with ItemBreak, even when it is the first action.
            get { return "title"; }
        }
    }
}
