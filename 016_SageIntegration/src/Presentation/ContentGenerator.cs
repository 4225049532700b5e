/*
 * Completes a response before it is written. It decides whether entries need generated HTML
 * content and fills that content in for entries that lack it. For a single entry, it also writes
 * an HTML or XML rendering straight to the response stream, depending on the serializer. The
 * markup itself comes from the HTML and XML generators it forwards to. A static table maps SME
 * property attribute types to the SLE categories date, text and number.
 */
using System;
using System.Collections.Generic;
using Sage.Common.Metadata;
using Sage.Common.Syndication;
using Sage.Common.Syndication.Serialization;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Presentation.Html;
using Sage.Integration.Presentation.Model;
using Sage.Integration.Presentation.Xml;
using Sage.Integration.Server;
using Sage.Integration.Server.Properties;
using Sage.Common.Syndication.Model;

namespace Sage.Integration.Presentation
{
	/// <summary>
	/// Represents a content generator for syndication feeds and responses.
	/// </summary>
	public static class ContentGenerator
	{
		private const string SLEDate = "date";
		private const string SLEText = "text";
		private const string SLENumber = "number";
		/// <summary>
		/// Filled once in the static constructor and only read afterwards. For example,
		/// SMEBoolPropertyAttribute maps to number and SMEGuidPropertyAttribute maps to text.
		/// </summary>
		private static Dictionary<Type, string> _oSMETypeToSLEType;

