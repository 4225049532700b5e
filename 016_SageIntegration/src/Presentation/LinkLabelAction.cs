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
using System.Web;

namespace Sage.Integration.Presentation
{
    /// <summary>
    /// Defines a presentation link label action.
    /// </summary>
    public class LinkLabelAction : LabelAction
    {
        #region Nested Types

        /// <summary>
        /// Defines constants used in the Xml that defines this action.
        /// </summary>
        private class XmlConstants
        {
            public const string Description = "description";
        }

        #endregion

        #region Static Members

        /// <summary>
        /// Stores field infos for <see cref="LinkLabelActionResult"/> members.
        /// </summary>
        private static FieldInfo _oLinkLabelActionResult_Description;

        /// <summary>
        /// Stores the constructor for the <c>LinkLabelActionResult</c>.
        /// </summary>
        private static ConstructorInfo _oLinkLabelActionResult_Constructor;

        /// <summary>
        /// Resolves the Description field and the result constructor once. GetConstructors()[0]
        /// assumes LinkLabelActionResult has a single public constructor.
        /// </summary>
        static LinkLabelAction()
        {
            Type type = typeof(LinkLabelActionResult);
            _oLinkLabelActionResult_Description = type.GetField("Description");
            _oLinkLabelActionResult_Constructor = typeof(LinkLabelActionResult).GetConstructors()[0];
        }

        #endregion

        #region Fields

        private string _strDescription;
        private ActionExpressionDetails _oDescriptionExpression;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new link label action.
        /// </summary>
        public LinkLabelAction()
            : base()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Description.
        /// </summary>
        public string Description
        {
            get { return _strDescription; }
            set { _strDescription = value; }
        }
        
        #endregion

        #region Public Methods

        #endregion

        #region Protected Properties

        /// <summary>
        /// Gets the action result constructor.
        /// </summary>
        protected override ConstructorInfo ResultConstructor
        {
            get { return _oLinkLabelActionResult_Constructor; }
        }

        /// <summary>
        /// Gets the action tag name.
        /// </summary>
        protected override string TagName
        {
            get { return "linklabel"; }
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Loads a single attribute.
        /// </summary>
        /// <param name="name">Name of the argument.</param>
        /// <param name="value">Value of the argument.</param>
        protected override void OnLoadAttribute(string name, string value)
        {
            // Only "description" is handled here. Every other name goes through LabelAction,
            // including its loaded-flag bookkeeping.
            switch (name)
            {
                case "description":
                    _strDescription = value;
                    break;
                default:
                    base.OnLoadAttribute(name, value);
                    break;
            }
        }

        /// <summary>
        /// Called when processing script for a label action.
        /// </summary>
        /// <param name="source">Source Action builder.</param>
        /// <param name="target">Target Action builder.</param>
        /// <param name="localResult">Variable that holds the result of this instance.</param>
        protected override void OnProcess(ISourceObjectActionBuilder source, ITargetPresentationActionBuilder target, LocalBuilder localResult)
        {
            // The label, value and image are emitted before the description, all against the same
            // result local.
            base.OnProcess(source, target, localResult);
            OnSetDescription(source, target, localResult);
        }

        /// <summary>
        /// Called to set the description on the result.
        /// </summary>
        /// <param name="source">Source Action builder.</param>
        /// <param name="target">Target Action builder.</param>
        /// <param name="localResult">Variable that holds the result of this instance.</param>
        protected virtual void OnSetDescription(ISourceObjectActionBuilder source, ITargetPresentationActionBuilder target, LocalBuilder localResult)
        {
            // Nothing to do if the value has no script.
            if (String.IsNullOrEmpty(_oDescriptionExpression.Formatted)) return;

            // Emits result.Description = <description expression>. The localResult must hold a
            // LinkLabelActionResult, which ResultConstructor ensures.
            IILGenerator IL = target.IL;

            // Push the label action result.
            IL.Emit(OpCodes.Ldloc, localResult);

            // Translate patterns and bindings from source into target.
            ActionExpression.PushValue(source, target, _oDescriptionExpression);

            // Set the description to the value.
            IL.Emit(OpCodes.Stfld, _oLinkLabelActionResult_Description);
        }

        /// <summary>
        /// Called to set the metadata for the action.
        /// </summary>
        /// <param name="metaData">Metadata</param>
        protected override void OnSetMetadata(ISMERuntimeObjectProperty metaData)
        {
            // The description is parsed after the base so it sees the same metadata. Description
            // never falls back to metadata.
            base.OnSetMetadata(metaData);
            // A null or empty description still gets parsed. OnSetDescription then skips emitting
            // because Formatted is empty.
            _oDescriptionExpression = ActionExpression.Parse(_strDescription, metaData);
        }

        /// <summary>
        /// Called to render the attributes for a label action.
        /// </summary>
        /// <param name="context">Context for render.</param>
        /// <param name="result">Result of label action.</param>
        protected override void OnRenderAttributes(XmlGeneratorContext context, PresentationActionResult result)
        {
            // Call base for default attributes.
            base.OnRenderAttributes(context, result);

            // Write out attributes.
            if (String.IsNullOrEmpty(_strDescription)) return;
            // The description attribute is written only when one was configured. An empty
            // configured description omits it even if the result holds a value.
            LinkLabelActionResult itmResult = (LinkLabelActionResult)result;
            context.Append(String.Format(@" description=""{0}""", HttpUtility.HtmlEncode(itmResult.Description)));
        }
        #endregion

        #region Internal Methods
        #endregion
    }
}
