using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Reflection;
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
    /// Defines a presentation link label action.
    /// </summary>
    public class FeedLinkLabelAction : LinkLabelAction
    {
        #region Nested Types

        /// <summary>
        /// Defines constants used in the Xml that defines this action.
        /// </summary>
        private class XmlConstants
        {
            public const string PayloadPath = "payloadPath";
        }

        #endregion

        #region Static Members

        private static MethodInfo _oFeedLinkCollection_Find;
        private static MethodInfo _oFeedLink_getUri;

        /// <summary>
        /// Binds FeedLinkCollection.Find(string) and the FeedLink.Uri getter once. A missing member
        /// would fail at type initialization.
        /// </summary>
        static FeedLinkLabelAction()
        {
            _oFeedLinkCollection_Find = typeof(FeedLinkCollection).GetMethod("Find", new[] { typeof(string) });
            _oFeedLink_getUri = typeof(FeedLink).GetProperty("Uri").GetGetMethod();
        }

        #endregion

        #region Fields

        private string _strPayloadPath;
        
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new link label action.
        /// </summary>
        public FeedLinkLabelAction()
            : base()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the payload path.
        /// </summary>
        public string PayloadPath
        {
            get { return _strPayloadPath; }
            set { _strPayloadPath = value; }
        }
                
        #endregion

        #region Public Methods

        #endregion

        #region Protected Properties
        #endregion

        #region Protected Methods

        /// <summary>
        /// Loads a single attribute.
        /// </summary>
        /// <param name="name">Name of the argument.</param>
        /// <param name="value">Value of the argument.</param>
        protected override void OnLoadAttribute(string name, string value)
        {
            switch (name)
            {
                case "payloadPath":
                    _strPayloadPath = value;
                    break;
                default:
                    base.OnLoadAttribute(name, value);
                    break;
            }
        }

        /// <summary>
        /// Called to set the value on the result.
        /// </summary>
        /// <param name="source">Source Action builder.</param>
        /// <param name="target">Target Action builder.</param>
        /// <param name="localResult">Variable that holds the result of this instance.</param>
        protected override void OnSetValue(ISourceObjectActionBuilder source, ITargetPresentationActionBuilder target, LocalBuilder localResult)
        {
            // Replaces the value expression entirely. The value becomes the URI of the link found
            // by payload path in the source's Links collection.
            IILGenerator IL = target.IL;
            LocalBuilder localLink = source.GetTempLocal("fllal", typeof(FeedLink));

            // Get a label to jump to when no link is found.
            Label ldSetResult = IL.DefineLabel();

            // Find the link.
            source.PushValue("Links");
            // _strPayloadPath is pushed as a literal. BuildDefaultActions sets it to "<type
            // name>\<property name>".
            IL.Emit(OpCodes.Ldstr, _strPayloadPath);
            IL.Emit(OpCodes.Call, _oFeedLinkCollection_Find);
            IL.Emit(OpCodes.Stloc, localLink);
            // Compares the found link with null and skips the store when no link matches. Value
            // then keeps its String.Empty default.
            IL.Emit(OpCodes.Ldnull);
            IL.Emit(OpCodes.Ldloc, localLink);
            IL.Emit(OpCodes.Ceq);
            IL.Emit(OpCodes.Brtrue, ldSetResult);

            // Push the value to set.
            IL.Emit(OpCodes.Ldloc, localResult);
            IL.Emit(OpCodes.Ldloc, localLink);
            // The stack now holds the result and the link's Uri. Stfld into Value assumes the
            // getter's type is assignable to String.
            IL.Emit(OpCodes.Call, _oFeedLink_getUri);

            // Set the label to the value.
            IL.Emit(OpCodes.Stfld, _oLabelActionResult_Value);

            // Mark that we can go here.
            IL.MarkLabel(ldSetResult);
        }
        #endregion

        #region Internal Methods
        #endregion
    }
}
