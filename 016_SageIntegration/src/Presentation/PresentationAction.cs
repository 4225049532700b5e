/*
 * Base class for actions that emit IL for XML rendering. In the begin stage it emits code that
 * builds a result object into a temporary local. It then hands that local and this action to a
 * presentation builder at the begin, content and end stages. BeginRender, Render and EndRender
 * take an XmlGeneratorContext and write, in order, an open tag with attributes, a closing '>' plus
 * content, and an end tag. Subclasses supply the tag name and may override the attribute, content
 * and default-precedence hooks. Metadata given to an action is pushed down to every child
 * presentation action.
 */
using System;
using System.Reflection.Emit;
using System.Reflection;
using Sage.Common.Actions;
using Sage.Common.Metadata.Model;
using Sage.Common.Syndication.Serialization;
using Sage.Integration.Navigation;
using Sage.Integration.Presentation.Xml;
using Sage.Common.Syndication.Model;
using static Sage.Common.Actions.Actions;

namespace Sage.Integration.Presentation
{
	/// <summary>
	/// Represents a presentation action (a rendering and processing step)
	/// </summary>
	public abstract class PresentationAction : Sage.Common.Actions.Action
	{
		/// <summary>
		/// Xml constants for the processing of this element.
		/// </summary>
		class XmlConstants
		{
			public const string Precedence = "precedence";
		}
		/// <summary>
		/// Records which attributes were explicitly loaded, so an explicit precedence of 0 can be
		/// told apart from no value at all.
		/// </summary>
		[Flags]
		enum AttributesLoaded
		{
			None = 0x0,
			Precedence = 0x1,
		}
		/// <summary>
		/// Taken from the first constructor of PresentationActionResult, cached once, and used for
		/// the emitted newobj unless ResultConstructor is overridden.
		/// </summary>
		static ConstructorInfo _oPresentationResult_Constructor;

		private int _iPrecedence;
		private AttributesLoaded _eAttributesLoaded;

		/// <summary>
		/// Set in OnBeginProcess and reused by OnProcess and OnEndProcess. Those stages must
		/// therefore follow the begin stage on the same instance, and one instance cannot build two
		/// outputs at the same time.
		/// </summary>
		private LocalBuilder _oLocalResult;

		/// <summary>
		/// Initializes the <see cref="PresentationAction"/> class.
		/// </summary>
		static PresentationAction()
		{
			var t = typeof(PresentationActionResult);
			_oPresentationResult_Constructor = t.GetConstructors()[0];
		}

		#region Properties
		/// <summary>
		/// Gets or sets the precedence, which determines the sequence in which attributes are rendered, as well
		/// as the sequence flow of processing the element or its children.
		/// </summary>
		/// <value>The precedence.</value>
		public int Precedence
		{
			get
			{
				// Example: with precedence="5" in the model this returns 5; without the attribute
				// it returns OnGetDefaultPrecedence, which is 0 unless overridden.
				if (PrecedenceLoaded)
				{
					return _iPrecedence;
				}
				else
				{
					return OnGetDefaultPrecedence();
				}
			}
			set
			{
				// Assigning a value sets the loaded flag, so the getter returns the value stored
				// here.
				_iPrecedence = value;
				_eAttributesLoaded |= AttributesLoaded.Precedence;
			}
		}
		/// <summary>
		/// Gets a value indicating whether [precedence is loaded].
		/// </summary>
		/// <value><c>true</c> if [precedence is loaded]; otherwise, <c>false</c>.</value>
		protected bool PrecedenceLoaded
		{
			get
			{
				return ((_eAttributesLoaded & AttributesLoaded.Precedence) != 0);
			}
		}

		/// <summary>
		/// Gets the type of the result constructor.
		/// </summary>
		/// <value>The type of the result constructor.</value>
		protected virtual ConstructorInfo ResultConstructor
		{
			// Subclasses override this to emit a different result type. Its DeclaringType also
			// sets the type of the temporary local.
			get { return _oPresentationResult_Constructor; }
		}

		/// <summary>
		/// Gets the name of the tag.
		/// </summary>
		/// <value>The name of the tag.</value>
		protected abstract string TagName { get;}
		#endregion

		#region Internal Methods
		/// <summary>
		/// Declared with new, so a call through a base Action reference does not reach this
		/// version. The action's own hook runs first, then the metadata passes recursively to child
		/// presentation actions; other children are skipped.
		/// </summary>
		internal new void SetMetaData(ISMERuntimeObjectProperty metaData)
		{
			OnSetMetadata(metaData);
			// update any child actions with the metadata we found.
			if (Children != null)
			{
				PresentationAction pa;
				foreach (Sage.Common.Actions.Action action in Children)
				{
					pa = action as PresentationAction;
					if (pa != null)
						pa.SetMetaData(metaData);
				}
			}
		}
		#endregion

		#region Event Helpers
		/// <summary>
		/// Handles loading attributes defined in the navigation model.
		/// </summary>
		/// <param name="name">The name of the attribute.</param>
		/// <param name="value">The value of the attribute.</param>
		protected override void OnLoadAttribute(string name, string value)
		{
			switch (name)
			{
				case XmlConstants.Precedence:
					// int.Parse throws on non-numeric text, so a malformed precedence value fails
					// the load. Attributes with other names are ignored.
					_iPrecedence = int.Parse(value);
					_eAttributesLoaded |= AttributesLoaded.Precedence;
					break;
				default:
					break;
			}
		}
		#endregion