		static ContentGenerator()
		{
			_oSMETypeToSLEType = new Dictionary<Type, string>();
			_oSMETypeToSLEType[typeof(SMEBoolPropertyAttribute)] = SLENumber;
			_oSMETypeToSLEType[typeof(SMEBytePropertyAttribute)] = SLENumber;
			_oSMETypeToSLEType[typeof(SMECurrencyPropertyAttribute)] = SLENumber;
			_oSMETypeToSLEType[typeof(SMEDatePropertyAttribute)] = SLEDate;
			_oSMETypeToSLEType[typeof(SMEDateTimePropertyAttribute)] = SLEDate;
			_oSMETypeToSLEType[typeof(SMEDecimalPropertyAttribute)] = SLENumber;
			_oSMETypeToSLEType[typeof(SMEFloatPropertyAttribute)] = SLENumber;
			_oSMETypeToSLEType[typeof(SMEGuidPropertyAttribute)] = SLEText;
			_oSMETypeToSLEType[typeof(SMEIntegerPropertyAttribute)] = SLENumber;
			_oSMETypeToSLEType[typeof(SMELongPropertyAttribute)] = SLENumber;
			_oSMETypeToSLEType[typeof(SMEObjectPropertyAttribute)] = SLEText;
			_oSMETypeToSLEType[typeof(SMEShortPropertyAttribute)] = SLENumber;
			_oSMETypeToSLEType[typeof(SMEStringPropertyAttribute)] = SLEText;
			_oSMETypeToSLEType[typeof(SMETimePropertyAttribute)] = SLEDate;
			_oSMETypeToSLEType[typeof(SMEUriPropertyAttribute)] = SLEText;
		}
		/// <summary>
		/// Processes the context.
		/// </summary>
		/// <param name="request">The request to process.</param>
		public static void Process(IRequest request)
		{
			// determine if we should generate an html content representation
			bool generateContent;
			// An explicit IncludeContent value on the URI always wins. Otherwise content is
			// generated only for a feed serializer that is not JSON and a user agent that is not
			// mobile. Example: a desktop client with a non-JSON feed serializer and no flag gets
			// content; the same request with the flag set to false gets none.
			if (request.Uri.IncludeContent != null && request.Uri.IncludeContent.HasValue)
				generateContent = request.Uri.IncludeContent.Value;
			else
				generateContent = ((request.Response.Serializer is IFeedSerializer) && !(request.Response.Serializer is IJsonSerializer) && (request.Browser.UserAgentType != UserAgentType.Mobile));

			// if we found entries in the outbound feed, then generate html content for all them
			// for any that do not already have content.
			if (request.Response.Feed != null && generateContent)
			{
				// Holds the last entry seen, so the check below can tell whether the feed had any
				// entries.
				FeedEntry feedEntry = null;
				// for each feed entry, generate the html content for the results feed
				foreach (FeedEntry oEntry in request.Response.Feed.Entries)
				{
					feedEntry = oEntry;
					// Entries that already carry content are left alone. A null or empty HTML
					// result leaves Content null.
					if (oEntry.Content == null)
					{
						string html = GenerateHtml(request, oEntry, null, PresentationSchemaType.Request);
						if (!string.IsNullOrEmpty(html))
							oEntry.Content = new HTMLContents(html);
					}
				}
				// GenerateSLE is called once, with the last entry, and only when the feed has no
				// sorts and no groups.
				if (feedEntry != null && request.Response.Feed.Sorts.Count == 0 && request.Response.Feed.Groups.Count == 0)
				{
					GenerateSLE(request, feedEntry);
				}
			}
			// A single entry comes from FeedEntry or, failing that, from a feed holding exactly
			// one entry, so a one-item feed is also rendered as an entry below.
			FeedEntry entry = request.Response.FeedEntry;
			if (entry == null && request.Response.Feed != null && request.Response.Feed.Entries.Count == 1)
				entry = request.Response.Feed.Entries[0] as FeedEntry;
			string xml;
			// generate the html content if it does not exist:
			if (entry != null)
			{
				// Same fill-in rule as the loop above. An entry drawn from the feed has already
				// been through it, so this mainly covers a standalone FeedEntry.
				if (entry.Content == null && generateContent)
				{
					string html = GenerateHtml(request, entry, null, PresentationSchemaType.Request);
					if (!string.IsNullOrEmpty(html))
						entry.Content = new HTMLContents(html);
				}
				// if we have an HTML feed, generate a non-RSS compliant HTML output stream
				if (request.Response.Serializer is IHtmlSerializer)
				{
					// The direct output uses the Response schema, unlike the embedded content,
					// which uses the Request schema. The HTML becomes the response body in place of
					// the entry, and the feed is then cleared even if no HTML was produced.
					string html = GenerateHtml(request, entry, null, PresentationSchemaType.Response);
					if (!string.IsNullOrEmpty(html))
					{
						request.Response.Html = html;
						request.Response.FeedEntry = null;
					}
					// flush the feed and send it back
					request.Response.Feed = null;
				}
				else if (request.Response.Serializer is IXmlSerializer)
				{
					// XML becomes the body the same way, in place of the feed and entry.
					xml = GenerateXml(request, entry, null, PresentationSchemaType.Response);
					if (!string.IsNullOrEmpty(xml))
					{
						request.Response.Xml = xml;
						request.Response.Feed = null;
						request.Response.FeedEntry = null;
					}
				}
			}
		}
		/// <summary>
		/// Generates a fragment of HTML based on the object state of a syndication feed entry.
		/// </summary>
		/// <param name="feedEntry">The feed entry to generate content for.</param>
		/// <param name="name">The name of the entry; if <c>null</c>, the name is derived for the <see cref="FeedEntry.Title"/>.</param>
		/// <param name="request">The request made against the adapter.</param>
		/// <param name="schemaType">The <see cref="PresentationSchemaType"/> to generate html for.</param>
		/// <returns>An HTML fragment.</returns>
		public static string GenerateHtml(IRequest request, FeedEntry feedEntry, string name, PresentationSchemaType schemaType)
		{
			// Forwards to the HTML generator, so callers depend only on this class.
			return HtmlContentGenerator.GenerateHtml(request, feedEntry, name, schemaType);
		}
		/// <summary>
		/// Generates a fragment of XML based on the object state of a syndication feed entry.
		/// </summary>
		/// <param name="feedEntry">The feed entry to generate content for.</param>
		/// <param name="name">The name of the entry; if <c>null</c>, the name is derived for the <see cref="FeedEntry.Title"/>.</param>
		/// <param name="request">The request made against the adapter.</param>
		/// <param name="schemaType">The <see cref="PresentationSchemaType"/> to generate xml for.</param>
		/// <returns>An XML fragment.</returns>
		public static string GenerateXml(IRequest request, FeedEntry feedEntry, string name, PresentationSchemaType schemaType)
		{
			// Forwards to the XML generator, mirroring GenerateHtml.
			return XmlContentGenerator.GenerateXml(request, feedEntry, name, schemaType);
		}
		/// <summary>
		/// Helper method for generating a sage light edit html fragment.
		/// </summary>
		/// <param name="request">The current request.</param>
		/// <param name="feedEntry">The current feed entry to work with.</param>
		public static void GenerateSLE(IRequest request, FeedEntry feedEntry)
		{
		}
	}
}
