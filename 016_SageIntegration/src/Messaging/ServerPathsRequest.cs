/*
 * Keeps a case-insensitive count of how many times each server URL has been manually posted. Only
 * the first registration of a URL reaches the integration server, and only the last removal
 * unregisters it. RegisterServer and UnregisterServer walk the feed entries under a lock on the
 * shared dictionary, so a URL posted twice needs two deletes before it is dropped. GetServers
 * reads the same dictionary under the same lock and reports each URL with its count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Web;

using Sage.Integration.Server.Feeds;
using Sage.Integration.Messaging.Model;
using Sage.Common.Syndication;
using Sage.Integration.Adapter;
using Sage.Integration.Server.Model;
using MemberInfo = System.Reflection.MemberInfo;
using MethodInfo = System.Reflection.MethodInfo;
using PropertyInfo = System.Reflection.PropertyInfo;

namespace Sage.Integration.Messaging
{
    [RequestPath(ServerPathsPath)]
    [Description("Sage SData | Server Paths")]
    public class ServerPathsRequest
    {
        #region Constants

        public const string ServerPathsPath = "serverpaths";
        #endregion

        #region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="ServerPathsRequest"/> class.
		/// </summary>
        public ServerPathsRequest()
        {
            // Keys compare ignoring case under the invariant culture, so differently cased
            // spellings of one URL share one count.
            _oServerPaths = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
        }
        #endregion

        #region Public Methods
		/// <summary>
		/// Registers the servers.
		/// </summary>
		/// <param name="feed">The feed.</param>
        [PostRequestTarget]
        [ResourceCategory("$serverpaths")]
        [Description("Manually register a path to a server")]
        [SupportedContentType(MediaType.ATOM)]
        public void RegisterServer(ServerPathFeed feed)
        {
            lock (_oServerPaths)
            {
                foreach (ServerPath iter in feed.Entries)
                {
                    int count;
                    // A URL already present only gains a count. For example, a second post of the
                    // same URL moves its count from 1 to 2 with no further server call.
                    if (_oServerPaths.TryGetValue(iter.Url, out count))
                    {
                        count++;
                        _oServerPaths[iter.Url] = count;
                    }
                    else
                    {
                        _oServerPaths[iter.Url] = 1;

                        // The first registration of a URL is passed to the integration server with
                        // true as the second argument. If that service is not available, the count
                        // is still recorded.
                        IIntegrationServer server = Request.Current.Messaging.GetService(typeof(IIntegrationServer)) as IIntegrationServer;

                        if (server != null)
                            server.RegisterServer(iter.Url, true);
                    }
                }
            }

            // Replies Created and echoes the posted feed back as the body.
            Request.Current.Response.StatusCode = HttpStatusCode.Created;
            Request.Current.Response.Feed = feed;
        }
		/// <summary>
		/// Unregisteres the servers.
		/// </summary>
		/// <param name="feed">The feed.</param>
        [Description("Manually unregister a path to a server")]
        [ResourceCategory("$serverpaths")]
        [DeleteRequestTarget]
        [SupportedContentType(MediaType.ATOM)]
        public void UnregisterServer(ServerPathFeed feed)
        {
            lock (_oServerPaths)
            {
                foreach (ServerPath scan in feed.Entries)
                {
                    int count;

                    // URLs never registered here are skipped without error.
                    if (_oServerPaths.TryGetValue(scan.Url, out count))
                    {
                        // The last removal drops the key and unregisters the URL. For example, a
                        // count of 2 becomes 1 on the first delete, and the second delete removes
                        // the URL.
                        if (count == 1)
                        {
                            _oServerPaths.Remove(scan.Url);
                            ServerRegistration.Current.Unregister(scan.Url);
                        }
                        else
                        {
                            count--;
                            _oServerPaths[scan.Url] = count;
                        }
                    }
                }
            }
        }
		/// <summary>
		/// Gets the servers.
		/// </summary>
        [GetRequestTarget]
        [Description("Retrieve a feed containing a list of the manually registered servers")]
        [SupportedAccept(MediaType.XML, true)]
        [SupportedAccept(MediaType.JSON)]
        [ResourceCategory("$serverpaths")]
        public ServerPathFeed GetServers()
        {
            ServerPathFeed feed = new ServerPathFeed();

            lock (_oServerPaths)
            {
                foreach (KeyValuePair<string, int> iter in _oServerPaths)
                {
                    ServerPath entry = new ServerPath();
                    entry.Url = iter.Key;
                    entry.Title = iter.Key;

                    // Clients identified as Xml get bare entries, while every other agent also
                    // gets a text body with the count.
                    if (Request.Current.Browser.UserAgentType != UserAgentType.Xml)
                        BuildContents(entry, iter.Value);

                    feed.Entries.Add(entry);
                }
            }

            return feed;
        }

        private void BuildContents(ServerPath entry, int count)
        {
            // For a count of 3 the content reads "Number of registrations - 3".
            entry.Content = new TextContents(String.Format("Number of registrations - {0}", count));
        }
        #endregion

        #region Private Methods
        #endregion

        #region Variables
        /// <summary>
        /// Shared by all three request targets and used as the lock object for every read and
        /// write.
        /// </summary>
        private Dictionary<string, int> _oServerPaths;
        #endregion

        #region Properties
        #endregion
    }
}
