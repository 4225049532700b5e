/*
 * Provides one process-wide service configuration, created lazily on first access to Instance,
 * whose private constructor calls Load before any caller sees the object.
 */
#region using

using System;
using Sage.SData.Service.Config.UI.Properties;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using Sage.Common.Syndication;
using Sage.Integration.Client;
using Sage.Integration.Server.Model;

#endregion

namespace Sage.SData.Service.Config.UI
{
    public sealed class SDataServiceConfig : ServiceConfiguration
    {
        private SDataServiceConfig()
        {
            Load();
        }

        private static volatile SDataServiceConfig instance;
        private static object syncRoot = new Object();

        #region Singleton
        public static SDataServiceConfig Instance
        {
            get
            {
           
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // Checked again under the lock because another thread may have created the
                        // instance while this one waited, which keeps construction, and so Load,
                        // to one call.
                        if (instance == null)
                            instance = new SDataServiceConfig();
                    }
                }

                return instance;
            }
        }       
        #endregion
    }
}
