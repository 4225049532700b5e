using System;
using System.ServiceProcess;
using Diagnostics = Sage.Integration.Diagnostics;
using Syndication = Sage.Common.Syndication;

namespace Sage.SData.Service
{
    /// <summary>
    /// SDataService.
    /// </summary>
    public class SDataService : ServiceBase
    {
        private const string DefaultWebAppsPath = "Sage SData\\Web Apps";
        private const string LocalHost = "localhost";
        private const System.Security.Cryptography.X509Certificates.StoreName CertficateStore = System.Security.Cryptography.X509Certificates.StoreName.My;
        private const System.Security.Cryptography.X509Certificates.StoreLocation CertificateLocation = System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine;

        private Common.Web.Server.Server _oWebServer;
        private Common.Web.Server.Server _oWebServerSSL;
        private Integration.Server.IntegrationServer _oIntegrationServer;
        private System.Collections.Generic.Dictionary<string, System.Security.Cryptography.X509Certificates.X509Certificate2> _oCertificates;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="SDataService"/> class.
        /// </summary>
        public SDataService()
        {
            InitializeComponent();
            CanHandlePowerEvent = true;
            CanPauseAndContinue = true;
        }

        /// <summary>
        /// Gets the web app path.
        /// </summary>
        /// <value>The web app path.</value>
        public string WebAppPath
        {
            get
            {
                string sWebAppPath = Properties.Settings.Default.WebAppPath;
                if (String.IsNullOrEmpty(sWebAppPath))
                    sWebAppPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), DefaultWebAppsPath);

