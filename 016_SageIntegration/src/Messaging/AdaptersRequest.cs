/*
 * Exposes the installed adapters as an SData resource at the adapters path. A GET returns a feed
 * with one entry per installed adapter, a POST installs an adapter from an XML body, and a DELETE
 * uninstalls one. Each handler reads or changes AdapterInstallation.Current and takes from the
 * request only the adapter fields that call needs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Adapter;
using System.ComponentModel;
using Sage.Integration.Server.Feeds;
using Sage.Common.Syndication;

namespace Sage.Integration.Messaging
{
	[RequestPath(AdaptersPath)]
	[DescriptionAttribute("Sage SData | Adapters")]
	public class AdaptersRequest
	{
		public const string AdaptersPath = "adapters";

		public AdaptersRequest()
		{
		}

		#region GET Requests

		[SupportedAccept(MediaType.Atom)]
		[SupportedAccept(MediaType.Json,true)]
		[GetRequestTarget]
		[ResourceCategory("$adapter")]
		[Description("Retrieve a feed containing a list of the installed adapters")]
		public AdapterFeed GetInstalledAdapters()
		{
			AdapterFeed feed = new AdapterFeed();
			Sage.Integration.Server.Feeds.Adapter entry;

			foreach (InstalledAdapter installedAdapter in AdapterInstallation.Current.Adapters)
			{
				entry = new Sage.Integration.Server.Feeds.Adapter();
				entry.Assembly = installedAdapter.Assembly;
				entry.Type = installedAdapter.Type;
				entry.Path = installedAdapter.Path;
				entry.Title = installedAdapter.Title;
				
				// HTML content with the endpoint table is added only when the requesting user
				// agent is not classed as a browser; browser requests get entries carrying just
				// the four fields.
				if (Request.Current.Browser.UserAgentType != UserAgentType.Browser)
				{
					BuildContents(entry, installedAdapter);
				}

				feed.Entries.Add(entry);
			}

			return feed;
		}

		private void BuildContents(Sage.Integration.Server.Feeds.Adapter entry, InstalledAdapter adapter)
		{
			List<EndPointDetails> endPoints = new List<EndPointDetails>();
			StringBuilder builder = new StringBuilder();

			// The table cells take the adapter's assembly, type and path as given;
			// Common.FormatEndPointList then appends the endpoint list before the closing tags.
			builder.AppendFormat("<html><body><table><tr><td><b>Assembly Name</b><td>{0}</td></tr><tr><td><b>Type Name</b></td><td>{1}</td></tr><tr><td><b>Path</b></td><td>{2}</td></tr></table><br>", adapter.Assembly, adapter.Type, adapter.Path);

			foreach (EndPointDetails endPoint in adapter.EndPoints)
			{
				// Each endpoint becomes a new EndPointDetails whose Url is replaced by the local
				// form from BuildLocalPath, so the Url assignment leaves the adapter's own
				// endpoint objects unchanged.
				EndPointDetails newEndpoint = new EndPointDetails(endPoint);

				newEndpoint.Url = new SDataUri().BuildLocalPath(endPoint.Url).ToString();

				endPoints.Add(newEndpoint);
			}

			Common.FormatEndPointList(builder, endPoints.ToArray());

			builder.Append("</body></html>");

			entry.Content = new HTMLContents(builder.ToString());

		}

		#endregion

		#region POST Requests

		[ResourceCategory("$adapter")]
		[Description("Install an adapter")]
		[PostRequestTarget]
		[SupportedContentTypeAttribute(MediaType.Xml)]
        public void InstallAdapter(Sage.Integration.Server.Feeds.Adapter adapter)
		{
            // Install receives assembly, type and path, while Uninstall below identifies the
            // adapter by assembly and type alone.
            AdapterInstallation.Current.Install(adapter.Assembly, adapter.Type, adapter.Path);
		}

		#endregion

		#region DELETE Requests

		[ResourceCategory("$adapter")]
		[Description("Uninstall an adapter")]
		[DeleteRequestTarget]
		[SupportedContentTypeAttribute(MediaType.Xml)]
        public void UninstallAdapter(Sage.Integration.Server.Feeds.Adapter adapter)
		{
			AdapterInstallation.Current.Uninstall(adapter.Assembly, adapter.Type);
		}

		#endregion
   }
}
