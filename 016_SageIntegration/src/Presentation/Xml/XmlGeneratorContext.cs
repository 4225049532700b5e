/*
 * Accumulates presentation XML for one rendering pass. Compiled actions call BeginRender, Render
 * and EndRender by action id, and each step looks up the action and lets it append if the
 * request's precedence allows. GetOutput closes the document, disposes the request environment and
 * freezes the result, so it must be the last call. For HTML the result is transformed on the
 * server with the stylesheet.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;

using Sage.Common.Actions;
using Sage.Common.Metadata.Model;
using Sage.Common.Syndication;
using Sage.Integration.Messaging;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server.Properties;

namespace Sage.Integration.Presentation.Xml
{
	public class XmlGeneratorContext
	{
		#region Constructors
		static XmlGeneratorContext()
		{
			// Both stylesheet addresses are built once, under the same schemas path that
			// SchemasRequest serves.
			SDataSystemUri css = new SDataSystemUri();
			css.BuildLocalPath(SchemasRequest.SchemasPath);
			css.ServicePredicate = "PropertyGrid.css";
			PropertyGrid_css = css.ToString();

			SDataSystemUri xslt = new SDataSystemUri();
			xslt.BuildLocalPath(SchemasRequest.SchemasPath);
			xslt.ServicePredicate = "PropertyGrid.xslt";
			PropertyGrid_xslt = xslt.ToString();
		}

		public XmlGeneratorContext(PresentationActions actions, IRequest request, FeedEntry feedEntry, MediaType mediaType)
		{
			_oActions = actions;
			_oRequest = request;
			_oFeedEntry = feedEntry;
			_eMediaType = mediaType;
			// Setting XMLStyleSheet to null or empty before the first BeginRender drops both the
			// stylesheet instruction and the HTML transform.
			_strXMLStyleSheet = PropertyGrid_xslt;
			_oBuilder = new StringBuilder();
			_oState = new Dictionary<string, object>();
			_oEnvironment = new RequestEnvironment(request);
			_oEnvironment.LoadEnvironment(feedEntry);
			// Actions reach the request environment through State under the key "Environment".
			_oState["Environment"] = _oEnvironment; 
		}
		#endregion

		#region Public Methods
		public string XMLStyleSheet
		{
			get {return _strXMLStyleSheet;} 
			set {_strXMLStyleSheet = value;}
		}

		public IDictionary<string, object> State
		{
			get {return _oState;}
		}

		public void Append(String value)
		{
			_oBuilder.Append(value);
		}
		public void AppendFormat(string format, params string[] args)
		{
			Append(String.Format(format, args));
		}
		public void BeginRender(Int32 id, Object value)
		{
			// Render and EndRender do not check, so the prologue depends on a BeginRender or
			// GetOutput coming first.
			CheckInitialise();

			PresentationAction action = _oActions.Actions.FindAction(id) as PresentationAction;

			if (action != null && IsActionIncluded(action))
				action.BeginRender(this, value);
		}
		public void Render(Int32 id, Object value)
		{
			PresentationAction action = _oActions.Actions.FindAction(id) as PresentationAction;

			if (action != null && IsActionIncluded(action))
				action.Render(this, value);
		}
		public void EndRender(Int32 id, Object value)
		{
			PresentationAction action = _oActions.Actions.FindAction(id) as PresentationAction;

			if (action != null && IsActionIncluded(action))
				action.EndRender(this, value);
		}

		private Boolean IsActionIncluded(PresentationAction action)
		{
			int? precedence = _oRequest.Uri.Precedence;

			// A request without precedence includes every action.
			if (!precedence.HasValue)
				return true;

			// Remaining cases are checked in order. A request precedence of 0 excludes every
			// action, and an action precedence of 0 is always included. Otherwise an action is
			// included when its precedence is at most the request's: a request of 2 keeps actions
			// 1 and 2 but drops 3.
			int i = (precedence ?? 0);

			if (i == 0 && precedence.HasValue)
				return false;

			if (action.Precedence == 0)
				return true;

			int j = action.Precedence;

			return j <= (precedence ?? i) && precedence.HasValue;
		}
		public String FormatPropertyValue(String name, Object value)
		{
			ISMEProperty prop = _oActions.MetaData[name];

			// An unknown property name yields the invalid property message as text instead of
			// throwing.
			if (prop == null)
				return Resources.ErrorInvalidProperty;
			
			return prop.Format(value, _oRequest.Response.Culture);
		}
		public Object GetEnvironmentVariable(String name)
		{
			// The first character of name is dropped before lookup, so names carry a one-character
			// prefix.
			return _oEnvironment[name.Substring(1)];
		}

		public String GetOutput()
		{
			// Output is built once, and later calls return the cached string. The buffer is then
			// null, so no Append or BeginRender may follow.
			if (_strOutput == null)
			{
				CheckInitialise();
				_oBuilder.Append(EndPresentationTag);
				_oEnvironment.Dispose();
				_strOutput = _oBuilder.ToString();
				_oBuilder = null;

				if (_eMediaType == Sage.Common.Syndication.MediaType.HTML && !String.IsNullOrEmpty(_strXMLStyleSheet))
					_strOutput = Messaging.Common.TransformXml<string>(_strOutput, _strXMLStyleSheet);
			}

			return _strOutput;
		}
		#endregion

		#region Protected Methods

		#endregion

		#region Private Methods
		private void CheckInitialise()
		{
			// Any existing content counts as initialised, so text appended before the first
			// BeginRender suppresses the prologue.
			if (_oBuilder.Length > 0)
				return;
			_oBuilder.Append(XmlDeclaration);
			if (!String.IsNullOrEmpty(_strXMLStyleSheet))
				_oBuilder.AppendFormat(XmlStyleSheet, _strXMLStyleSheet);
			_oBuilder.Append(BeginPresentationTag);
		}
		#endregion

		#region Variables
		private const string XmlDeclaration = @"<?xml version=""1.0"" encoding=""utf-8""?>";
		private const string XmlStyleSheet = @"<?xml-stylesheet type=""text/xsl"" href=""{0}""?>";
		private const string BeginPresentationTag = "<presentation>";
		private const string EndPresentationTag = "</presentation>";
		private PresentationActions _oActions;
		private IRequest _oRequest;
		private FeedEntry _oFeedEntry;
		private StringBuilder _oBuilder;
		private String _strXMLStyleSheet;
		private String _strOutput;
		private MediaType _eMediaType;
		private Dictionary<String, Object> _oState;
		private RequestEnvironment _oEnvironment;

		public static string PropertyGrid_css;
		public static string PropertyGrid_xslt;
		#endregion
	}
}
