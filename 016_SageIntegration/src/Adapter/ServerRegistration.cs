/*
 * Keeps an in-memory registry of known servers and their endpoints, loaded from a settings file
 * when ServerRegistration is first used and written back after each Register or Unregister. Each
 * server's endpoints are indexed by resource term and verb; under each key, endpoint groups
 * collect servers that expose the same product and collection type, so FindHandlers can return the
 * groups able to serve a request. Every public registry operation locks the server list, and that
 * lock is reentrant, which lets Register call Unregister and Save while holding it.
 */
using System;
using System.Collections.Generic;
using Sage.Common.Syndication;
using Sage.Integration.Server.Feeds;
using Sage.Integration.Server.Properties;
using Sage.Utilities;
using System.IO;

namespace Sage.Integration.Adapter
{
	public static class ServerRegistration
	{
		/// <summary>
		/// Created and loaded by the static constructor, so the first use of ServerRegistration
		/// reads the settings file.
		/// </summary>
		public static ServerIdentifiers Current;

		static ServerRegistration()
		{
			Current = new ServerIdentifiers();
			Current.Load();
		}

		public class ServerIdentifiers : IDisposable
		{
			/// <summary>
			/// Maps a lowercased resource term plus verb to the endpoint groups registered under
			/// it; Unregister removes keys left with no groups.
			/// </summary>
			private Dictionary<PathVerbKey, List<EndPointServers>>  _oEndPointToServers;
			private List<ServerIdentifier>                          _oServers;

			public ServerIdentifiers()
			{
				_oEndPointToServers = new Dictionary<PathVerbKey, List<EndPointServers>>();
				_oServers = new List<ServerIdentifier>();
			}

			public ServerIdentifier[] Servers
			{
				get
				{
					lock (_oServers)
					{
						// Returns a snapshot array so callers can enumerate it without holding the
						// lock while the list changes.
						ServerIdentifier[] servers = new ServerIdentifier[_oServers.Count];
						_oServers.CopyTo(servers);
						return servers;
					}
				}
			}

			public void Clear()
			{
				lock (_oServers)
				{
					_oEndPointToServers.Clear();
					_oServers.Clear();
				}
			}

			public void Register(string url, EndPointDetails[] endPoints)
			{
				lock (_oServers)
				{
					// Remove Url, if it exists
					Unregister(url);

					// Now (re)add
					ServerIdentifier server = new ServerIdentifier(url, endPoints);
					// Re-adding after Unregister leaves one entry for this exact URL; Unregister
					// has already saved once, and the Save below writes the added server.
					Add(server);

					// Save any changes
					Save();
				}
			}

			public void Unregister(string url)
			{
				lock (_oServers)
				{
					List<PathVerbKey> removedKeys = new List<PathVerbKey>();

					foreach (KeyValuePair<PathVerbKey, List<EndPointServers>> entry in _oEndPointToServers)
					{
						List<EndPointServers> removedList = new List<EndPointServers>();

						foreach (EndPointServers servers in entry.Value)
						{
							// EndPointServers.Remove matches the URL ignoring case and removes
							// only the first match in a group; a group left empty is dropped so no
							// key keeps a group without servers.
							if (servers.Remove(url) != null)
							{
								if (servers.IsEmpty) removedList.Add(servers);
							}
						}

						// Groups are removed after the loop because changing entry.Value while
						// enumerating it would throw.
						foreach (EndPointServers servers in removedList)
						{
							entry.Value.Remove(servers);
						}

						if (entry.Value.Count == 0) removedKeys.Add(entry.Key);
					}
					// Keys are removed in a separate pass for the same reason: the dictionary
					// cannot change during its own enumeration.
					foreach (PathVerbKey key in removedKeys)
					{
						_oEndPointToServers.Remove(key);
					}
					// Iterates a copy so removing from _oServers is allowed; this URL comparison
					// is ordinal and case-sensitive.
					foreach (ServerIdentifier server in _oServers.ToArray())
					{
						if (server.Url == url) _oServers.Remove(server);
					}

					Save();
				}
			}

			public void Load()
			{
				lock (_oServers)
				{
					// Clear everything out first
					Dispose();

					// Get our list of servers
					ServerIdentifier[] serverList = new SettingsFile().Load();

					// Dispose has just emptied both collections, so loading replaces the registry
					// rather than merging into it; a null result from the settings file leaves it
					// empty.
					if (serverList != null)
					{
						foreach (ServerIdentifier serverIdentifier in serverList)
						{
							Add(serverIdentifier);
						}
					}
				}
			}

