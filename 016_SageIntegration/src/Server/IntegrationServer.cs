/*
 * Hosts the integration server as a service. Start saves configuration to the registry and
 * registers this server. It then creates a MessagingService and a ProtocolMessagingService wrapped
 * around that same instance, each sited on this server and registered with it. Messaging starts,
 * the $system request targets are registered, and, when broadcasting is enabled, a registration
 * proxy starts. Stop unwinds the steps in reverse, each in its own try block so one failure
 * doesn't skip the rest. Pause and continue unregister from peers, then re-register, around
 * pausing the proxy and messaging.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Sage.Common.Syndication;
using Sage.Common.Utilities;
using Sage.Integration.Adapter;
using Sage.Integration.Client;
using Sage.Integration.Diagnostics;
using Sage.Integration.Messaging;
using Sage.Integration.Server.Feeds;
using Sage.Integration.Server.Model;
using Sage.Integration.Server.Properties;

namespace Sage.Integration.Server
{
    public class IntegrationServer : Service, IIntegrationServer, IServerRegistrationProxyHost
    {
        /// <summary>
        /// Set during OnStart and nulled in OnStop. A null value tells OnStop, OnPause and
        /// OnContinue that this part was never started.
        /// </summary>
        private Messaging.Model.IMessagingService _oMessaging;
        private Messaging.Model.IProtocolMessagingService _oProtocolMessaging;
        /// <summary>
        /// Stays null unless EnableBroadcast is set.
        /// </summary>
        private IServerRegistrationProxy _oServerRegistrationProxy;

        public IntegrationServer()
            : base()
        {
        }

        public override System.Type ServiceType
        {
            get
            {
                return typeof(IIntegrationServer);
            }
        }

        protected override void OnStart(string[] args)
        {
            Debug.TraceInformation(Category.Server, "Starting Integration Server");

            // Runs outside the try, so a failure here propagates without OnStop being called.
            base.OnStart(args);

            try
            {
                Configuration.SaveToRegistry();
                
                RegisterService(this);

                Messaging.MessagingService messaging = new MessagingService();
                _oMessaging = messaging;
                _oMessaging.Site = new DelegateServiceSite(this, _oMessaging);
                RegisterService(_oMessaging);

                // Wraps the same messaging instance, so both registered services share one
                // MessagingService.
                _oProtocolMessaging = new ProtocolMessagingService(messaging);
                _oProtocolMessaging.Site = new DelegateServiceSite(this, _oProtocolMessaging);
                RegisterService(_oProtocolMessaging);

                // Messaging starts before PerformStartup registers the $system targets and calls
                // RegisterServer.
                _oMessaging.Start(args);

                PerformStartup();

                if (Properties.Settings.Default.EnableBroadcast)
                {
                    _oServerRegistrationProxy = GetServerRegistrationProxy();
                    
                    SDataUri serverRegistrationUri = new SDataUri();
                    serverRegistrationUri.BuildLocalPath();

                    try
                    {
                        // A failure to start the proxy is only traced, and the server keeps
                        // running without broadcast.
                        _oServerRegistrationProxy.Start(serverRegistrationUri.Uri, args);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError(Category.Server, String.Format(Resources.ErrorServerStartupException, ex.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other startup failure is traced, OnStop undoes whatever was set up, and the
                // error is rethrown so the host's start fails.
                // OnStop's null checks let it run even if some fields were never assigned.
                Trace.TraceError(Category.Server, String.Format(Resources.ErrorServerStartupException, ex.Message));
                this.OnStop();
                throw;
            }

            Debug.TraceInformation(Category.Server, "Integration Server Started");
        }

        /// <summary>
        /// Unregisters from peers first, while messaging is still up. It then stops the proxy,
        /// protocol messaging before messaging, every installed adapter and the server's request
        /// targets. Each step is traced on failure and the rest still run.
        /// </summary>
        protected override void OnStop()
        {
            Debug.TraceInformation(Category.Server, "Stopping Integration Server");

            try
            {
                this.UnregisterServer();
            }
            catch (Exception ex)
            {
                Trace.TraceError(Category.Server, String.Format(Resources.ErrorServerShutdownException, ex.Message, "UnregisterServer"));
            }

            try
            {
                if (_oServerRegistrationProxy != null)
                {
                    _oServerRegistrationProxy.Stop();
                    // Clearing the field makes a later OnStop skip the proxy.
                    _oServerRegistrationProxy = null;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(Category.Server, String.Format(Resources.ErrorServerShutdownException, ex.Message, "Server Registration Proxy Stop"));
            }

            try
            {
                if (_oProtocolMessaging != null)
                {
                    _oProtocolMessaging.Stop();
                    _oProtocolMessaging.Site = null;
                    UnregisterService(typeof(Messaging.Model.IProtocolMessagingService));
                    _oProtocolMessaging = null;
                }

                if (_oMessaging != null)
                {
                    _oMessaging.Stop();
                    _oMessaging.Site = null;
                    UnregisterService(typeof(Messaging.Model.IMessagingService));
                    _oMessaging = null;
                }

            }
            catch (Exception ex)
            {
                Trace.TraceError(Category.Server, String.Format(Resources.ErrorServerShutdownException, ex.Message, "Messaging Service Stop"));
            }

            // Every installed adapter is stopped, each in its own try, so one failing adapter
            // doesn't prevent the others from stopping.
            foreach (InstalledAdapter adapter in AdapterInstallation.Current.Adapters)
            {
                try
                {
                    StopAdapter(adapter);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(Category.Server, String.Format(Resources.ErrorServerShutdownException, ex.Message, String.Format("Stop Adapter {0} {1}", adapter.Assembly, adapter.Type)));
                }
            }

            try
            {
                RequestTargetRegistration.Current.Unregister(this.GetType().Assembly.FullName, this.GetType().FullName);
            }
            catch (Exception ex)
            {
                Trace.TraceError(Category.Server, String.Format(Resources.ErrorServerShutdownException, ex.Message, "Unregister Request Targets"));
            }

            // Runs outside the try blocks, after all cleanup.
            base.OnStop();
            Debug.TraceInformation(Category.Server, "Integration Server Stopped");
        }

        /// <summary>
        /// Peers are unregistered before the proxy and messaging are paused.
        /// </summary>
        protected override void OnPause()
        {
            UnregisterServer();

            if (_oServerRegistrationProxy != null)
                _oServerRegistrationProxy.Pause();

            if (_oMessaging != null)
                _oMessaging.Pause();
        }

        /// <summary>
        /// Resumes in the reverse order of OnPause, then registers again using the local URI.
        /// </summary>
        protected override void OnContinue()
        {
            if (_oMessaging != null)
                _oMessaging.Continue();

            if (_oServerRegistrationProxy != null)
                _oServerRegistrationProxy.Continue();

            SDataUri serverUri = new SDataUri();
            serverUri.BuildLocalPath();
            (this as Model.IIntegrationServer).RegisterServer(serverUri.Uri.ToString(), false);
        }

        public int Port
        {
            get { return Configuration.Port; }
        }

        public bool EnableStandardPort
        {
            get { return Configuration.EnableStandardPort; }
        }

        public int SSLPort
        {
            get { return Configuration.SSLPort; }
        }

        public bool EnableSSLPort
        {
            get { return Configuration.EnableSSLPort; }
        }

        public string CertificateLookupValue
        {
            get { return Configuration.CertificateLookupValue; }
        }

        public CertificateLookupType CertificateLookupType
        {
            get { return Configuration.CertificateLookupType; }
        }

        public string Server
        {
            get { return Configuration.Server; }
        }

        /// <summary>
        /// Only looks up the adapter for the path. A null result is what MessagingService takes as
        /// "no adapter".
        /// </summary>
        internal static InstalledAdapter StartAdapter(Model.IServiceProvider provider, string path)
        {
            return AdapterInstallation.Current.GetAdapterFromPath(path, provider);
        }

        /// <summary>
        /// Deletes the instance only when a controller exists, so adapters that were never started
        /// are left alone.
        /// </summary>
        internal static void StopAdapter(InstalledAdapter adapter)
        {
            if (adapter.Controller != null)
                adapter.DeleteInstance();
        }

        private void StartupThread(object stateInfo)
        {
            PerformStartup();
        }

        /// <summary>
        /// Sets this server on the adapter installation and registers the $system targets from this
        /// assembly. It then calls RegisterServer with the local URI.
        /// </summary>
        private void PerformStartup()
        {
            AdapterInstallation.Current.IntegrationServer = this;

            RequestTargetRegistration.Current.Register("$system", null, this.GetType().Assembly.FullName);

            SDataUri serverUri = new SDataUri();
            serverUri.BuildLocalPath();

            (this as Model.IIntegrationServer).RegisterServer(serverUri.Uri.ToString(), false);
        }

        /// <summary>
        /// Sends a POST carrying this server's entry to $system/servers on the server at path,
        /// without waiting for the answer. With a handshake, that server registers back.
        /// </summary>
        void IIntegrationServer.RegisterServer(string path, bool requiresHandshake)
        {
            Sage.Integration.Diagnostics.Trace.TraceInformation(Category.Server, "{RegisterServer ");

            SDataUri uri = new SDataUri(path);
            uri.AppendPath("$system", "servers");

            Feeds.Server server = CreateServerRegistrationFeedEntry(true);
            server.RequiresHandshake = requiresHandshake;
            SDataRequest request = new SDataRequest(uri.Uri, new RequestOperation(Messaging.Model.RequestVerb.Post, server));
            request.BeginSend(RegisterServerCompleted);
        }

        private void RegisterServerCompleted(IAsyncResult asyncResult)
        {
            // Closing the answer frees its connection for the next request to that server.
            System.Net.HttpWebResponse response = SDataRequest.EndSend(asyncResult);
            if (response != null)
                response.Close();
            Sage.Integration.Diagnostics.Trace.TraceInformation(Category.Server, " RegisterServer}");
        }

        /// <summary>
        /// Sends a DELETE carrying this server's entry to $system/servers on each known peer, then
        /// clears the list. Send is not guarded, so a failure ends the loop and skips Clear, and
        /// the remaining peers stay listed.
        /// </summary>
        internal void UnregisterServer()
        {
            Sage.Integration.Diagnostics.Trace.TraceInformation(Category.Server, "{UnregisterServer ");

            IList<ServerIdentifier> servers = ServerRegistration.Current.Servers;
            foreach (ServerIdentifier item in servers)
            {
                Trace.TraceInformation(Category.Server, "Performing unregister against " + item.Url);

                SDataUri uri = new SDataUri(item.Url);
                uri.AppendPath("$system", "servers");

                Feeds.Server server = CreateServerRegistrationFeedEntry(true);
                SDataRequest request = new SDataRequest(uri.Uri, new RequestOperation(Messaging.Model.RequestVerb.Delete, server));
                request.Send();
            }

            ServerRegistration.Current.Clear();

            Trace.TraceInformation(Category.Server, " UnregisterServer}");
        }

        /// <summary>
        /// Calls RegisterServer again for each known peer URL, without a handshake.
        /// </summary>
        void IIntegrationServer.RefreshServerRegistrations()
        {
            IList<ServerIdentifier> servers = ServerRegistration.Current.Servers;
            foreach (ServerIdentifier item in servers)
                (this as IIntegrationServer).RegisterServer(item.Url, false);
        }

        /// <summary>
        /// Builds the entry from a copy of the installation's endpoints and the local URI. The same
        /// entry shape is used by UnregisterServer.
        /// </summary>
        private Feeds.Server CreateServerRegistrationFeedEntry(bool register)
        {
            List<EndPointDetails> endPoints = new List<EndPointDetails>(AdapterInstallation.Current.EndPoints);

            SDataUri serverUri = new SDataUri();
            serverUri.BuildLocalPath();

            Feeds.Server feedEntry = new Feeds.Server(serverUri.Uri.ToString(), endPoints.ToArray());

            // If the Server is primary instance, it should also send its Configuration.
            if (Sage.Integration.Server.Properties.Settings.Default.IsPrimaryInstance)
                feedEntry.Config = Sage.Integration.Client.ClientManager.F;

            return feedEntry;
        }

        /// <summary>
        /// Registrations that arrive through the proxy request a handshake, unlike the local ones.
        /// </summary>
        void IServerRegistrationProxyHost.OnRegisterServer(string path)
        {
            (this as IIntegrationServer).RegisterServer(path, true);
        }

        /// <summary>
        /// The proxy is a ServerRegistrationSocket with this server as its host.
        /// </summary>
        private IServerRegistrationProxy GetServerRegistrationProxy()
        {
            return new ServerRegistrationSocket(this);
        }
    }
}
