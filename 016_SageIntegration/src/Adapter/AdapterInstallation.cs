namespace Sage.Integration.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Security.Permissions;
    using System.Text;
    using Sage.Common.Syndication;
    using Sage.Integration.Adapter.Model;
    using Sage.Integration.Diagnostics;
    using Sage.Integration.Messaging;
    using Sage.Integration.Messaging.Model;
    using Sage.Integration.Server;
    using Sage.Integration.Server.Feeds;
    using Sage.Integration.Server.Model;
    using Sage.Integration.Server.Properties;
    using Sage.Utilities;

    /// <summary>
    /// Implements the hosting runtime of a data adapter
    /// </summary>
    public static class AdapterInstallation
    {
        #region Private Members

        private const string PathSeparator = "/";        // use URL separator rather Path.DirectorySeparator because adapter type may not be Windows on the same OS as the adapter service

        private static string BinFolder;

        #endregion

        /// <summary>
        /// The instance is loaded by the static constructor, so the settings file is read on first
        /// access to any AdapterInstallation member.
        /// </summary>
        public static InstalledAdapters Current = new InstalledAdapters();

        /// <summary>
        /// Constructor.
        /// </summary>
        static AdapterInstallation()
        {
            // The bin folder is computed before Load, because Load creates it when it is missing.
            BinFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "Sage SData"), "bin");
            Current.Load();
        }

        /// <summary>
        /// Obtains a title of the adapter
        /// </summary>
        public static string FindTitle(Type type)
        {
            string title = null;

            // first take the description of the class...
            object[] attributes = type.GetCustomAttributes(typeof(DescriptionAttribute), true);
            // Only the first DescriptionAttribute found is used. Order is not guaranteed when
            // several are inherited.
            foreach (DescriptionAttribute attribute in attributes)
            {
                title = attribute.Description;
                break;
            }

            // ... and then check the assembly level
            if (title == null)
            {
                attributes = type.Assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), true);
                foreach (AssemblyDescriptionAttribute attribute in attributes)
                {
                    title = attribute.Description;
                    break;
                }
            }

            // last ditch use the type name
            if (title == null) title = type.FullName;
            return title;
        }

        /// <summary>
        /// Determines the complete list of endpoints that should be exposed for the specified type
        /// </summary>
        /// <param name="type">The adapter type</param>
        /// <param name="makeBrowsable">Initial value for IsBrowsable in the generated EndPointDetails</param>
        /// <returns>The list of endpoints</returns>
        public static EndPointDetails[] FindEndPoints(Type type, bool makeBrowsable)
        {
            var endPoints = new List<EndPointDetails>();

            EndPointType endPointType;
            string version = string.Empty;
            string title = FindTitle(type);
            string description;
            var attributes = (DescriptionAttribute[])type.GetCustomAttributes(typeof(DescriptionAttribute), true);
            if (attributes.Length > 0)
            {
                description = attributes[0].Description;
            }
            else
            {
                description = string.Empty;
            }

            string path = GetApplicationPath(type);
            string contextPath = path;

            var contract = GetContract(type);

            var app = new EndPointDetails
                {
                    Title = string.IsNullOrEmpty(title) ? string.IsNullOrEmpty(description) ? Resources.DefaultApplicationTitle : description : title,
                    Description = description,
                    EndPointType = EndPointType.Service,
                    Version = version,
                    Url = new SDataUri().BuildLocalPath(path).Uri.ToString(),
                    Verb = RequestVerb.Get,
                    IsBrowsable = makeBrowsable
                };

            endPoints.Add(app);

            if (contract != null)
            {
                contextPath = AppendPath(path, contract.Name);

                var con = new EndPointDetails
                    {
                        Title = string.IsNullOrEmpty(contract.Title) ? string.Format(Resources.DefaultContractTitle, contract.Name) : contract.Title,
                        Description = contract.Namespace,
                        EndPointType = EndPointType.Contract,
                        Version = contract.Version,
                        Url = new SDataUri().BuildLocalPath(contextPath).Uri.ToString(),
                        Verb = RequestVerb.Get,
                        IsBrowsable = makeBrowsable
                    };

                endPoints.Add(con);

                // With a contract, operations sit under "app/contract/-", for example
                // "app/contract/-/accounts". Without one, they sit directly under "app".
                contextPath = AppendPath(contextPath, "-");
            }

            foreach (var target in type.Assembly.GetTypes())
            {
                if (target.IsAbstract) continue;
                if (Attribute.IsDefined(target, typeof(IgnoreRequestAttribute), false)) continue;

                var paths = (RequestPathAttribute[])target.GetCustomAttributes(typeof(RequestPathAttribute), true);
                var userAgents = GetUserAgents(target);

                // title is reused for every target type, so from here on it no longer holds the
                // adapter's own title.
                title = FindTitle(target);

                string[] segments;
                // The adapter type itself always uses contextPath even if it has RequestPath
                // attributes, because its own RequestPath already supplied the application path
                // through GetApplicationPath.
                if (paths.Length > 0 && target != type)
                {
                    segments = new string[paths.Length];
                    for (int i = 0; i < paths.Length; i++)
                        segments[i] = AppendPath(contextPath, paths[i].Path);
                }
                else
                {
                    segments = new string[] { contextPath };
                }

                foreach (var segment in segments)
                {
                    var methods = target.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    foreach (var method in methods)
                    {
                        var requests = (RequestTargetAttribute[])method.GetCustomAttributes(typeof(RequestTargetAttribute), true);
                        if (requests.Length > 0)
                        {
                            var categories = GetCategories(method);
                            var methodUserAgents = GetUserAgents(method);
                            var contentTypes = GetContentTypes(method);
                            MediaType defaultAccept;
                            var acceptTypes = GetAcceptable(method, out defaultAccept);
                            foreach (var request in requests)
                            {
                                var template = AppendPath(segment, request.Path);
                                // The description is reset per request so that a method without
                                // DescriptionAttribute does not inherit the previous method's
                                // text.
                                description = string.Empty;
                                var descriptionAttributes = (DescriptionAttribute[])method.GetCustomAttributes(typeof(DescriptionAttribute), true);
                                if (descriptionAttributes.Length > 0) description = descriptionAttributes[0].Description;
                                var uri = new SDataUri();
                                uri.BuildLocalPath(template);
                                if (request is ServiceRequestTargetAttribute)
                                {
                                    // Service operations with no explicit $service segment in
                                    // their template get "$service/MethodName" appended, so each
                                    // operation gets a distinct URL.
                                    if (string.IsNullOrEmpty(uri.ServiceMethod))
                                    {
                                        uri.AppendPath("$service").AppendPath(method.Name);
                                    }

                                    endPointType = EndPointType.ServiceOperation;
                                }
                                else
                                {
                                    endPointType = EndPointType.ResourceOperation;
                                }

                                var end = new EndPointDetails
                                    {
                                        Title = string.IsNullOrEmpty(title) ? description : title,
                                        Description = description,
                                        EndPointType = endPointType,
                                        Version = version,
                                        Url = uri.Uri.ToString(),
                                        Verb = request.Verb,
                                        Categories = categories,
                                        UserAgents = methodUserAgents == null ? userAgents : methodUserAgents,
                                        ContentType = contentTypes,
                                        Accept = acceptTypes,
                                        DefaultAccept = defaultAccept,
                                        IsBrowsable = makeBrowsable
                                    };

                                endPoints.Add(end);
                            }
                        }
                    }
                }
            }

            return endPoints.ToArray();
        }

        public static EndPointDetails[] FindEndPoints(Type type)
        {
            return FindEndPoints(type, true);
        }

        /// <summary>
        /// Obtains the path or application name used to expose all resources managed by the business object
        /// </summary>
        /// <param name="type">The type of the business object (class)</param>
        public static string GetApplicationPath(Type type)
        {
            var attributes = (ApplicationAttribute[])type.GetCustomAttributes(typeof(ApplicationAttribute), true);
            if (attributes.Length > 0) return attributes[0].Name;

            var paths = (RequestPathAttribute[])type.GetCustomAttributes(typeof(RequestPathAttribute), true);
            if (paths.Length > 0) return paths[0].Path;

            return type.Name;
        }

        public static ContractAttribute GetContract(Type type)
        {
            var contracts = (ContractAttribute[])type.GetCustomAttributes(typeof(ContractAttribute), true);
            if (contracts.Length > 0) return contracts[0];

            return null;
        }

        #region User Agents

        public static string[] GetUserAgents(MethodInfo method)
        {
            return GetUserAgentsWorker((SupportedUserAgentAttribute[])method.GetCustomAttributes(typeof(SupportedUserAgentAttribute), true));
        }

        public static string[] GetUserAgents(Type type)
        {
            return GetUserAgentsWorker((SupportedUserAgentAttribute[])type.GetCustomAttributes(typeof(SupportedUserAgentAttribute), true));
        }

        private static string[] GetUserAgentsWorker(SupportedUserAgentAttribute[] agents)
        {
            if (agents.Length == 0) return null;
            var results = new List<string>(agents.Length);
            foreach (var agent in agents)
                results.Add(agent.UserAgent);
            return results.ToArray();
        }

        #endregion

        #region Content & Acceptable Types

        public static MediaType[] GetAcceptable(MethodInfo method, out MediaType defaultAccept)
        {
            return GetAcceptableWorker((SupportedAcceptAttribute[])method.GetCustomAttributes(typeof(SupportedAcceptAttribute), true), out defaultAccept);
        }

        public static MediaType[] GetAcceptable(Type type, out MediaType defaultAccept)
        {
            return GetAcceptableWorker((SupportedAcceptAttribute[])type.GetCustomAttributes(typeof(SupportedAcceptAttribute), true), out defaultAccept);
        }

        private static MediaType[] GetAcceptableWorker(SupportedAcceptAttribute[] types, out MediaType defaultAccept)
        {
            defaultAccept = MediaType.Atom; // default if not otherwise specified
            // Returning null rather than an empty array marks "not specified" for every worker
            // here, and callers such as the user-agent fallback rely on that null.
            if (types.Length == 0) return null;
            var mediaTypes = new List<MediaType>();
            foreach (var type in types)
            {
                // A lone SupportedAccept becomes the default even without IsDefault. With several
                // entries and more than one flagged IsDefault, the last flagged one wins, and with
                // none flagged the default stays Atom.
                if (type.IsDefault || types.Length == 1) defaultAccept = type.ContentType;
                mediaTypes.Add(type.ContentType);
            }

            return mediaTypes.ToArray();
        }

        public static MediaType[] GetContentTypes(MethodInfo method)
        {
            return GetContentTypesWorker((SupportedContentTypeAttribute[])method.GetCustomAttributes(typeof(SupportedContentTypeAttribute), true));
        }

        public static MediaType[] GetContentTypes(Type type)
        {
            return GetContentTypesWorker((SupportedContentTypeAttribute[])type.GetCustomAttributes(typeof(SupportedContentTypeAttribute), true));
        }

        private static MediaType[] GetContentTypesWorker(SupportedContentTypeAttribute[] types)
        {
            if (types.Length == 0) return null;
            var mediaTypes = new List<MediaType>();
            foreach (var type in types)
                mediaTypes.Add(type.ContentType);

            return mediaTypes.ToArray();
        }

        #endregion

        #region Categories

        public static FeedCategory[] GetCategories(MethodInfo method)
        {
            return GetCategoriesWorker((ResourceCategoryAttribute[])method.GetCustomAttributes(typeof(ResourceCategoryAttribute), true));
        }

        public static FeedCategory[] GetCategories(Type type)
        {
            return GetCategoriesWorker((ResourceCategoryAttribute[])type.GetCustomAttributes(typeof(ResourceCategoryAttribute), true));
        }

        private static FeedCategory[] GetCategoriesWorker(ResourceCategoryAttribute[] categories)
        {
            if (categories.Length == 0) return null;
            var feeds = new List<FeedCategory>();
            foreach (var category in categories)
                feeds.Add(new FeedCategory(category.Scheme, category.Term, category.Label));

            return feeds.ToArray();
        }

        #endregion

        /// <summary>
        /// Manages the runtime repository of registered adapters
        /// </summary>
        public class InstalledAdapters: IDisposable
        {
            /// <summary>
            /// Contains the list of application root endpoints indexed by path
            /// </summary>
            private Dictionary<string, InstalledAdapter> _oPathToAdapter;

            /// <summary>
            /// Contains the cached list of adapters
            /// </summary>
            private List<InstalledAdapter> _oAdapters;

            /// <summary>
            /// Contains the cached list of all known endpoints
            /// </summary>
            private List<EndPointDetails> _oEndPoints;

            /// <summary>
            /// Monitors changes to adapter registeration file
            /// </summary>
            private FileSystemWatcher _oAdapterRegistrationFileWatcher;

            /// <summary>
            /// Contains the last modification time of the registration file. This is used to
            /// prevent handling File Watcher events when we've just our selves changed the registration
            /// file.
            /// </summary>
            private DateTime _oAdapterRegistratonLastWrite;

            /// <summary>
            /// Back pointer to the controller with which this collection of
            /// InstalledAdapters is associated.
            /// </summary>
            private IIntegrationServer _oIntegrationServer;

            #region Settings File

            /// <summary>
            /// Manages the persistent collection of adapters
            /// </summary>
            private class SettingsFile : FileSerialize<InstalledAdapter[]>
            {
                internal static string SettingsFilename
                {
                    get
                    {
                        return Path.Combine(Configuration.SettingsFolder, "Sage.SData.EndPoints");
                    }
                }

                /// <summary>
                /// Loads the adapter and returns the collection.
                /// </summary>
                public InstalledAdapter[] Load()
                {
                    return base.Load(SettingsFilename);
                }

                /// <summary>
                /// Saves the specifed adapter collection
                /// </summary>
                public void Save(InstalledAdapter[] adapters)
                {
                    base.Save(adapters, SettingsFilename);
                }
            }


            #endregion

            /// <summary>
            /// Constructor.
            /// </summary>
            public InstalledAdapters()
            {
                _oPathToAdapter = new Dictionary<string, InstalledAdapter>(StringComparer.InvariantCultureIgnoreCase);
                _oAdapters = new List<InstalledAdapter>();
                _oEndPoints = new List<EndPointDetails>();
            }

            ///<summary>
            /// Handler for when the endpoint registeration XML file gets changed.
            ///</summary>
            private void AdapterRegistrationFileWatcher_Changed(object sender, FileSystemEventArgs e)
            {
                RefreshServerRegistrations();
            }

            private void RefreshServerRegistrations()
            {
                // When persistence is turned off, file changes never reload the registry or notify
                // the server.
                if (!Sage.Integration.Server.Properties.Settings.Default.SaveLoadAdapterConfiguration)
                    return;

                // If the file is missing, FileInfo.LastWriteTime returns a fixed placeholder
                // rather than throwing, so a deletion still counts as a change when the previous
                // time differed.
                DateTime modTime = new System.IO.FileInfo(InstalledAdapters.SettingsFile.SettingsFilename).LastWriteTime;
                // This compares against the time recorded at the last reload or creation. Events
                // caused by a write that left the timestamp unchanged are ignored, and any
                // timestamp difference, earlier or later, triggers a reload.
                if (modTime.CompareTo(_oAdapterRegistratonLastWrite) != 0)
                {
                    _oAdapterRegistratonLastWrite = modTime;
                    Load();
                    if (_oIntegrationServer != null)
                        _oIntegrationServer.RefreshServerRegistrations();
                }
            }

            /// <summary>
            /// Returns the list of registered adapters
            /// </summary>
            public List<InstalledAdapter> Adapters
            {
                get
                {
                    lock (_oAdapters)
                    {
                        return new List<InstalledAdapter>(_oAdapters);
                    }
                }
            }

            /// <summary>
            /// Returns a list of all endpoints
            /// </summary>
            public List<EndPointDetails> EndPoints
            {
                get
                {
                    lock (_oAdapters)
                    {
                        return new List<EndPointDetails>(_oEndPoints);
                    }
                }
            }

            /// <summary>
            /// Returns the adapter mapped to a particular path
            /// </summary>
            public InstalledAdapter this[string path]
            {
                get
                {
                    var result = this.GetAdapterFromPath(path, null);
                    // Both branches yield result, so this behaves the same as returning result
                    // directly.
                    return result == null ? null : result;
                }
            }

            /// <summary>
            /// Gets the back pointer to the task controller associated with this
            /// collection of associated adapters.
            /// </summary>
            internal IIntegrationServer IntegrationServer
            {
                get
                {
                    return _oIntegrationServer;
                }
                set
                {
                    if (_oIntegrationServer != value)
                    {
                        // The file, timestamp and watcher are set up only on the first assignment
                        // of a non-null server. Replacing one server with another reuses the
                        // existing watcher, and assigning null afterwards leaves the watcher
                        // running.
                        if (_oIntegrationServer == null)
                        {
                            //
                            // Ensure the adapter registration file exists.
                            //
                            string adapterRegistrationFile = SettingsFile.SettingsFilename;
                            // FileSystemWatcher needs an existing directory, and the timestamp
                            // read below needs the file, so an empty file is created if it is
                            // absent.
                            if (!System.IO.File.Exists(adapterRegistrationFile))
                            {
                                // It not there so create one. Calling Close does a Flush.
                                using (System.IO.FileStream fs = System.IO.File.Create(adapterRegistrationFile))
                                {
                                    fs.Close();
                                }
                            }

                            // Remmeber when we created this file.
                            _oAdapterRegistratonLastWrite = new System.IO.FileInfo(adapterRegistrationFile).LastWriteTime;

                            // Create a file watcher on this file to detect when things change.
                            _oAdapterRegistrationFileWatcher = new FileSystemWatcher(Path.GetDirectoryName(adapterRegistrationFile), Path.GetFileName(adapterRegistrationFile));
                            // Deletions raise Deleted regardless of NotifyFilter, so the Deleted
                            // handler still fires and routes to the same refresh.
                            _oAdapterRegistrationFileWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                            _oAdapterRegistrationFileWatcher.Changed += new FileSystemEventHandler(AdapterRegistrationFileWatcher_Changed);
                            _oAdapterRegistrationFileWatcher.Created += new FileSystemEventHandler(AdapterRegistrationFileWatcher_Changed);
                            _oAdapterRegistrationFileWatcher.Deleted += new FileSystemEventHandler(AdapterRegistrationFileWatcher_Changed);
                            _oAdapterRegistrationFileWatcher.EnableRaisingEvents = true;
                        }

                        _oIntegrationServer = value;
                    }
                }
            }

            /// <summary>
            /// Installs an adapter
            /// </summary>
            /// <param name="assembly">The name of the assembly exposing the adapter</param>
            /// <param name="type">The .NET type exposing the adapter</param>
            /// <param name="path">Location of the adapter assembly</param>
            public void Install(string assembly, string type, string path)
            {
                Install(assembly, type, path, false);
            }

            /// <summary>
            /// Installs the specififed adpater.
            /// </summary>
            public void Install(Type adapterType)
            {
                Install(adapterType, false);
            }

            /// <summary>
            /// Installs an adapter
            /// </summary>
            /// <param name="assembly">The name of the assembly exposing the adapter</param>
            /// <param name="type">The .NET type exposing the adapter</param>
            /// <param name="path">Location of the adapter assembly</param>
            /// <param name="browseable">Value for IsBrowsable of the adapter's endpoints</param>
            public void Install(string assembly, string type, string path, bool browseable)
            {
                var adapterType = GetAdapterType(null, assembly, type, path);
                // FindEndPoints marks every endpoint browsable, and the loop below then overrides
                // that with the requested value.
                var endPoints = AdapterInstallation.FindEndPoints(adapterType);
                foreach (var e in endPoints)
                    e.IsBrowsable = browseable;
                Install(adapterType, endPoints, path);
            }

            public void Install(Type type, EndPointDetails[] endPoints, string path)
            {
                // Unininstall previous if it was already there  
                UninstallWorker(type.Assembly.FullName, type.FullName);

                lock (_oAdapters)
                {
                    string title = FindTitle(type);
                    var adapter = new InstalledAdapter(type.Assembly.FullName, type.FullName, path, title, endPoints);
                    Add(adapter);
                    Save();
                }

                // The refresh runs outside the lock. After this instance's own Save, the changed
                // timestamp makes it reload and notify the server.
                RefreshServerRegistrations();
            }

            /// <summary>
            /// Installs an adapter
            /// </summary>
            public void Install(Type adapterType, bool browseable)
            {
                string type = adapterType.FullName;
                string assembly = adapterType.Assembly.FullName;

                // Unininstall previous if it was already there  
                Uninstall(assembly, type);

                lock (_oAdapters)
                {
                    // attempt to load and construct
                    var endPoints = AdapterInstallation.FindEndPoints(adapterType);
                    foreach (var e in endPoints)
                        e.IsBrowsable = browseable;

                    string title = FindTitle(adapterType);

                    // This overload records the assembly's loaded location as the path, whereas
                    // the string overload keeps the caller's path.
                    var adapter = new InstalledAdapter(assembly, type, adapterType.Assembly.Location, title, endPoints);
                    Add(adapter);
                    Save();
                }

                RefreshServerRegistrations();
            }

            /// <summary>
            /// Uninstalls an adpater
            /// </summary>
            /// <param name="assembly">The name of the assembly exposing the adapter</param>
            /// <param name="type">The .NET type exposing the adapter</param>
            public void Uninstall(string assembly, string type)
            {
                UninstallWorker(assembly, type);
                RefreshServerRegistrations();
            }

            private void UninstallWorker(string assembly, string type)
            {
                lock (_oAdapters)
                {
                    // Matches are collected first because removing entries from _oPathToAdapter
                    // while enumerating it would invalidate the enumerator. The comparison ignores
                    // case, consistent with AreAdaptersEqual.
                    var paths = new Dictionary<string, InstalledAdapter>(StringComparer.InvariantCultureIgnoreCase);
                    foreach (var pair in _oPathToAdapter)
                    {
                        if (string.Compare(pair.Value.Assembly, assembly, true) == 0 && string.Compare(pair.Value.Type, type, true) == 0)
                            paths[pair.Key] = pair.Value;
                    }

                    foreach (var pair in paths)
                    {
                        _oPathToAdapter.Remove(pair.Key);
                        // StopAdapter is called once per matching path key. An adapter with
                        // several endpoints is therefore stopped once for each of them.
                        Sage.Integration.Server.IntegrationServer.StopAdapter(pair.Value);
                        if (_oAdapters.Contains(pair.Value)) _oAdapters.Remove(pair.Value);
                        foreach (var e in pair.Value.EndPoints)
                        {
                            if (_oEndPoints.Contains(e)) _oEndPoints.Remove(e);
                        }
                    }

                    Save();
                }
            }

            /// <summary>
            /// Loads the repository of installed adapters according to the settings file
            /// </summary>
            public void Load()
            {
                if( !Sage.Integration.Server.Properties.Settings.Default.SaveLoadAdapterConfiguration )
                    return;

                lock (_oAdapters)
                {
                    try
                    {
                        // Load never propagates failures: the empty catch below swallows any
                        // exception from creating the folder, reading the file or removing an
                        // adapter, leaving whatever state was reached.
                        if (!Directory.Exists(BinFolder)) Directory.CreateDirectory(BinFolder);
                        // A null result is treated like an empty file. The loop below then removes
                        // every currently held adapter, because IsAdapterPresent returns false for
                        // a null list.
                        InstalledAdapter[] adapters = new SettingsFile().Load();
                        if (adapters != null)
                        {
                            // add any new adapters that have appeared into the list
                            foreach (InstalledAdapter serverAdapter in adapters)
                            {
                                InstalledAdapter adapter = serverAdapter;

                                // Adapters already held are matched by type and assembly only,
                                // ignoring case. Changes to the path or endpoints of an existing
                                // entry in the file are not applied by a reload.
                                if (!IsExistingAdapter(adapter))
                                {
                                    Add(adapter);
                                }
                            }
                        }

                        // now remove any adapters that we had servering but have disappeared from the config file
                        foreach (InstalledAdapter currentAdapter in _oAdapters.ToArray())
                        {
                            InstalledAdapter adapter = currentAdapter;
                            if (!IsAdapterPresent(adapter, adapters))
                            {
                                try
                                {
                                    foreach (var e in adapter.EndPoints)
                                    {
                                        // Both the stored URL and its path form are removed,
                                        // because Add keys by the path form while the endpoint may
                                        // still carry the original URL.
                                        if (_oPathToAdapter.ContainsKey(e.Url))
                                            _oPathToAdapter.Remove(e.Url);

                                        string path = GetJustPathFromUri(e.Url);
                                        if (_oPathToAdapter.ContainsKey(path))
                                            _oPathToAdapter.Remove(path);

                                        _oEndPoints.Remove(e);
                                    }

                                    Sage.Integration.Server.IntegrationServer.StopAdapter(adapter);
                                    _oAdapters.Remove(adapter);
                                }
                                catch
                                {   
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            private bool AreAdaptersEqual(InstalledAdapter first, InstalledAdapter second)
            {
                return String.Equals(first.Type, second.Type, StringComparison.InvariantCultureIgnoreCase) &&
                       String.Equals(first.Assembly, second.Assembly, StringComparison.InvariantCultureIgnoreCase);
            }

            private bool IsExistingAdapter(InstalledAdapter adapter)
            {
                foreach (InstalledAdapter currentAdapter in _oAdapters)
                {
                    if (AreAdaptersEqual(adapter, currentAdapter))
                        return true;
                }
                return false;
            }

            private bool IsAdapterPresent(InstalledAdapter adapter, InstalledAdapter[] adapterList)
            {
                if (adapterList == null)
                {
                    return false;
                }
                foreach (InstalledAdapter serverAdapter in adapterList)
                {
                    if (AreAdaptersEqual(adapter, serverAdapter))
                        return true;
                }
                return false;
            }

            private void Add(InstalledAdapter adapter)
            {
                foreach (var e in adapter.EndPoints)
                {
                    // Full URLs starting with "http" are reduced to their path before being used
                    // as keys, so the same endpoint reached under different host names maps to one
                    // entry. Duplicate paths across adapters overwrite each other, and the last
                    // added wins.
                    e.Url = GetJustPathFromUri(e.Url);
                    _oPathToAdapter[e.Url] = adapter;
                    _oEndPoints.Add(e);
                }

                _oAdapters.Add(adapter);
            }

            private string GetJustPathFromUri(string uri)
            {
                if (uri == null)
                    return null;
                
                // Paths can get overwritten if the host name is different
                if( uri.StartsWith("http") )
                {
                    uri = new SDataUri(uri).Path;
                }

                return uri;
            }

            /// <summary>
            /// Saves the current repository of adapters
            /// </summary>
            public void Save()
            {
                if( !Sage.Integration.Server.Properties.Settings.Default.SaveLoadAdapterConfiguration )
                    return;

                lock (_oAdapters)
                {
                    // The array snapshot is what gets serialised. The copy is taken under the lock.
                    var adapters = Adapters.ToArray();
                    var file = new SettingsFile();
                    file.Save(adapters);
                }
            }

            private Type GetAdapterTypeWorker(AppDomain appDomain, string assembly, string path, string type)
            {
                // We do not use the AppDomain class because we want to load our
                // assemblies as read-only and close the file handles since the
                // adapters could come and go at any time and this keeps the 
                // file open from the time it is loaded until the AppDomain is closed.
                Assembly asm = AssemblyHelper.LoadAssemblyFromFile(appDomain, path);

                if (asm == null)
                    throw new FileNotFoundException(string.Format(Resources.ErrorAssemblyNotFound, assembly));

                Type adapterType = TypeHelper.GetType(asm, type);

                if (adapterType == null)
                    throw new ArgumentException(string.Format(Resources.ErrorTypeNotFound, type, assembly, path));

                return adapterType;
            }

            /// <summary>
            /// Returns the Adapter type
            /// </summary>
            /// <param name="appDomain">The AppDomain or null</param>
            /// <param name="assembly">The assembly identification</param>
            /// <param name="type">The type identification</param>
            /// <param name="path">The path where the type lives</param>
            /// <returns>The adapter type</returns>
            private Type GetAdapterType(AppDomain appDomain, string assembly, string type, string path)
            {
                Trace.TraceInformation(Category.Messages, String.Format("Get Adapter Type {0} {1} from {2}", assembly, type, path));

                try
                {
                    Type adapterType = GetAdapterTypeWorker( appDomain, assembly, path, type );
                    Trace.TraceInformation(Category.Messages, String.Format("Get Adapter Type (Succeeded) {0} {1} from {2}", assembly, type, path));
                    return adapterType;
                }
                catch (Exception ex)
                {
                    string message = String.Format(Resources.ErrorLoadAdapterException, assembly, type, path, ex.Message);
                    Trace.TraceError(Category.Messages, message);
                    // The original exception is reduced to its message inside the diagnosis text;
                    // its stack and type are not carried forward.
                    throw new DiagnosesException(Severity.Error, message, DiagnosisCode.HostingFailed);
                }
            }

            /// <summary>
            /// Constructs an adapter
            /// </summary>
            private IAdapter CreateInstance(AppDomain appDomain, string assembly, string path, string type)
            {
                Trace.TraceInformation(Category.Messages, String.Format("Loading adapter {0} {1} from {2}", assembly, type, path));

                try
                {
                    Type adapterType = GetAdapterTypeWorker(appDomain, assembly, path, type);
                    IAdapter adapter = (IAdapter)InstanceManager.CreateInstance(adapterType, null);
                    Trace.TraceInformation(Category.Messages, String.Format("Adapter loaded {0} {1} from {2}", assembly, type, path));
                    return adapter;
                }
                catch (Exception ex)
                {
                    string message = String.Format(Resources.ErrorLoadAdapterException, assembly, type, path, ex.Message);
                    Trace.TraceError(Category.Messages, message);
                    throw new DiagnosesException(Severity.Error, message, DiagnosisCode.HostingFailed);
                }
            }

            /// <summary>
            /// This finds the best matching adapter for the path specified. The adapter
            /// returned has been instantiated if it had not been so already.
            /// </summary>
            /// <param name="path">The path to use to find the matching adapter</param>
            /// <param name="provider">The service level proxy to pass to the constructor if an instance is needed</param>
            /// <returns>A valid <see cref="InstalledAdapter"/> object or null</returns>
            public InstalledAdapter GetAdapterFromPath(string path, Sage.Integration.Server.Model.IServiceProvider provider)
            {
                // This lock is on the same object the other members use.
                lock (_oAdapters)
                {
                    InstalledAdapter installedAdapter = null;

                    // try to find with the exact path
                    if (!_oPathToAdapter.TryGetValue(path, out installedAdapter))
                    {
                        // May not have matched because the path has extra sement at the root of the path. 
                        
                        string[] segs = UriPathSegment.GetPathSegments(path);
                        
                        StringBuilder key = new StringBuilder();
                        string wildKey = String.Empty;
                        
                        for (int i = segs.Length - 1; i >= 0; i--)
                        {
                            string seg = segs[i];

                            // We first try to match the last segment with the match all wildcard.
                            segs[i] = "*";
                            // Clears the builder so each iteration builds its key from scratch.
                            // StringBuilder is reused across iterations.
                            key.Length = 0;
                            
                            for ( int j = 0; j < segs.Length; j++ )
                            {
                                string part = segs[j];
                                if (key.Length > 0) key.Append(PathSeparator);
                                key.Append(part);
                                
                                // Remember the path preceding the trailing "*"
                                if (j == i) wildKey = key.ToString();
                            }

                            // ... start with the right side in case there is a collision
                            if (_oPathToAdapter.TryGetValue(key.ToString(), out installedAdapter))
                            {
                                break;
                            }
                            if (_oPathToAdapter.TryGetValue(wildKey, out installedAdapter))
                            {
                                break;
                            }

                            // Put the original segment back before we go to try the next segment in the left/top
                            segs[i] = seg;
                        }

                        // Otherwise, we try to match the first one or two segments...
                        if (installedAdapter == null && segs.Length > 1)
                        {
                            for (int i = 0; i < 2; i ++)
                            {
                                key.Length = 0;
                                for (int j = 0; j <= i; j++)
                                {
                                    string part = segs[j];
                                    if (key.Length > 0) key.Append(PathSeparator);
                                    key.Append(part);
                                }
                                if (_oPathToAdapter.TryGetValue(key.ToString(), out installedAdapter))
                                {
                                    break;
                                }
                            }
                        }

                        // ... otherwise we don't have an adapter for this path
                        if (installedAdapter == null)
                            return null;
                    }

                    // ensure we have an instance
                    if (installedAdapter != null && installedAdapter.Controller == null)
                        installedAdapter.CreateInstance(provider);

                    return installedAdapter;
                }
            }

            #region IDisposable Members

            public void Dispose()
            {
                if (_oAdapterRegistrationFileWatcher != null)
                {
                    _oAdapterRegistrationFileWatcher.EnableRaisingEvents = false;
                    _oAdapterRegistrationFileWatcher.Changed -= new FileSystemEventHandler(AdapterRegistrationFileWatcher_Changed);
                    _oAdapterRegistrationFileWatcher.Created -= new FileSystemEventHandler(AdapterRegistrationFileWatcher_Changed);
                    _oAdapterRegistrationFileWatcher.Deleted -= new FileSystemEventHandler(AdapterRegistrationFileWatcher_Changed);
                    _oAdapterRegistrationFileWatcher.Dispose();
                    _oAdapterRegistrationFileWatcher = null;
                }

                lock (_oAdapters)
                {
                    foreach (InstalledAdapter adapter in _oPathToAdapter.Values)
                    {
                        Sage.Integration.Server.IntegrationServer.StopAdapter(adapter);
                    }
                    _oPathToAdapter.Clear();
                    _oAdapters.Clear();
                    _oEndPoints.Clear();
                }
            }

            #endregion
        }

        #region Paths

        internal static string AppendPath(string path, string append)
        {
            // Either part being null or empty returns the other unchanged, so AppendPath("", "a")
            // gives "a" and AppendPath("a", null) gives "a". Two empty inputs return the path as
            // passed.
            if (string.IsNullOrEmpty(append)) return path;               // do not have anything to append
            if (string.IsNullOrEmpty(path)) return append;               // path is the root path so do not need a separator

            return path + PathSeparator + append;
        }

        #endregion
    }
}