			/// <summary>
			/// Add specified server to our database
			/// </summary>
			private void Add(ServerIdentifier server)
			{
				// Add ourselves to global list
				_oServers.Add(server);

				// Add takes no lock itself but is called only from Register and Load, which
				// already hold the lock on _oServers. A server with null endpoints is listed but
				// indexed under no key.
				if (server.EndPoints != null)
				{
					foreach (EndPointDetails endPoint in server.EndPoints)
					{
						FeedCategory[] categories = endPoint.Categories;
						SDataUri  uri = new SDataUri(endPoint.Url);

						// Either use the categories, or the collection type extracted from uri
						if (categories == null || categories.Length == 0)
						{
							// Example: an endpoint with no categories whose URL has collection
							// type items is indexed once, under the term items.
							categories = new FeedCategory[] { new FeedCategory(uri.CollectionType) };
						}
 
						foreach (FeedCategory category in categories)
						{
							// Create our dictionary key
							PathVerbKey key = new PathVerbKey(category.Term, endPoint.Verb);
							List<EndPointServers> serverList;

							if (!_oEndPointToServers.TryGetValue(key,out serverList))
							{
								serverList = new List<EndPointServers>();
								_oEndPointToServers[key] = serverList;
							}

							bool   match = true;

							foreach (EndPointServers candidate in serverList)
							{
								// The server joins the first group that already holds another
								// server with an endpoint of the same product and collection type;
								// otherwise it gets a new group built around this endpoint.
								// Example: servers A then B, both exposing product P and
								// collection C under one key, end up in a single group [A, B]
								// whose EndPoint remains A's.
								if (candidate.Contains(server, endPoint))
								{
									candidate.Add(server);
									match = false;
									break;
								}
							}
							if (match)
							{
								EndPointServers newHandler = new EndPointServers(endPoint);

								newHandler.Add(server);
								serverList.Add(newHandler);
							}
						}
					}
				}
			}

			/// <summary>
			/// Save our in memory database to permanent storage
			/// </summary>
			public void Save()
			{
				lock (_oServers)
				{
					// Writes only the server list; Load rebuilds the endpoint index from each
					// server's endpoints.
					new SettingsFile().Save(_oServers.ToArray());
				}
			}

			/// <summary>
			/// Find all of the handlers for a specific resource kind
			/// </summary>
			public EndPointServers[] FindHandlers(string resource,Sage.Integration.Messaging.Model.RequestVerb verb)
			{
				lock (_oServers)
				{
					List<EndPointServers> handlers;

					// A resource of "*" gathers every group for the verb across all terms; any
					// other resource is looked up by its lowercased term and the verb.
					if (resource == "*")
					{
						// We need to find a match for the verb
						handlers = new List<EndPointServers>();
						foreach (KeyValuePair<PathVerbKey, List<EndPointServers>> candidate in _oEndPointToServers)
						{
							if (candidate.Key.Verb != verb) continue;
							handlers.AddRange(candidate.Value);
						}
					}
					else
					{
						if (_oEndPointToServers.TryGetValue(new PathVerbKey(resource, verb), out handlers) == false)
						{
							// An unknown key yields an empty array rather than null.
							return new EndPointServers[] { };
						}
					}
					// A new array on each call, though the EndPointServers objects in it are the
					// registry's own.
					return handlers.ToArray();
				}
			}

			/// <summary>
			/// Only empties the collections; the registry stays usable, and Load calls this to
			/// reset before reading.
			/// </summary>
			public void Dispose()
			{
				lock (_oServers)
				{
					_oEndPointToServers.Clear();
					_oServers.Clear();
				}
			}

			#region Private Classes

			/// <summary>
			/// Persists the server array through FileSerialize to a file named Sage.SData.Servers
			/// inside the configured settings folder.
			/// </summary>
			private class SettingsFile : FileSerialize<ServerIdentifier[]>
			{
				private static string SettingsFilename
				{
					get
					{
						return Path.Combine(Sage.Common.Syndication.Configuration.SettingsFolder, "Sage.SData.Servers");
					}
				}
				public ServerIdentifier[] Load()
				{
					return Load(SettingsFilename);
				}

				public void Save(ServerIdentifier[] servers)
				{
					Save(servers, SettingsFilename);
				}
			}

			/// <summary>
			/// Key class used to find EndPoints
			/// </summary>
			private class PathVerbKey
			{
				private string _strPath;
				private Sage.Integration.Messaging.Model.RequestVerb _eVerb;

				public PathVerbKey(string path, Sage.Integration.Messaging.Model.RequestVerb verb)
				{
					// Lowercasing here makes key equality and hashing ignore the case of the
					// resource term.
					_strPath = path.ToLower();
					_eVerb = verb;
				}