		/// <summary>
		/// Begins the rendering of the action and result.
		/// </summary>
		/// <param name="context">The <paramref name="result"/>'s context.</param>
		/// <param name="result">The result that this action helped generate.</param>
		public void BeginRender(object context, object result)
		{
			// Contexts other than XmlGeneratorContext are ignored. A result that is not a
			// PresentationActionResult reaches the hooks as null.
			var ctx = context as XmlGeneratorContext;
			if (ctx != null)
			{
				var pr = result as PresentationActionResult;
				// The tag is opened before the attributes are written, so the attributes land
				// inside it. The tag stays open until Render appends '>'.
				OnBeginRender(ctx, pr);
				OnRenderAttributes(ctx, pr);
			}
		}

		/// <summary>
		/// Ends the rendering of the action and result.
		/// </summary>
		/// <param name="context">The <paramref name="result"/>'s context.</param>
		/// <param name="result">The result that this action helped generate.</param>
		public void EndRender(object context, object result)
		{
			var ctx = context as XmlGeneratorContext;
			if (ctx != null)
			{
				var pr = result as PresentationActionResult;
				OnEndRender(ctx, pr);
			}
		}

		/// <summary>
		/// Renders the result's context.
		/// </summary>
		/// <param name="context">The <paramref name="result"/>'s context.</param>
		/// <param name="result">The result that this action helped generate.</param>
		public void Render(object context, object result)
		{
			var ctx = context as XmlGeneratorContext;
			if (ctx != null)
			{
				// Closes the opening tag started in BeginRender, so Render must run after
				// BeginRender and before EndRender for the output to be well formed.
				ctx.Append(">");
				var pr = result as PresentationActionResult;
				OnRenderContent(ctx, pr);
			}
		}

		/// <summary>
		/// Called when the begin tag should be rendered.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="result"></param>
		protected virtual void OnBeginRender(XmlGeneratorContext context, PresentationActionResult result)
		{
			// Writes '<' and the tag name with no closing bracket, leaving room for attributes.
			context.AppendFormat("<{0}", TagName);
		}
		/// <summary>
		/// Called when the attributes should be rendered.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="result"></param>
		protected virtual void OnRenderAttributes(XmlGeneratorContext context, PresentationActionResult result)
		{

		}
		/// <summary>
		/// Called when the end tag should be rendered.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="result"></param>
		protected virtual void OnEndRender(XmlGeneratorContext context, PresentationActionResult result)
		{
			// Example: with TagName "field", the full begin, render and end sequence produces
			// <field ...>content</field>.
			context.AppendFormat("</{0}>", TagName);
		}
		/// <summary>
		/// Called when the content should be rendered.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="result"></param>
		protected virtual void OnRenderContent(XmlGeneratorContext context, PresentationActionResult result)
		{
			
		}
		#region IAction Region
        /// <summary>
        /// Gets called at the start of the processing stage.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="target">The target.</param>
		protected override void OnBeginProcess(ISourceObjectActionBuilder source, IObjectActionBuilder target)
		{
			// Only presentation builders are handled; for any other target, all three stages do
			// nothing.
			var pt = target as ITargetPresentationActionBuilder;
			if (pt == null)
				return;
			// get our temp local
			var il = target.IL;
			// The local is typed by the result constructor's declaring type. The newobj and stloc
			// that follow store a fresh result in it.
			_oLocalResult = target.GetTempLocal("#paopl", ResultConstructor.DeclaringType);
			il.Emit(OpCodes.Newobj, ResultConstructor);
			il.Emit(OpCodes.Stloc, _oLocalResult);
			// The subclass hook runs after the result is stored, so code it emits can load the
			// result from the local.
			OnProcess(source, pt, _oLocalResult);
			// The builder receives the local and this action for the begin stage only after the
			// subclass setup has been emitted.
			pt.BeginRender(_oLocalResult, this);
		}
        /// <summary>
        /// Gets called at the content generation stage.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="target">The target.</param>
		protected override void OnProcess(ISourceObjectActionBuilder source, IObjectActionBuilder target)
		{
			var pt = target as ITargetPresentationActionBuilder;
			if (pt == null)
				return;
			// generate the context
			pt.Render(_oLocalResult, this);
		}

		/// <summary>
		/// Called when the process context needs to be created, if required.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="target">The target.</param>
		/// <param name="localResult">The local holding the result.</param>
		protected virtual void OnProcess(ISourceObjectActionBuilder source, ITargetPresentationActionBuilder target, LocalBuilder localResult)
		{

		}
        /// <summary>
        /// Gets called at the end of the process stage.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="target">The target.</param>
		protected override void OnEndProcess(ISourceObjectActionBuilder source, IObjectActionBuilder target)
		{
			// The end stage reuses the local created in OnBeginProcess.
			var pt = target as ITargetPresentationActionBuilder;
			if (pt == null)
				return;
			// unwind and finish the contents.
			pt.EndRender(_oLocalResult, this);
		}
		/// <summary>
		/// Used only when no precedence attribute was loaded; subclasses override it to change the
		/// ordering.
		/// </summary>
		protected virtual int OnGetDefaultPrecedence()
		{
			return 0;
		}
		#endregion
	}
}
