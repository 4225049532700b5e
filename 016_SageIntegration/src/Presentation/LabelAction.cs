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
using Sage.Integration.Presentation.Expressions;
using System.Reflection.Emit;
using Sage.Integration.Presentation.Html;
using System.Web;

namespace Sage.Integration.Presentation
{
    /// <summary>
    /// Defines a presentation label action.
    /// </summary>
    public class LabelAction : PresentationAction
    {
        #region Nested Types

        /// <summary>
        /// Defines constants used in the Xml that defines this action.
        /// </summary>
        private class XmlConstants
        {
            public const string CanSort = "canSort";
            public const string CanFilter = "canFilter";
            public const string CanGroup = "canGroup";
            public const string Label = "label";
            public const string Value = "value";
            public const string Image = "image";
            public const string ItemBreak = "itemBreak";
        }

        /// <summary>
        /// Defines items that are stored in the render context's state bag.
        /// </summary>
        private class StateKeys
        {
            /// <summary>
            /// Defines a key in the render context's state bag that holds the item count.
            /// </summary>
            public const string ItemCount = "lbl_ic";
        }
        
        #endregion

        #region Nested Types
        
        [Flags]
        private enum AttributesLoaded
        {
            None = 0,
            Label = 1 << 0,
            CanGroup = 1 << 1,
            CanSort = 1 << 2,
            CanFilter = 1 << 3,
        }
        #endregion

        #region Static Members

        /// <summary>
        /// Stores field infos for <see cref="LabelActionResult"/> members.
        /// </summary>
        protected static FieldInfo _oLabelActionResult_Label;

        protected static FieldInfo _oLabelActionResult_Value;

        protected static FieldInfo _oLabelActionResult_Image;

        /// <summary>
        /// Stores the constructor to the label action result.
        /// </summary>
        protected static ConstructorInfo _oLabelActionResult_Constructor;

        /// <summary>
        /// Resolves the result fields and constructor once per type so the code-emitting methods
        /// can store into LabelActionResult without reflection per call. GetConstructors()[0]
        /// relies on LabelActionResult declaring a single public parameterless constructor.
        /// </summary>
        static LabelAction()
        {
            Type type = typeof(LabelActionResult);
            _oLabelActionResult_Label = type.GetField("Label");
            _oLabelActionResult_Value = type.GetField("Value");
            _oLabelActionResult_Image = type.GetField("Image");
            _oLabelActionResult_Constructor = typeof(LabelActionResult).GetConstructors()[0];
        }

        #endregion

        #region Fields

        private string _strLabel;
        private ActionExpressionDetails _oLabelExpression;

        private string _strValue;
        private ActionExpressionDetails _oValueExpression;

        private string _strImage;
        private ActionExpressionDetails _oImageExpression;

        private bool _bCanGroup;
        private bool _bCanSort;
        private bool _bCanFilter;
        private bool _bItemBreak;

        /// <summary>
        /// Records which attributes came from the action XML so that OnSetMetadata leaves them
        /// alone and fills only the missing ones from property metadata.
        /// </summary>
        private AttributesLoaded _eAttributesLoaded;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new label action.
        /// </summary>
        public LabelAction()
            : base()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the formatted label for the action.
        /// </summary>
        public string Label
        {
            get { return _strLabel; }
            set { _strLabel = value;}
        }

        /// <summary>
        /// Gets or sets the formatted value for the action.
        /// </summary>
        public string Value
        {
            get { return _strValue; }
            set { _strValue = value;}
        }

        /// <summary>
        /// Gets or sets the format for determining the image.
        /// </summary>
        public string Image
        {
            get { return _strImage; }
            set { _strImage = value;}
        }

        /// <summary>
        /// Gets the property names associated with this action.
        /// </summary>
        public string[] Properties
        {
            // The value expression's properties win. The label expression's are used only when the
            // value expression binds none.
            get { return _oValueExpression.Properties.Length > 0 ? _oValueExpression.Properties : _oLabelExpression.Properties; }
        }

