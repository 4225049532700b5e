/*
 * Reads and changes Windows Firewall settings for the SData service executable and talks to the
 * local SData endpoint registry over HTTP. The firewall methods all go through GetFirewallManager,
 * which yields null on COM failure, so callers treat a missing manager as "firewall off" or
 * "nothing found". The registry methods build an SDataUri on the configured port, add a where
 * filter whose quoted values pass through EscapeQueryValue, and send the request. RestartService
 * restarts the service on a background worker while a modal progress dialog blocks the caller, and
 * the two share the static progressDlg field.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using NetFwTypeLib;
using Sage.SData.Service.Config;
using System.Security;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Sage.Integration.Server.Model;
using System.Security.Cryptography;
using Sage.Common.Syndication;
using Sage.Integration.Client;
using Sage.Common;
using System.ComponentModel;


namespace Sage.SData.Service.Config.UI {
    /// <summary>
    /// Windows Firewall Access API
    /// </summary>
    public static class SDataControlConfigHelper {

        /// <summary>
        /// Possible outcomes of probing the service port; PortInfo only ever returns PortOpen,
        /// PortClosed_WF_Enabled or PortClosed_WF_Disabled.
        /// </summary>
        private enum sPortInfo
        {
            PortOpen,
            PortClosed_WF_Enabled,
            PortClosed_WF_Disabled,
            PortClosed_Not_By_WF
        }

        private const string SDATA_SERVICE_FILENAME = @"Sage.SData.Service.exe";

        /// <summary>
        /// Decides whether the service port is reachable by opening a TCP connection to the local
        /// host name on the configured port. If the connection succeeds, the result is PortOpen; if
        /// it throws, the firewall state picks between the two closed results.
        /// </summary>
        private static sPortInfo PortInfo() { 

            SDataServiceConfig sDataConfig = SDataServiceConfig.Instance;
            
            var host = sDataConfig.GetValue(Setting.EndPointLocation);
            var port = sDataConfig.GetValue(Setting.Port);

            // Throws FormatException if the configured port is not numeric, and that exception is
            // not caught below.
            int _port = Convert.ToInt32(port);
            Socket s = null;

            try
            {
                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                s.Connect(Dns.GetHostName(), _port);
                                
                if (s.Connected)
                    s.Close();
            }
            catch(SocketException) {
                    if (s != null)
                        s.Close();
                    // A refused or failed connect lands here; the result tells whether the
                    // firewall is on.
                    return IsWFEnabled() ? sPortInfo.PortClosed_WF_Enabled : sPortInfo.PortClosed_WF_Disabled;
             }


            if (IsWFEnabled())
            { 
            
            }

            return sPortInfo.PortOpen;
        }

        /// <summary>
        /// Adds an enabled authorized-application entry to the current firewall profile. It returns
        /// false when the COM object can't be created or Add throws, and true otherwise, including
        /// when no firewall manager is available and Add is skipped.
        /// </summary>
        private static bool AuthorizeApplication(string title, string applicationPath, 
            NET_FW_SCOPE_ scope, 
            NET_FW_IP_VERSION_ ipVersion) {
            
            var hnetcfg = Type.GetTypeFromProgID("HNetCfg.FwAuthorizedApplication");                        
            INetFwAuthorizedApplication auth = Activator.CreateInstance(hnetcfg) as INetFwAuthorizedApplication;


            if (auth != null)
            {
                auth.Name = title;
                auth.ProcessImageFileName = applicationPath;
                auth.Scope = scope;
                auth.IpVersion = ipVersion;
                auth.Enabled = true;

                INetFwMgr fwMgr = GetFirewallManager();


                try
                {
                    if (fwMgr != null)
                    {
                        fwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(auth);
                    }
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        public static bool IsWFEnabled()
        { 
            INetFwMgr fwMgr = GetFirewallManager();
            // No manager, for example on a COM failure, counts as the firewall being off.
            return (fwMgr != null ? fwMgr.LocalPolicy.CurrentProfile.FirewallEnabled : false);
        }
        
        /// <summary>
        /// True when the firewall is off, or when an authorized application in the current profile
        /// has exactly the service's expected path.
        /// </summary>
        public static bool HasSDataWFAccess()
        {
            if (!IsWFEnabled())
                return true;

            bool found = false;

            INetFwMgr fwMgr = GetFirewallManager();
            if (fwMgr != null)
            {
                string fileName = GetSDataServiceFilename();

                foreach (INetFwAuthorizedApplication app in fwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications)
                {
                    // Case-insensitive match, as Windows paths ignore letter case.
                    if (string.Equals(app.ProcessImageFileName, fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }
            }

            return found;
        }


        /// <summary>
        /// Builds the service's install path. A 64-bit process (pointer size 8) or a 32-bit process
        /// under WOW64 (PROCESSOR_ARCHITEW6432 set) means a 64-bit OS, so the x86 Program Files
        /// folder is used. Otherwise the plain Program Files folder is used. The fixed Common Files
        /// subfolder and file name are then appended.
        /// </summary>
        private static string GetSDataServiceFilename()
        {
            string dir = string.Empty;

            if (8 == IntPtr.Size 
                || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                dir = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
	        }
	        else
		        dir = Environment.GetEnvironmentVariable("ProgramFiles");

            dir = dir + @"\Common Files\Sage SData\" + SDATA_SERVICE_FILENAME;
            return dir;
        }

        /// <summary>
        /// Authorizes the service for every scope and IP version. Any exception, including one from
        /// building the path, becomes false.
        /// </summary>
        public static bool Grant_WF_AccessToSData()
        {
            try {
                return AuthorizeApplication("Sage SData Service", GetSDataServiceFilename(),
                    NET_FW_SCOPE_.NET_FW_SCOPE_ALL, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);
            } 
            catch (Exception) {
                return false;
            }
        }

        private static INetFwMgr GetFirewallManager()
        {
            try
            {
                Type objectType = Type.GetTypeFromCLSID(new Guid("{304CE942-6E39-40D8-943A-B913C40C9CD4}"));
                INetFwMgr mgr = Activator.CreateInstance(objectType) as INetFwMgr;
                // Reading a property inside the try means a COM failure at this point is caught
                // and turned into null.
                NET_FW_PROFILE_TYPE_ type = mgr.CurrentProfileType;
                return mgr;
            }
            catch (COMException)
            {
                return null;
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted where literal, e.g. a'b becomes
        /// a''b; null stays null and concatenates as empty.
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Sends an Update to the endpoints registry with service method enable or disable. It
        /// targets application endpoints whose name matches the entry, and returns the HTTP status
        /// from Send.
        /// </summary>
        public static HttpStatusCode EnableAdapter (EndPointEntry entry, bool enabled) {

            SDataUri uri = new SDataUri();
            uri.BuildLocalPath("$system", "registry", "endpoints");
            
            if (enabled)
                uri.ServiceMethod = "enable";
            else
                uri.ServiceMethod = "disable";

            SDataServiceConfig sDataConfig = SDataServiceConfig.Instance;
            uri.Port = Convert.ToInt32(sDataConfig.GetValue(Setting.Port));
            uri.Where = "endPointType eq 'application' and applicationName eq '"+EscapeQueryValue(entry.ApplicationName)+"'";

            SDataRequest sDataReq = new SDataRequest(uri.Uri, Sage.Integration.Messaging.Model.RequestVerb.Update);
            return sDataReq.Send();
        }

        /// <summary>
        /// One filter clause: type selects which field is matched and value is the text it must
        /// equal.
        /// </summary>
        public struct sTypeValue {

            public EndPointType? type;
            public string value;

            public sTypeValue(EndPointType? type, string value) {
                this.type = type;
                this.value = value;
            }
        }

        /// <summary>
        /// Queries the endpoints registry for one endpoint type and ANDs one clause per filter. For
        /// example, type application with a contract filter "X" gives
        /// endPointType%20eq%20'application' and contractName eq 'X'. Only application and contract
        /// filter kinds write a clause.
        /// </summary>
        public static EndPointFeed GetFeed(EndPointType type, List<sTypeValue> filterList) {

            RequestOperation request = new RequestOperation();
            EndPointFeed endPointList = new EndPointFeed();
            SDataUri sDataUri = new SDataUri();
            sDataUri.BuildLocalPath("$system", "registry", "endpoints");
            
            SDataServiceConfig sDataConfig = SDataServiceConfig.Instance;
            sDataUri.Port = Convert.ToInt32(sDataConfig.GetValue(Setting.Port));

            sDataUri.Where = "endPointType%20eq%20'"+type.ToString()+"'";

            foreach (sTypeValue filter in filterList)
            {
                sDataUri.Where += " and ";
                
                switch (filter.type) { 
                
                    case EndPointType.application:
                        sDataUri.Where += "applicationName eq '" + EscapeQueryValue(filter.value) + "'";
                        break;

                    case EndPointType.contract:
                        sDataUri.Where += "contractName eq '" + EscapeQueryValue(filter.value) + "'";
                        break;
                }
            }

            // Request failures are swallowed, so callers get an empty feed instead of an
            // exception.
            try
            {
                SDataRequest anonRequest = new SDataRequest(sDataUri.Uri);

                HttpStatusCode requestStatus = anonRequest.RequestFeed<EndPointEntry>(endPointList);
            }
            catch (Exception) {
            }

            return endPointList;
        }

        /// <summary>
        /// A null filterType leaves the list empty, so only the endpoint-type clause is sent and
        /// filterValue is ignored.
        /// </summary>
        public static EndPointFeed GetFeed(EndPointType type, EndPointType? filterType, string filterValue) {

            List<sTypeValue> filterList = new List<sTypeValue>();
            
            if(filterType.HasValue)
                filterList.Add(new sTypeValue(filterType, filterValue));

            return GetFeed(type, filterList);
        }

        public static EndPointFeed GetFeed(EndPointType type) {
            return GetFeed(type, null, null);
        }

        /// <summary>
        /// Shared between RestartService and the completion handler so the handler can close the
        /// dialog that RestartService opened.
        /// </summary>
        static private ProgressDlg progressDlg = null;
        public static void RestartService() {

            BackgroundWorker bgWorker = new BackgroundWorker();

            bgWorker.DoWork += bgWorker_DoWork;
            bgWorker.RunWorkerCompleted += bgWorker_RunWorkerCompleted;

            progressDlg = new ProgressDlg();

            // The worker starts before ShowDialog because ShowDialog blocks this thread until the
            // completion handler closes the dialog.
            bgWorker.RunWorkerAsync();

            progressDlg.ShowDialog();
        }

        /// <summary>
        /// Raised when the restart finishes; closes the progress dialog and shows any exception
        /// message the restart threw.
        /// </summary>
        static void bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (progressDlg != null)
                progressDlg.Close();
            if (e.Error != null)
                System.Windows.Forms.MessageBox.Show(e.Error.Message);
        }

        /// <summary>
        /// Runs on a background thread, so the modal dialog stays responsive during the restart.
        /// </summary>
        static void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SDataServiceConfig sDataConfig = SDataServiceConfig.Instance;
            sDataConfig.RestartService(true);
        }

    }
}
