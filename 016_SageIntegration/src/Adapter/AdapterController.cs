/*
 * Loads an installed adapter, either into its own shadow-copying AppDomain or into the current
 * one, and passes requests to it. It reloads the adapter when the adapter's assemblies change on
 * disk. AdapterController owns the domain, an AssemblyResolver and a RealAdapterController, which
 * is built inside the chosen domain. The real controller loads the adapter type from its file,
 * registers request targets and translations, and starts the adapter as a service.
 * AppDomainAssemblyWatcher turns file writes into a reload flag. Process then sees ProcessWorker
 * return false, tears everything down through DeleteAdapter and calls CreateInstance again.
 * CreateInstance must run before Process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Web;
using System.Security.Policy;


using Sage.Common.Syndication;

using Sage.Integration.Messaging;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Adapter.Model;
using Sage.Integration.Server;
using Sage.Integration.Server.Model;
using Sage.Integration.Diagnostics;

using Sage.Utilities;
using Sage.Utilities.Globalization;

using IServiceProvider = Sage.Integration.Server.Model.IServiceProvider;

namespace Sage.Integration.Adapter
{
    /// <summary>
    /// Derives from MarshalByRefObject, so other AppDomains can use it through a proxy. Dispose
    /// tears down everything that CreateInstance built.
    /// </summary>
    public class AdapterController : MarshalByRefObject, IDisposable
    {
        #region Constructors

        public AdapterController(InstalledAdapter adapter)
        {
            _oAdapterDetails = adapter;
        }

        #endregion

        #region Public Properties

        public InstalledAdapter AdapterDetails
        {
            get { return _oAdapterDetails; }
        }

        public AppDomain AppDomain
        {
            get { return _oAppDomain; }
        }

        #endregion

        #region Public Methods

        public void CreateInstance(IServiceProvider provider)
        {
            // Both the choice of domain and the way the real controller is constructed branch on
            // this one value.
            bool isolate = _oAdapterDetails.CanIsolateAdapter();

            Trace.TraceInformation(Category.System, string.Format("Loading {0} adapter, type={1} assembly={2} path={3}",
                isolate ? "isolated" : "none-isolated", _oAdapterDetails.Type,
                _oAdapterDetails.Assembly, _oAdapterDetails.Path));

            try
            {
                if (isolate)
                {
                    _oAppDomain = CreateAppDomain();
                }
                else
                {
                    _oAppDomain = AppDomain.CurrentDomain;
                }

                // The resolver is bound to the chosen domain and to the adapter's folder.
                // DeleteAdapter disposes it and clears the field.
                _oAssemblyResolver = new AssemblyResolver(_oAppDomain, Path.GetDirectoryName(_oAdapterDetails.Path));

                // The handler clears the adapter's Controller link when the domain unloads. When
                // the domain is the current one, it is never unloaded, so DeleteAdapter detaches
                // the handler explicitly.
                _oAppDomain.DomainUnload += new EventHandler(AppDomain_DomainUnload);

                if (isolate)
                {
                    Type type = typeof(RealAdapterController);
                    // Creates the RealAdapterController inside the new domain from this assembly's
                    // own file and returns a reference to that remote object. All later calls on
                    // _oRealController cross into the adapter's domain.
                    _oRealController = (RealAdapterController) _oAppDomain.CreateInstanceFromAndUnwrap(type.Assembly.Location, type.FullName);
                }
                else
                {
                    _oRealController = new RealAdapterController();
                }

                // Only the first endpoint URL is passed, and the target domain uses it to look up
                // the adapter details again. An empty EndPoints list throws here, and the catch
                // below wraps that as a critical DiagnosesException.
                _oRealController.CreateAdapter(provider, _oAdapterDetails.Assembly, _oAdapterDetails.Type, 
                    _oAdapterDetails.Path, _oAdapterDetails.EndPoints[0].Url);

                Trace.TraceInformation(Category.System, string.Format("Adapter loaded type={0}", _oAdapterDetails.Type));
            }
            catch (DiagnosesException)
            {
                // A DiagnosesException, such as a start failure raised by CreateAdapter, is passed
                // on unchanged so its own severity and message survive.
                throw;
            }
            catch (Exception e)
            { 
                // Any other failure, for example a missing assembly file or type, is traced and
                // rethrown as a Critical, Internal DiagnosesException built from the resource
                // text.
                string message = string.Format(Server.Properties.Resources.ErrorLoadAdapterException, 
                    _oAdapterDetails.Assembly, _oAdapterDetails.Type, _oAdapterDetails.Path, e.Message);

                Trace.TraceError(Category.System, message);

                throw new DiagnosesException(Severity.Critical, message, 
                    DiagnosisCode.Internal);
            }
        }

        /// <summary>
        /// A false result from ProcessWorker means the adapter needs a reload. Each pass deletes
        /// the adapter, recreates it with the same provider and retries the request. Example: a
        /// write to a tracked DLL sets the flag. The next request gets false, the adapter is
        /// rebuilt with a fresh controller whose flag is clear, and the retry succeeds unless
        /// another write arrives in between.
        /// </summary>
        public void Process(IProtocolRequest request)
        {
            if (!_oRealController.ProcessWorker(request))
            {
                do
                {
                    // The provider must be read here, because DeleteAdapter sets _oRealController
                    // to null.
                    IServiceProvider provider = _oRealController.Provider;

                    DeleteAdapter(false);

                    CreateInstance(provider);
                } while (!_oRealController.ProcessWorker(request));
            }
        }

        #endregion

        #region Private event handlers

        /// <summary>
        /// For an isolated domain, this runs during AppDomain.Unload inside DeleteAdapter. Clearing
        /// Controller detaches the installed adapter from this controller.
        /// </summary>
        private void AppDomain_DomainUnload(object sender, EventArgs e)
        {
            Trace.TraceInformation(Category.System, string.Format("Unloading AppDomain ({0}) for adapter, type={1}", _oAppDomain.FriendlyName, _oAdapterDetails.Type));

            _oAppDomain.DomainUnload -= new EventHandler(AppDomain_DomainUnload);

            _oAdapterDetails.Controller = null;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Shadow copying loads copies of the adapter's files, so the originals on disk can be
        /// overwritten while loaded, and a reload picks up the new files. ApplicationBase makes the
        /// adapter's folder the probing root. Evidence is taken from the current domain.
        /// </summary>
        private AppDomain CreateAppDomain()
        {
            AppDomainSetup info = new AppDomainSetup();

            info.ApplicationName = @"SIADC_" + _oAdapterDetails.Assembly;
            info.ApplicationBase = Path.GetDirectoryName(_oAdapterDetails.Path);
            info.ShadowCopyFiles = "true";

            Evidence evidence = AppDomain.CurrentDomain.Evidence;
            
            return AppDomain.CreateDomain(info.ApplicationName, evidence, info);
        }
 
        /// <summary>
        /// Tears down in a fixed order: the real controller, then the resolver, then the domain.
        /// Each step traces its own exception, tagged (a), (b) or (c), and clears its field in
        /// finally. A failing step therefore does not skip the rest, and a repeated call only
        /// traces. The disposing argument changes only the trace wording.
        /// </summary>
        private void DeleteAdapter(bool disposing)
        {
            string operation = disposing ? "Disposing" : "Deleting";

            Trace.TraceInformation(Category.System, string.Format("{0} adapter, type={1}", operation, _oAdapterDetails.Type));

            if (_oRealController != null)
            {
                try
                {
                    try
                    {
                        _oRealController.DeleteAdapter();
                    }
                    catch (Exception e)
                    {
                        Trace.TraceInformation(Category.System, string.Format("Exception occurred (a) whilst {0} of adapter, type={1}.\nReason: {2}.",
                            operation, _oAdapterDetails.Type, e.Message));
                    }
                }
                finally
                {
                    _oRealController = null;
                }
            }

            if (_oAssemblyResolver != null)
            {
                try
                {
                    try
                    {
                        _oAssemblyResolver.Dispose();
                    }
                    catch (Exception e)
                    {
                        Trace.TraceInformation(Category.System, string.Format("Exception occurred (b) whilst {0} of adapter, type={1}.\nReason: {2}.",
                            operation, _oAdapterDetails.Type, e.Message));
                    }
                }
                finally
                {
                    _oAssemblyResolver = null;
                }
            }

            // The current domain is never unloaded, so the handler is detached here instead.
            // _oAppDomain keeps pointing at the current domain until CreateInstance reassigns it.
            if (_oAppDomain != null && _oAppDomain == AppDomain.CurrentDomain)
                _oAppDomain.DomainUnload -= new EventHandler(AppDomain_DomainUnload);

            if (_oAppDomain != null && _oAppDomain != AppDomain.CurrentDomain)
            {
                try
                {
                    try
                    {
                        // Unloading raises DomainUnload, so AppDomain_DomainUnload runs before the
                        // finally block clears the field.
                        AppDomain.Unload(_oAppDomain);
                    }
                    catch (Exception e)
                    {
                        Trace.TraceInformation(Category.System, string.Format("Exception occurred (c) whilst {0} of adapter, type={1}.\nReason: {2}.",
                            operation, _oAdapterDetails.Type, e.Message));
                    }
                }
                finally
                {
                    _oAppDomain = null;
                }
            }

            Trace.TraceInformation(Category.System, string.Format("Adapter {0}, type={1}", disposing ? "disposed" : "deleted", _oAdapterDetails.Type));
        }

        #endregion

        #region IDisposable

        public void Dispose() 
        {
            DeleteAdapter(true);
        }

        #endregion

        #region Private types

        /// <summary>
        /// Lives in the adapter's domain. It wraps the IAdapter as a Service and forwards start,
        /// stop, pause and continue to it. It acts as the adapter's IMessagingService and routes
        /// each request to a registered handler.
        /// </summary>
        internal class RealAdapterController : Server.Service, IMessagingService
        {
            #region Constructors

            public RealAdapterController()
            {
            }

            #endregion

            #region Public fields

            /// <summary>
            /// Set by Watcher_AssemblyChanged and cleared by ProcessWorker.
            /// </summary>
            public bool RequiresReload
            {
                get { return _bRequiresReload; }
            }

            public IServiceProvider Provider
            {
                get { return _oProvider; }
            }

            /// <summary>
            /// Reports the adapter's concrete type, so it is only usable after CreateAdapter has
            /// assigned _oAdapter.
            /// </summary>
            public override Type ServiceType
            {
                get { return _oAdapter.GetType(); }
            }

            #endregion

            #region Protected methods

            protected override void OnStart(string[] args)
            {
                base.OnStart(args);

                _oAdapter.Start(args);
            }

            /// <summary>
            /// The adapter stops before the base service, the reverse of the OnStart order.
            /// </summary>
            protected override void OnStop()
            {
                _oAdapter.Stop();

                base.OnStop();
            }

            protected override void OnPause()
            {
                base.OnPause();

                _oAdapter.Pause();
            }

            protected override void OnContinue()
            {
                base.OnContinue();

                _oAdapter.Continue();
            }

            /// <summary>
            /// A request for IMessagingService resolves to this controller. Every other service
            /// type goes to the host provider that CreateAdapter stored.
            /// </summary>
            protected override IService OnGetService(Type serviceType)
            {
                if (serviceType == typeof(IMessagingService))
                    return this;
                else
                    return _oProvider.GetService(serviceType);
            }

            #endregion

            #region Internal methods

            /// <summary>
            /// The watcher is created before the adapter assembly loads, so it tracks that assembly
            /// and the ones already in this domain. Then the type is loaded and instantiated, and
            /// its targets are registered under the root path with the endpoints found for
            /// firstEndPoint. After translations load, the site is set and the service starts. A
            /// start failure is traced and rethrown as a Critical DiagnosesException.
            /// </summary>
            public void CreateAdapter(IServiceProvider provider, string assembly, string type, string path, string firstEndPoint)
            {
                _oProvider = provider;

                _oWatcher = new AppDomainAssemblyWatcher();
                _oWatcher.AssemblyChanged += new AppDomainAssemblyWatcher.AssemblyChangedHandler(Watcher_AssemblyChanged);

                // Unhandled exceptions in this domain are only traced. DeleteAdapter detaches this
                // handler.
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                Type adapterType = GetAdapterTypeWorker(null, assembly, path, type);

                _oAdapter = (IAdapter) InstanceManager.CreateInstance(adapterType, null);

                object[] attributes = new object[] { _oAdapter };
                string rootPath = GetRootPath(adapterType);

                _oAdapterDetails = AdapterInstallation.Current.GetAdapterFromPath(firstEndPoint, provider);
                RequestTargetRegistration.Current.Register(rootPath, string.Empty, adapterType.Assembly.FullName, attributes, _oAdapterDetails.EndPoints);
                LoadAdapterTranslationFiles(adapterType);

                _oAdapter.Site = new DelegateServiceSite(this, _oAdapter);

                try
                {
                    ((IService) this).Start(null);
                }
                catch (Exception e)
                {
                    string message = string.Format(Server.Properties.Resources.ErrorStartAdapterException, adapterType.Assembly.FullName, adapterType.Name, e.Message);

                    Trace.TraceError(Category.System, message);

                    throw new DiagnosesException(Severity.Critical, message, DiagnosisCode.Internal);
                }
            }

            /// <summary>
            /// Only raises the flag. The reload itself happens on the next ProcessWorker call, on
            /// the request thread, not on the file-watcher thread.
            /// </summary>
            void Watcher_AssemblyChanged(object sender, Assembly assembly)
            {
                Trace.TraceInformation(Category.System, string.Format("Adapter related assembly changed, type={0}, assembly={1}", 
                    _oAdapterDetails != null ? _oAdapterDetails.Type : "NULL", assembly.CodeBase));

                _bRequiresReload = true;
            }

            /// <summary>
            /// Translations are cleared and Stop failures are swallowed, so disposal and
            /// unregistration still run. When no adapter is loaded, only the watcher and handler
            /// cleanup runs.
            /// </summary>
            public void DeleteAdapter()
            {
                if (_oAdapter != null)
                {
                    ClearAdapterTranslationFiles(_oAdapter.GetType());

                    try
                    {
                        ((IService) this).Stop();
                    }
                    catch
                    {
                    }

                    IDisposable disposable = _oAdapter as IDisposable;

                    if (disposable != null) disposable.Dispose();

                    RequestTargetRegistration.Current.Unregister(_oAdapter.GetType().Assembly.FullName);
                    _oAdapter = null;
                }

                if (_oWatcher != null)
                {
                    _oWatcher.Dispose();
                    _oWatcher = null;
                }

                AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            }

            /// <summary>
            /// Returns false only when a reload is pending and the adapter lacks
            /// SupportsDynamicReloading. The flag is cleared first, so a pending reload is reported
            /// once. Adapters that support dynamic reloading just have the flag cleared and carry
            /// on. Otherwise the protocol request is wrapped in a Request bound to this controller
            /// and disposed after processing.
            /// </summary>
            internal bool ProcessWorker(IProtocolRequest protocolRequest)
            {
                if (_bRequiresReload)
                {
                    _bRequiresReload = false;

                    // A bit test: if Capabilities has no SupportsDynamicReloading bit, the AND
                    // gives zero.
                    if (((_oAdapter.Capabilities & AdapterCapabilities.SupportsDynamicReloading) == 0))
                    {
                        Trace.TraceInformation(Category.System, string.Format("Adapter requireds reload, type={0}", _oAdapterDetails.Type));

                        return false;
                    }
                }

                using (Request request = new Request(this, protocolRequest))
                {
                    Process(request);
                }

                return true;
            }

            #endregion

            #region IMessagingService Members

            /// <summary>
            /// Protocol-level requests go to the host's IProtocolMessagingService, not to a local
            /// handler.
            /// </summary>
            public void Process(IProtocolRequest protocolRequest)
            {
                IProtocolMessagingService service = (IProtocolMessagingService)_oProvider.GetService(typeof(IProtocolMessagingService));

                service.Process(protocolRequest);
            }

            /// <summary>
            /// If no handler is registered and the adapter derives from Adapter,
            /// HandleMissingRequestHandler may supply a type. That type is registered under the
            /// same root path and the lookup is retried. If it still fails the result is 404. A
            /// handler whose endpoint is not browsable gives 403.
            /// </summary>
            public void Process(IRequest request)
            {
                RequestTargetRegistration registration = RequestTargetRegistration.Current;
                RequestTargetRegistration.RequestTargetMethod method = registration.Find(request);

                if (method == null)
                {
                    Adapter adapter = _oAdapter as Adapter;

                    if (adapter != null)
                    {
                        Type type;
                        object[] attributes;

                        if (adapter.HandleMissingRequestHandler(request, out type, out attributes))
                        {
                            string path = GetRootPath(_oAdapter.GetType());

                            RequestTargetRegistration.Current.Register(path, string.Empty, _oAdapter.GetType().Assembly.FullName, type, attributes, _oAdapterDetails.EndPoints);

                            method = registration.Find(request);
                        }
                    }

                    if (method == null)
                        throw new DiagnosesException(Severity.Error, 
                            string.Format(Server.Properties.Resources.ErrorHandlerNotFound, request.Uri.DirectPath), 
                            DiagnosisCode.NotFound, HttpStatusCode.NotFound);
                }

                if (!method.EndPoint.IsBrowsable)
                    throw new DiagnosesException(Severity.Error, Server.Properties.Resources.ErrorHandlerNotEnabled,
                        DiagnosisCode.Forbidden, HttpStatusCode.Forbidden);

                try
                {
                    // The cast assumes the concrete Request type, which ProcessWorker creates.
                    Request worker = (Request) request;

                    worker.Process(method.GetInvoker());
                }
                finally
                {
                    // Response diagnoses are raised as an exception with the response status code.
                    // Because the throw is inside finally, it replaces any exception already
                    // leaving worker.Process.
                    if (request.Response.Diagnoses != null)
                        throw new DiagnosesException(request.Response.Diagnoses, request.Response.StatusCode);
                }
            }
        
            #endregion

            #region Private event handlers

            private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
            {
                if (_oAdapterDetails != null)
                    Trace.TraceInformation(Category.System, string.Format("Unhandled exception occured for adapter, type={0}.\nReason: {1}",
                        _oAdapterDetails.Type, e.ExceptionObject.ToString()));
                else
                    Trace.TraceInformation(Category.System, string.Format("Unhandled exception occured within adapter AppDomain, name={0}.\nReason: {1}",
                        AppDomain.CurrentDomain.FriendlyName, e.ExceptionObject.ToString()));
            }

            #endregion

            #region Private methods

            /// <summary>
            /// The translation key is the first RequestPathAttribute's Path, or the full type name
            /// when that is absent or empty. ClearAdapterTranslationFiles builds the same key, so
            /// what is loaded is what gets cleared. Load errors come back as an array and are
            /// traced as warnings, not thrown.
            /// </summary>
            private void LoadAdapterTranslationFiles(Type type)
            {
                string path = null;

                object[] attributes = type.GetCustomAttributes(typeof(RequestPathAttribute), true);

                if (attributes.Length > 0)
                {
                    RequestPathAttribute attribute = (RequestPathAttribute) attributes[0];

                    path = attribute.Path;
                }

                if (string.IsNullOrEmpty(path)) path = type.FullName;

                Exception[] exceptions = TranslationManager.Current.LoadFromType(path, type);

                foreach (Exception e in exceptions)
                {
                    Trace.TraceWarning(Category.System, string.Format(Server.Properties.Resources.ErrorLoadingTranslationResources,
                        type.FullName, e.Message));
                }
            }

            private void ClearAdapterTranslationFiles(Type type)
            {
                string path = null;

                object[] attributes = type.GetCustomAttributes(typeof(RequestPathAttribute), true);

                if (attributes.Length > 0)
                {
                    RequestPathAttribute attribute = (RequestPathAttribute)attributes[0];

                    path = attribute.Path;
                }

                if (string.IsNullOrEmpty(path)) path = type.FullName;

                TranslationManager.Current.ClearApplicationFiles(path);
            }

            /// <summary>
            /// Starts from the type's application path. If the type has a contract, the contract
            /// name and then a "-" segment are appended through AppendPath. Registration and
            /// missing-handler registration both use this root.
            /// </summary>
            private string GetRootPath(Type type)
            {
                string path = AdapterInstallation.GetApplicationPath(type);
                ContractAttribute contract = AdapterInstallation.GetContract(type);

                if (contract != null)
                {
                    path = AdapterInstallation.AppendPath(path, contract.Name);
                    path = AdapterInstallation.AppendPath(path, @"-");
                }

                return path;
            }

            /// <summary>
            /// A file that fails to load gives FileNotFoundException naming the assembly, and a
            /// missing type gives ArgumentException. CreateInstance wraps both as
            /// DiagnosesException.
            /// </summary>
            private Type GetAdapterTypeWorker(AppDomain appDomain, string assembly, string path, string type)
            {
                Assembly asm = AssemblyHelper.LoadAssemblyFromFile(appDomain, path);

                if (asm == null)
                    throw new FileNotFoundException(
                        String.Format(Server.Properties.Resources.ErrorAssemblyNotFound, assembly));

                Type t = TypeHelper.GetType(asm, type);

                if (t == null)
                    throw new ArgumentException(
                        String.Format(Server.Properties.Resources.ErrorTypeNotFound, type, assembly, path));

                return t;
            }
            
            #endregion

            #region Private fields

            private IAdapter _oAdapter;
            private IServiceProvider _oProvider;
            private InstalledAdapter _oAdapterDetails;
            private AppDomainAssemblyWatcher _oWatcher;
            private bool _bRequiresReload;

            #endregion
        }

        #endregion

        #region Private fields

        private InstalledAdapter _oAdapterDetails;
        private AppDomain _oAppDomain;
        private RealAdapterController _oRealController;
        private AssemblyResolver _oAssemblyResolver;

        #endregion
    }

    /// <summary>
    /// Tracks the file of each assembly loaded in the current domain, leaving out the GAC and the
    /// runtime folder. It keeps one FileSystemWatcher per folder and raises AssemblyChanged when a
    /// tracked file is written. The event fires on FileSystemWatcher threads.
    /// </summary>
    public class AppDomainAssemblyWatcher : IDisposable
    {
        #region Constructors

        public AppDomainAssemblyWatcher()
        {
            _oPathToAssembly = new Dictionary<string, Assembly>(StringComparer.InvariantCultureIgnoreCase);
            _oFolderToWatcher = new Dictionary<string, FileSystemWatcher>(StringComparer.InvariantCultureIgnoreCase);

            // The trailing backslash is trimmed because GetDirectoryName output has none. A
            // runtime path such as "...\v\" would never be a prefix of the folder "...\v".
            _strGACPath = GacUtil.GetCachePath(Fusion.ASM_CACHE_FLAGS.GAC);
            _strRuntimePath = RuntimeEnvironment.GetRuntimeDirectory();
            if (_strRuntimePath[_strRuntimePath.Length - 1] == '\\') _strRuntimePath = _strRuntimePath.Substring(0, _strRuntimePath.Length - 1);

            // Subscribing before enumerating means no assembly loaded in between is missed. An
            // assembly seen twice just overwrites its own entry.
            AppDomain.CurrentDomain.AssemblyLoad += 
                new AssemblyLoadEventHandler(CurrentDomain_AssemblyLoad);

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                this.AddAssembly(asm);
        }

        #endregion

        #region Public events

        public delegate void AssemblyChangedHandler(object sender, Assembly assembly);

        public event AssemblyChangedHandler AssemblyChanged;
           
        #endregion

        #region Protected methods

        protected virtual void OnAssemblyChanged(Assembly assembly)
        {
            if (AssemblyChanged != null)
                AssemblyChanged(this, assembly);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Normalises CodeBase to a local path and skips empty results and GAC or runtime folders.
        /// It then records path to assembly and creates a watcher the first time a folder is seen.
        /// Any exception, such as a null CodeBase or a folder that cannot be watched, is swallowed,
        /// and that assembly simply goes untracked.
        /// </summary>
        private void AddAssembly(Assembly assembly)
        {
            try
            {
                string filename = NormaliseFilename(assembly.CodeBase);

                if (string.IsNullOrEmpty(filename)) return;

                string folder = Path.GetDirectoryName(filename);

                if (folder.StartsWith(_strGACPath, StringComparison.InvariantCultureIgnoreCase) || 
                    folder.StartsWith(_strRuntimePath, StringComparison.InvariantCultureIgnoreCase))
                {
                    return;
                }

                // Locked because Watcher_Changed reads this map from watcher threads. Keys compare
                // case-insensitively.
                lock (_oPathToAssembly)
                    _oPathToAssembly[filename] = assembly;

                //
                // Create once per folder

                if (_oFolderToWatcher.ContainsKey(folder)) return;

                FileSystemWatcher watcher = new FileSystemWatcher(folder);

                // Only last-write changes are reported. Creates, deletes and renames raise
                // nothing.
                watcher.NotifyFilter = NotifyFilters.LastWrite;
                watcher.Changed += new FileSystemEventHandler(Watcher_Changed);

                _oFolderToWatcher[folder] = watcher;

                watcher.EnableRaisingEvents = true;
            }
            catch
            {
            }
        }

        private string NormaliseFilename(string filename)
        {
            if (filename.StartsWith(FilePrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                filename = filename.Replace('/', '\\');
                return filename.Substring(FilePrefix.Length);
            }
            else
            {
                return filename;
            }
        }

        #endregion

        #region Private event handlers

        private void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            this.AddAssembly(args.LoadedAssembly);
        }

        /// <summary>
        /// FullPath is matched against the recorded paths, so writes to other files in a watched
        /// folder are ignored.
        /// </summary>
        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            Assembly assembly;

            bool found;

            lock (_oPathToAssembly)
                found = _oPathToAssembly.TryGetValue(e.FullPath, out assembly);

            if (found)
                OnAssemblyChanged(assembly);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// The AssemblyLoad handler is detached, so assemblies loaded later are no longer added.
        /// </summary>
        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyLoad -= 
                new AssemblyLoadEventHandler(CurrentDomain_AssemblyLoad);
            // Watchers stop raising events before disposal, and both maps are emptied, so no
            // AssemblyChanged fires after Dispose returns.
            foreach (FileSystemWatcher watcher in _oFolderToWatcher.Values)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }

            _oFolderToWatcher.Clear();
            lock (_oPathToAssembly)
                _oPathToAssembly.Clear();
        }

        #endregion

        #region Private consts

        private const string FilePrefix = @"file:///";

        #endregion

        #region Private fields

        /// <summary>
        /// Maps a normalised file path to the loaded assembly, case-insensitively.
        /// </summary>
        private Dictionary<string, Assembly> _oPathToAssembly;
        /// <summary>
        /// Maps a folder to its single watcher.
        /// </summary>
        private Dictionary<string, FileSystemWatcher> _oFolderToWatcher;
        private string _strGACPath;
        private string _strRuntimePath;
        
        #endregion
    }
}
