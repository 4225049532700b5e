/*
 * Exposes the server registry over HTTP. A post records a server's URL and endpoints with
 * ServerRegistration.Current, a delete removes it, and a get lists every registered server with
 * its endpoints. Nothing is counted here, so one delete removes a server however many times it was
 * posted.
 */
using System.ComponentModel;
using System.Net;
using System.Text;
using System.Web;

using Sage.Common.Metadata.Model;
using Sage.Common.Syndication;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server.Feeds;
using Sage.Integration.Adapter;
using Sage.Integration.Server.Model;
using Sage.Integration.Client;

namespace Sage.Integration.Messaging
{
    [RequestPath(ServersPath)]
    [Description("Sage SData | Servers")]
    public class ServersRequest
    {
        #region Constants
        public const string ServersPath = "servers";
        #endregion

        #region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="ServersRequest"/> class.
		/// </summary>
        public ServersRequest()
        {
        }
		
		#region Public Methods
        /// <summary>
        /// Registers the servers.
        /// </summary>
        /// <param name="server">The server.</param>
        [ResourceCategory("$servers")]
        [Description("Register a servers resources against this server")]
        [PostRequestTarget]
        [SupportedContentType(MediaType.ATOM)]
        public void RegisterServer(Sage.Integration.Server.Feeds.Server server)
        {
            // Registration comes first, so the server is recorded even when no integration server
            // service is found.
            ServerRegistration.Current.Register(server.Url, server.EndPoints);

            // Only servers asking for a handshake are passed to the integration server, here with
            // false as the second argument.
            if (server.RequiresHandshake)
            {
                IIntegrationServer integrationServer = Request.Current.Messaging.GetService(typeof(IIntegrationServer)) as IIntegrationServer;

                if (integrationServer != null)
                    integrationServer.RegisterServer(server.Url, false);
            }

			// A null config leaves ClientManager.F as it was.
			if (server.Config != null)
				ClientManager.F = server.Config;

            // Replies Created with the posted server entry as the body.
            Request.Current.Response.StatusCode = HttpStatusCode.Created;
            Request.Current.Response.FeedEntry = server;
        }
        /// <summary>
        /// Unregisteres the servers.
        /// </summary>
        /// <param name="server">The server.</param>
        [Description("Unregister a servers resources against this server")]
        [ResourceCategory("$servers")]
        [DeleteRequestTarget]
        [SupportedContentType(MediaType.ATOM)]
        public void UnregisterServer(Sage.Integration.Server.Feeds.Server server)
        {
            // Removes the registration directly, with no count check.
            ServerRegistration.Current.Unregister(server.Url);
        }
        /// <summary>
        /// Gets the servers.
        /// </summary>
        [GetRequestTarget]
        [Description("Retrieve a feed containing a list of servers and the resources that each server dispenses")]
        [SupportedAccept(MediaType.XML, true)]
        [SupportedAccept(MediaType.JSON)]
        [ResourceCategory("$servers")]
        public ServerFeed GetServers()
        {
            ServerFeed feed = new ServerFeed();

            foreach (ServerIdentifier scan in ServerRegistration.Current.Servers)
            {
                Sage.Integration.Server.Feeds.Server entry = new Sage.Integration.Server.Feeds.Server();
                entry.Url = scan.Url;
                entry.EndPoints = scan.EndPoints;
                // Each entry's title is its URL.
                entry.Title = scan.Url;

                // Xml clients get entries without content, while other agents get an HTML list of
                // endpoints.
                if (Request.Current.Browser.UserAgentType != UserAgentType.Xml)
                    BuildContents(entry, scan);

                feed.Entries.Add(entry);
            }

            return feed;
        }

        private void BuildContents(Sage.Integration.Server.Feeds.Server entry, ServerIdentifier server)
        {
            // A server with no endpoints gets no content at all rather than an empty list.
            if (server.EndPoints == null)
                return;

            StringBuilder str = new StringBuilder();
			// Common.FormatEndPointList writes the endpoints into the builder, and the text
			// becomes the entry's HTML content.
			Common.FormatEndPointList(str, server.EndPoints);
            entry.Content = new HTMLContents(str.ToString());
        }

        #endregion
        #endregion

        #region Variables

        #endregion

        #region Properties
        #endregion
    }
}