        /// <summary>
        /// Gets the property metadata associated with this action.
        /// </summary>
        public ISMEProperty[] PropertyMetadata
        {
            get { return _oValueExpression.PropertyMetaData.Length > 0 ? _oValueExpression.PropertyMetaData : _oLabelExpression.PropertyMetaData; }
        }

        /// <summary>
        /// Gets the first property metadata associated with this action.
        /// </summary>
        public ISMEProperty FirstPropertyMetadata
        {
            get
            {
                // Skips null entries in the metadata array. Returns null when the array is empty
                // or holds only nulls.
                foreach (ISMEProperty itm in PropertyMetadata)
                    if (itm != null) return itm;

                return null;
            }
        }

        /// <summary>
        /// Gets whether this label is associated with a property.
        /// </summary>
        public bool HasMetadata
        {
            // True when either the value or the label expression binds at least one property,
            // because Properties falls back from one to the other.
            get { return Properties.Length > 0; }
        }

        /// <summary>
        /// Gets or sets whether data can be grouped.
        /// </summary>
        public bool CanGroup
        {
            get { return _bCanGroup; }
            set { _bCanGroup = value; }
        }

        /// <summary>
        /// Gets or sets whether data can be sorted.
        /// </summary>
        public bool CanSort
        {
            get { return _bCanSort; }
            set { _bCanSort = value; }
        }

        /// <summary>
        /// Gets or sets whether data can be filtered.
        /// </summary>
        public bool CanFilter
        {
            get { return _bCanFilter; }
            set { _bCanFilter = value; }
        }

        /// <summary>
        /// Gets or sets whether to break items.
        /// </summary>
        public bool ItemBreak
        {
            get { return _bItemBreak; }
            set { _bItemBreak = value; }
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
            get { return _oLabelActionResult_Constructor; }
        }

        /// <summary>
        /// Gets the action tag name.
        /// </summary>
        protected override string TagName
        {
            get { return "label"; }
        }