				public Sage.Integration.Messaging.Model.RequestVerb Verb
				{
					get
					{
						return _eVerb;
					}
				}

				public override int GetHashCode()
				{
					// The hash combines the same two fields that Equals compares, so equal keys
					// hash alike.
					return _strPath.GetHashCode() ^ _eVerb.GetHashCode();
				}

				public override bool Equals(object obj)
				{
					PathVerbKey compare = obj as PathVerbKey;

					if (compare == null) return false;
					if (_strPath != compare._strPath) return false;
					if (compare._eVerb != _eVerb) return false;

					return true;
				}
			}

			#endregion
		}
	}

	/// <summary>
	/// information about an endpoint and its associated servers
	/// </summary>
	public class EndPointServers
	{
		/// <summary>
		/// The endpoint this group was created for; servers that join later are matched against
		/// other servers' endpoints, not against this one.
		/// </summary>
		private EndPointDetails _oEndPoint;
		private List<ServerIdentifier>  _oServers;

		public EndPointServers(EndPointDetails endPoint)
		{
			_oEndPoint = endPoint;
			_oServers = new List<ServerIdentifier>();
		}

		#region Internal Methods

		/// <summary>
		/// Add a server to our list
		/// </summary>
		/// <param name="server"></param>
		internal void Add(ServerIdentifier server)
		{
			lock (_oServers)
			{
				_oServers.Add(server);
			}
		}

		/// <summary>
		/// Remove server from our list
		/// </summary>
		internal ServerIdentifier Remove(string url)
		{
			lock (_oServers)
			{
				ServerIdentifier serverFound = null;

				foreach (ServerIdentifier candidate in _oServers)
				{
					// The URL comparison ignores case, and only the first matching server is
					// removed.
					if (string.Compare(candidate.Url, url, true) == 0)
					{
						serverFound = candidate;
						break;
					}
				}
				if (serverFound != null) _oServers.Remove(serverFound);

				return serverFound;
			}
		}

		/// <summary>
		///  Returns true if another server already is associated with an equivalent resource
		///   (same product and collection type), regardless of host names
		/// </summary>
		internal bool Contains(ServerIdentifier server, EndPointDetails endPoint)
		{
			lock (_oServers)
			{
				foreach (ServerIdentifier candidateServer in _oServers)
				{
					// The server being added is skipped by reference, so its own endpoints never
					// make a group look equivalent.
					if (candidateServer == server) continue;
					foreach (EndPointDetails candidateEndPoint in candidateServer.EndPoints)
					{
						SDataUri  candidateUri = new SDataUri(candidateEndPoint.Url);
						SDataUri  compareUri = new SDataUri(endPoint.Url);

						// Product is compared ignoring case while collection type is compared with
						// case, so C and c count as different collections.
						if (string.Compare(candidateUri.Product, compareUri.Product, true) == 0 && string.Compare(candidateUri.CollectionType, compareUri.CollectionType) == 0)
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Return true if we have no servers
		/// </summary>
		internal bool IsEmpty
		{
			get
			{
				lock (_oServers)
				{
					return _oServers.Count == 0;
				}
			}
		}
		#endregion

		#region Public Accessor Properties

		public EndPointDetails EndPoint
		{
			get
			{
				return _oEndPoint;
			}
		}

		public IList<ServerIdentifier> Servers
		{
			get
			{
				// Returns the live list itself, not a copy.
				return _oServers;
			}
		}

		public ServerIdentifier Server
		{
			get
			{
				lock (_oServers)
				{
					// The first server in the group; on an empty group the list indexer throws
					// ArgumentOutOfRangeException.
					return _oServers[0];
				}
			}
		}

		#endregion
	}

	/// <summary>
	/// information about a server endpoint
	/// </summary>
	public class ServerIdentifier
	{
		private string _strUrl;
		private EndPointDetails[]   _oEndPoints;

		/// <summary>
		/// Gives an empty URL and null endpoints; the registry's Add indexes such a server under no
		/// key.
		/// </summary>
		public ServerIdentifier():this(string.Empty,null)
		{ 
		}

		public ServerIdentifier(string url,EndPointDetails[] endPoints)
		{
			_strUrl = url;
			_oEndPoints = endPoints;
		}

		public string Url
		{
			get
			{
				return _strUrl;
			}
			set
			{
				_strUrl = value;
			}
		}

		public EndPointDetails[] EndPoints
		{
			get
			{
				return _oEndPoints;
			}
			set
			{
				_oEndPoints = value;
			}
		}
	}
}
