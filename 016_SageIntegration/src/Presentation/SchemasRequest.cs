/*
 * Serves XSL stylesheets for presentation schemas. The resource name is suffixed with "_xslt" and
 * looked up in the XSL/CSS merge cache. On a miss, the stylesheet is generated from the server
 * resources merged with the default CSS, then written to the response as UTF-8. Any other media
 * type, or a key with no stored stylesheet, fails with a not-found diagnosis.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;

using Sage.Common.Metadata.Model;
using Sage.Common.Syndication;
using Sage.Common.Xsl;
using Sage.Integration.Server.Feeds;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Messaging;
using Sage.Integration.Server.Properties;

namespace Sage.Integration.Presentation
{
	[RequestPath(SchemasPath, SchemasPathTemplate)]
	[Description("Sage SData | Schemas")]
	public class SchemasRequest
	{
		public const string SchemasPath = "/$schemas";
		public const string SchemasPathTemplate = "/#(<resource>)";
		public const string CategoryTerm = "$schema";
		private const string Default_CSS = "default.css";

		/// <summary>
		/// Initializes a new instance of the <see cref="SchemasRequest"/> class.
		/// </summary>
		public SchemasRequest()
		{
		}

		 /// <summary>
		 /// Gets the schema.
		 /// </summary>
		 /// <param name="request">The request.</param>
		 /// <param name="resource">The resource.</param>
		 [GetRequestTarget]
		 [SupportedAccept(MediaType.XSL)]
		 [ResourceCategory(CategoryTerm)]
		 [Description("Retrieve a specified schema")]
		 public void GetSchema(IRequest request, String resource)
		 {
			Sage.Common.Syndication.MediaType mediaType = request.Response.ContentType;

			// Only the XSL media type is served, and anything else is reported as an unknown
			// schema with HTTP 404.
			if (mediaType != Sage.Common.Syndication.MediaType.XSL)
				throw new DiagnosesException(Severity.Error, String.Format(Resources.ErrorUnknownSchema, resource, SchemasPath), DiagnosisCode.UnknownResource, HttpStatusCode.NotFound);

			string resourceKey = resource + "_xslt";
			// Cached merged output for this key and CSS pair is reused, and null means none exists
			// yet.
			string output = XSLCSSMergeManager.GetOutput(resourceKey, Default_CSS);

			if (output == null)
				output = XSLCSSMergeManager.GenerateOutput(resourceKey, Sage.Integration.Server.Properties.Resources.ResourceManager.GetString(resourceKey), Default_CSS, Sage.Integration.Server.Properties.Resources.Default_css);

			if (output == null)
				throw new DiagnosesException(Severity.Error, String.Format(Sage.Integration.Server.Properties.Resources.ErrorUnknownSchema, resourceKey, SchemasPath), DiagnosisCode.UnknownResource, HttpStatusCode.NotFound);

			TextSerializer serializer = new TextSerializer();
			serializer.SaveToStream(output, request.Response.Stream, Sage.Common.Syndication.TextEncoding.Utf8);
			// The content type header is taken from the response's media type name.
			request.Response.Protocol.SendKnownResponseHeader(System.Net.HttpResponseHeader.ContentType, MediaTypeNames.GetMediaType(request.Response.ContentType));
		 }
	}
}