                return sWebAppPath;
            }
        }

        /// <summary>When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.</summary>
        /// <param name="args">Data passed by the start command.</param>
        protected override void OnStart(string[] args)
        {
            Diagnostics.Debug.TraceInformation(Diagnostics.Category.Verbose, "Starting Sage SData Service");

            // Start the service
            try
            {
                _oIntegrationServer = new Sage.Integration.Server.IntegrationServer();

                System.Net.IPAddress iAddress = System.Net.IPAddress.IPv6Any;
                if (!String.IsNullOrEmpty(Syndication.Configuration.IPAddress))
                {
                    try
                    {
                        iAddress = System.Net.IPAddress.Parse(Syndication.Configuration.IPAddress);
                    }
                    catch
                    {
                        // Nothing todo, just use IPv6
                    }
                }

                _oIntegrationServer.Start(args);
                ValidateConfiguration();

                if (_oIntegrationServer.EnableStandardPort)
                    _oWebServer = new Common.Web.Server.Server(iAddress, _oIntegrationServer.Port, _oIntegrationServer.Server, WebAppPath, typeof(Host), _oIntegrationServer.GetService(typeof(Integration.Messaging.Model.IMessagingService)));

                if (_oIntegrationServer.EnableSSLPort)
                {
                    _oWebServerSSL = new Common.Web.Server.Server(iAddress, _oIntegrationServer.SSLPort, _oIntegrationServer.Server, WebAppPath, typeof(Host), _oIntegrationServer.GetService(typeof(Integration.Messaging.Model.IMessagingService)));
                    LoadCertificates();
                    _oWebServerSSL.ServerCertificates = _oCertificates;
                }

                if (_oWebServer != null)
                    _oWebServer.Start();

                if (_oWebServerSSL != null)
                    _oWebServerSSL.Start();

            }
            catch (Exception e)
            {
                Diagnostics.Trace.TraceError(Diagnostics.Category.General, String.Format(Properties.Resources.ErrorStartupException, e.Message));
                try
                {
                    OnStop();
                }
                catch
                {
                    // Keep the original startup exception
                }
                throw;
            }

            Diagnostics.Debug.TraceInformation(Diagnostics.Category.Verbose, "Sage SData Service Started");
        }

        private void ValidateConfiguration()
        {
            if (!_oIntegrationServer.EnableStandardPort && !_oIntegrationServer.EnableSSLPort)
                throw new Exception(Properties.Resources.ErrorNoPortEnabled);

            if (_oIntegrationServer.EnableStandardPort && _oIntegrationServer.EnableSSLPort && (_oIntegrationServer.Port == _oIntegrationServer.SSLPort))
                throw new Exception(Properties.Resources.ErrorBothPortsTheSame);

            if (_oIntegrationServer.EnableSSLPort && String.IsNullOrEmpty(_oIntegrationServer.CertificateLookupValue))
                throw new Exception(Properties.Resources.ErrorNoCertificateSpecified);
        }

        /// <summary>When implemented in a derived class, executes when a Stop command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service stops running.</summary>
        protected override void OnStop()
        {
            Diagnostics.Debug.TraceInformation(Diagnostics.Category.Verbose, "Stopping Sage SData Service");

            // Stop the server
            try
            {
                if (_oIntegrationServer != null)
                {
                    _oIntegrationServer.Stop();
                    _oIntegrationServer = null;
                }
            }
            catch (Exception e)
            {
                Diagnostics.Trace.TraceError(Diagnostics.Category.General, String.Format(Properties.Resources.ErrorShutdownException, e.Message, "Integration Server Shutdown"));
            }
            try
            {
                if (_oWebServer != null)
                {
                    _oWebServer.Stop();
                    _oWebServer = null;
                }
            }
            catch (Exception e)
            {
                Diagnostics.Trace.TraceError(Diagnostics.Category.General, String.Format(Properties.Resources.ErrorShutdownException, e.Message, "Web Server Shutdown"));
            }
            try
            {
                if (_oWebServerSSL != null)
                {
                    _oWebServerSSL.Stop();
                    _oWebServerSSL = null;
                }
            }
            catch (Exception e)
            {
                Diagnostics.Trace.TraceError(Diagnostics.Category.General, String.Format(Properties.Resources.ErrorShutdownException, e.Message, "Web Server Shutdown"));
            }

            //Stop the digestManagement last as it controls nonces for digest authentication
            try
            {
                DigestManagement.Stop();
            }
            catch (Exception e)
            {
                Diagnostics.Trace.TraceError(Diagnostics.Category.General, String.Format(Properties.Resources.ErrorShutdownException, e.Message, "Digest Management Stop"));
            }

            Utilities.DynamicCode.DynamicSourceFile.DeleteAllFiles();

            base.OnStop();
            Diagnostics.Debug.TraceInformation(Diagnostics.Category.Verbose, "Sage SData Service Stopped");
        }

        /// <summary>When implemented in a derived class, executes when the Service Control Manager (SCM) pauses the service.</summary>
        protected override void OnPause()
        {
            Diagnostics.Debug.TraceInformation(Diagnostics.Category.Verbose, "Pausing Sage SData Service");
            if (_oIntegrationServer != null)
                _oIntegrationServer.Pause();
            Diagnostics.Debug.TraceInformation(Diagnostics.Category.Verbose, "Sage SData Service Paused");

            base.OnPause();
        }

        /// <summary>When implemented in a derived class, executes when the Service Control Manager (SCM) continues the service after it has been paused.</summary>
        protected override void OnContinue()
        {
            Diagnostics.Debug.TraceInformation(Diagnostics.Category.Verbose, "Continuing Sage SData Service");
            if (_oIntegrationServer != null)
                _oIntegrationServer.Continue();
            Diagnostics.Debug.TraceInformation(Diagnostics.Category.Verbose, "Sage SData Service Continued");

            base.OnContinue();
        }

        /// <summary>Executes when the computer's power status has changed.</summary>
        /// <param name="powerStatus">A <see cref="T:System.ServiceProcess.PowerBroadcastStatus"></see> that indicates a notification from the system about its power status.</param>
        /// <returns>
        /// When overridden in a derived class, returns true if the service handled the event successfully; otherwise, false. The default is false.
        /// </returns>
        /// <filterpriority>1</filterpriority>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    {
                        OnPause();
                        break;
                    }

                case PowerBroadcastStatus.ResumeSuspend:
                    {
                        OnContinue();
                        break;
                    }
            }

            return base.OnPowerEvent(powerStatus);
        }

        private void EnsureDefaultCertificatesInstalled()
        {
        }

        private void LoadCertificates()
        {
            _oCertificates = new System.Collections.Generic.Dictionary<string, System.Security.Cryptography.X509Certificates.X509Certificate2>(StringComparer.InvariantCultureIgnoreCase);

            //Load all the certificates in the LocalMachine/My store
            string sCertificateLookup = _oIntegrationServer.CertificateLookupValue;
            Syndication.CertificateLookupType eCertificateLookup = _oIntegrationServer.CertificateLookupType;
            System.Security.Cryptography.X509Certificates.X509Certificate2 oFoundCertificate = null;
            if (eCertificateLookup == Syndication.CertificateLookupType.Thumbprint)
                sCertificateLookup = sCertificateLookup.Replace(" ", "");  //Thumbprint samples have spaces seperating the characters

            System.Security.Cryptography.X509Certificates.X509Store certStore = new System.Security.Cryptography.X509Certificates.X509Store(CertficateStore, CertificateLocation);
            certStore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
            try
            {
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 cert in certStore.Certificates)
                {
                    if (eCertificateLookup == Syndication.CertificateLookupType.FriendlyName && String.Equals(sCertificateLookup, cert.FriendlyName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        oFoundCertificate = cert;
                        break;
                    }
                    else if (eCertificateLookup == Syndication.CertificateLookupType.Subject && String.Equals(sCertificateLookup, cert.Subject, StringComparison.InvariantCultureIgnoreCase))
                    {
                        oFoundCertificate = cert;
                        break;
                    }
                    else if (String.Equals(sCertificateLookup, cert.Thumbprint, StringComparison.InvariantCultureIgnoreCase))
                    {
                        oFoundCertificate = cert;
                        break;
                    }
                }
            }
            finally
            {
                certStore.Close();
            }

            if (oFoundCertificate == null)
            {
                throw new Exception(Properties.Resources.ErrorCouldntFindCertificate);
            }

            //Using * as the site value
            _oCertificates["*"] = oFoundCertificate;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Sage.SData.Service";
        }
    }
}