        /// <summary>
        /// Gets the result type of this action.
        /// Override this for creating a result type (such as linklabel action).
        /// </summary>
        protected virtual Type ResultType
        {
            get { return typeof(PresentationActionResult); }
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
            // The base sees every attribute once, before the switch.
            base.OnLoadAttribute(name, value);

            switch (name)
            {
                case "label":
                    _strLabel = value;
                    _eAttributesLoaded |= AttributesLoaded.Label;
                    break;

                case "value":
                    _strValue = value;
                    break;

                case "image":
                    _strImage = value;
                    break;

                case "canSort":
                    // Boolean.Parse throws FormatException on anything other than "true" or
                    // "false" in any case, and ArgumentNullException on null.
                    _bCanSort = Boolean.Parse(value);
                    _eAttributesLoaded |= AttributesLoaded.CanSort;
                    break;

                case "canFilter":
                    _bCanFilter = Boolean.Parse(value);
                    _eAttributesLoaded |= AttributesLoaded.CanFilter;
                    break;

                case "canGroup":
                    // Only label, canSort, canFilter and canGroup set a loaded flag. Value, image
                    // and itemBreak are never overwritten from metadata.
                    _eAttributesLoaded |= AttributesLoaded.CanGroup;
                    _bCanGroup = Boolean.Parse(value);
                    break;

                case "itemBreak":
                    _bItemBreak = Boolean.Parse(value);
                    break;

                default:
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
            // Each step emits its own load, push and store, so every field assignment leaves the
            // evaluation stack as it found it.
            OnSetLabel(source, target, localResult);
            OnSetValue(source, target, localResult);
            OnSetImage(source, target, localResult);
        }

        /// <summary>
        /// Called to set the label on the result.
        /// </summary>
        /// <param name="source">Source Action builder.</param>
        /// <param name="target">Target Action builder.</param>
        /// <param name="localResult">Variable that holds the result of this instance.</param>
        protected virtual void OnSetLabel(ISourceObjectActionBuilder source, ITargetPresentationActionBuilder target, LocalBuilder localResult)
        {
            // Nothing to do if the value has no script.
            if (String.IsNullOrEmpty(_oLabelExpression.Formatted)) return;

            // Emits result.Label = <label expression>. The stack order must be instance first,
            // then value, for Stfld.
            IILGenerator IL = target.IL;

            // Push the label action result.
            IL.Emit(OpCodes.Ldloc, localResult);

            // Translate patterns and bindings from source into target.
            ActionExpression.PushValue(source, target, _oLabelExpression);

            // Set the label to the value.
            IL.Emit(OpCodes.Stfld, _oLabelActionResult_Label);
        }

        /// <summary>
        /// Called to set the value on the result.
        /// </summary>
        /// <param name="source">Source Action builder.</param>
        /// <param name="target">Target Action builder.</param>
        /// <param name="localResult">Variable that holds the result of this instance.</param>
        protected virtual void OnSetValue(ISourceObjectActionBuilder source, ITargetPresentationActionBuilder target, LocalBuilder localResult)
        {
            // Nothing to do if the value has no script.
            if (String.IsNullOrEmpty(_oValueExpression.Formatted)) return;

            // Subclasses override this method. FeedLinkLabelAction replaces it entirely and never
            // emits the value expression.
            IILGenerator IL = target.IL;

            // Push the label action result.
            IL.Emit(OpCodes.Ldloc, localResult);

            // Translate patterns and bindings from source into target.
            ActionExpression.PushValue(source, target, _oValueExpression);

            // Set the label to the value.
            IL.Emit(OpCodes.Stfld, _oLabelActionResult_Value);
        }

        /// <summary>
        /// Called to set the image on the result.
        /// </summary>
        /// <param name="source">Source Action builder.</param>
        /// <param name="target">Target Action builder.</param>
        /// <param name="localResult">Variable that holds the result of this instance.</param>
        protected virtual void OnSetImage(ISourceObjectActionBuilder source, ITargetPresentationActionBuilder target, LocalBuilder localResult)
        {
            // Nothing to do if the value has no script.
            if (String.IsNullOrEmpty(_oImageExpression.Formatted)) return;

            // An empty image expression leaves Image at the constructor's String.Empty, which the
            // renderer then skips.
            IILGenerator IL = target.IL;

            // Push the label action result.
            IL.Emit(OpCodes.Ldloc, localResult);

            // Translate patterns and bindings from source into target.
            ActionExpression.PushValue(source, target, _oImageExpression);
            
            // Set the label to the value.
            IL.Emit(OpCodes.Stfld, _oLabelActionResult_Image);
        }

        /// <summary>
        /// Called to set the metadata for the action.
        /// </summary>
        /// <param name="metaData">Metadata</param>
        protected override void OnSetMetadata(ISMERuntimeObjectProperty metaData)
        {
            base.OnSetMetadata(metaData);

            // Parse out metadata for each attribute.
            _oLabelExpression = ActionExpression.Parse(_strLabel, metaData);
            // Each expression must be parsed before FirstPropertyMetadata is read below, because
            // that reads the value and label expressions.
            _oValueExpression = ActionExpression.Parse(_strValue, metaData);
            _oImageExpression = ActionExpression.Parse(_strImage, metaData);

            // Setup metadata values for this item using property metadata (if it's available).
            ISMEProperty itmMetadata = FirstPropertyMetadata;
            if (itmMetadata != null)
            {
                // Applies metadata only where the XML gave no value. For example, canSort="false"
                // in XML survives even if the metadata says true.
                if ((_eAttributesLoaded & AttributesLoaded.Label) == 0)
                {
                    // The parsed expression and the raw string are both replaced, so Formatted is
                    // non-empty and OnSetLabel emits the metadata label.
                    _oLabelExpression.Formatted = itmMetadata.Label;
                    _strLabel = itmMetadata.Label;
                }

                if ((_eAttributesLoaded & AttributesLoaded.CanSort) == 0)
                    _bCanSort = itmMetadata.CanSort;

                if ((_eAttributesLoaded & AttributesLoaded.CanFilter) == 0)
                    _bCanFilter = itmMetadata.CanFilter;

                if ((_eAttributesLoaded & AttributesLoaded.CanGroup) == 0)
                    _bCanGroup = itmMetadata.CanGroup;

                // Precedence follows the same rule: it comes from metadata only when the XML did
                // not load it.
                if (!PrecedenceLoaded) Precedence = itmMetadata.Precedence;
            }
        }

        /// <summary>
        /// Called to render the attributes for a label action.
        /// </summary>
        /// <param name="context">Context for render.</param>
        /// <param name="result">Result of label action.</param>
        protected override void OnRenderAttributes(XmlGeneratorContext context, PresentationActionResult result)
        {
            LabelActionResult itmResult = (LabelActionResult)result;

            // The label is always written, even when empty, and is HTML-encoded so quotes cannot
            // break the attribute.
            context.AppendFormat(@" label=""{0}""", HttpUtility.HtmlEncode(itmResult.Label));

            if (this.HasMetadata)
            {
                ISMEProperty itmMetadata = FirstPropertyMetadata;
                // Width is half the average length. For example, AverageLength 40 renders
                // width="20". A zero length emits no width.
                if (itmMetadata != null && itmMetadata.AverageLength != 0)
                    context.AppendFormat(@" width=""{0}""", (itmMetadata.AverageLength / 2).ToString());
            }

            if (!String.IsNullOrEmpty(itmResult.Image))
                context.AppendFormat(@" image=""{0}""", HttpUtility.HtmlEncode(LabelAction.CheckRelativeImage(itmResult.Image)));

            // The counter lives in the render context's state bag, so numbering runs across all
            // item-break labels in one render. The first is item="1", then "2", and so on.
            if (_bItemBreak)
            {
                int iInc;
                if (context.State.ContainsKey(StateKeys.ItemCount))
                    iInc = (int)context.State[StateKeys.ItemCount];
                else
                    iInc = 0;

                context.State[StateKeys.ItemCount] = ++iInc;
                context.Append(String.Format(@" item=""{0}""", iInc));
            }
        }

        /// <summary>
        /// Called to render the content for a label action.
        /// </summary>
        /// <param name="context">Context for render.</param>
        /// <param name="result">Result of label action.</param>
        protected override void OnRenderContent(XmlGeneratorContext context, PresentationActionResult result)
        {
            LabelActionResult itmResult = (LabelActionResult)result;
            // The value is the element content and is HTML-encoded like the attributes.
            context.Append(HttpUtility.HtmlEncode(itmResult.Value));
        }

        /// <summary>
        /// Called to check and see if an image is relative and replace with a global one automatically.
        /// </summary>
        /// <param name="image">Image to check.</param>
        internal static String CheckRelativeImage(String image)
        {
            // Do nothing if the image is absolute.
            if (!image.StartsWith("/")) return image;

            // Get the current request - if there is none, return the relative image.
            IRequest itmRequest = Request.Current;
            // Only paths starting with "/" are rewritten. With no current request, the path is
            // returned unchanged.
            if (itmRequest == null) return image;

            // Get sdata uri for request.
            var itmUri = new SDataUri(itmRequest.Uri);

            // Copy path segments from current request to our new url.
            var itmPath = itmUri.PathSegments;
            // Keeps the first two path segments of the request URI and blanks the second, then
            // drops the query, so the result is the request base with the image path appended.
            // Array.Copy throws if the request path has fewer than two segments.
            var itmToPath = new UriPathSegment[2];
            Array.Copy(itmPath, itmToPath, itmToPath.Length);

            // Clear out the collection.
            itmToPath[itmToPath.Length - 1] = new UriPathSegment();
            itmUri.PathSegments = itmToPath;

            // Clear out query.
            itmUri.Query = null;

            // Return combined string.
            return itmUri.ToString() + image.Substring(1);
        }

        /// <summary>
        /// Property that tells the processor where this item should sort in the list.
        /// </summary>
        protected override int OnGetDefaultPrecedence()
        {
            ISMEProperty itmMetadata = FirstPropertyMetadata;
            // Returns 0 when no property metadata is bound.
            return itmMetadata != null ? FirstPropertyMetadata.Precedence : 0;
        }
        #endregion
    }
}
