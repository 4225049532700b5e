// Stand-in for the service configuration of the outside Sage.Common.Syndication library: ports,
// SSL, certificate lookup, bind address and settings folder, read from the application settings
// section "Sage.Common.Syndication.Properties.Settings" (which the configuration tool writes into
// the service's .exe.config) and shared with other processes through the registry.
using System;
using System.Configuration;
using System.IO;
using Microsoft.Win32;

namespace Sage.Common.Syndication.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());
        public static Settings Default { get { return defaultInstance; } }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string IPAddress { get { return (string)this["IPAddress"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("5493")]
        public int Port { get { return (int)this["Port"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool EnableStandardPort { get { return (bool)this["EnableStandardPort"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("5494")]
        public int SSLPort { get { return (int)this["SSLPort"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool EnableSSLPort { get { return (bool)this["EnableSSLPort"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string CertificateLookupValue { get { return (string)this["CertificateLookupValue"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("Thumbprint")]
        public CertificateLookupType CertificateLookupType { get { return (CertificateLookupType)this["CertificateLookupType"]; } }

        /// <summary>Where the service keeps its files; empty means the common application data folder.</summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string SettingsFolder { get { return (string)this["SettingsFolder"]; } }
    }
}

namespace Sage.Common.Syndication
{
    using Settings = Sage.Common.Syndication.Properties.Settings;

    public enum CertificateLookupType { Thumbprint, FriendlyName, Subject }

    public static class Configuration
    {
        const string RegistryKey = @"SOFTWARE\Sage\SData\Configuration";

        static int _iPort = (int)Setting("Port");
        static int _iSSLPort = (int)Setting("SSLPort");
        static bool _bEnableStandardPort = (bool)Setting("EnableStandardPort");
        static bool _bEnableSSLPort = (bool)Setting("EnableSSLPort");
        static string _strCertificateLookupValue = (string)Setting("CertificateLookupValue");
        static CertificateLookupType _eCertificateLookupType = (CertificateLookupType)Setting("CertificateLookupType");
        static string _strIPAddress = (string)Setting("IPAddress");
        static string _strSettingsFolder = (string)Setting("SettingsFolder");

        /// <summary>
        /// A setting from the current AppDomain's configuration file (Mono's settings provider reads
        /// only the entry program's), else from Properties.Settings.
        /// </summary>
        static object Setting(string name)
        {
            ClientSettingsSection section = ConfigurationManager.GetSection("applicationSettings/" + typeof(Settings).FullName) as ClientSettingsSection;
            SettingElement element = section == null ? null : section.Settings.Get(name);
            if (element == null)
                return Settings.Default[name];
            Type type = Settings.Default.Properties[name].PropertyType;
            return System.ComponentModel.TypeDescriptor.GetConverter(type).ConvertFromInvariantString(element.Value.ValueXml.InnerText);
        }

        [ThreadStatic]
        static bool _bUseSSL;

        public static int Port { get { return _iPort; } }
        public static int SSLPort { get { return _iSSLPort; } }
        public static bool EnableStandardPort { get { return _bEnableStandardPort; } }
        public static bool EnableSSLPort { get { return _bEnableSSLPort; } }
        public static string CertificateLookupValue { get { return _strCertificateLookupValue; } }
        public static CertificateLookupType CertificateLookupType { get { return _eCertificateLookupType; } }
        public static string IPAddress { get { return _strIPAddress; } }

        /// <summary>The host name the server's URLs carry: its bind address, else localhost.</summary>
        public static string Server
        {
            get { return String.IsNullOrEmpty(_strIPAddress) ? "localhost" : _strIPAddress; }
        }

        /// <summary>Whether the request being handled on this thread came over SSL.</summary>
        public static bool UseSSL { get { return _bUseSSL; } set { _bUseSSL = value; } }

        /// <summary>The folder of the service's files; created when missing.</summary>
        public static string SettingsFolder
        {
            get
            {
                string folder = _strSettingsFolder;
                if (String.IsNullOrEmpty(folder))
                    folder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sage"), "SData");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>Publishes the running service's configuration for other processes (installers).</summary>
        public static void SaveToRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKey))
            {
                key.SetValue("Port", _iPort);
                key.SetValue("SSLPort", _iSSLPort);
                key.SetValue("EnableStandardPort", _bEnableStandardPort.ToString());
                key.SetValue("EnableSSLPort", _bEnableSSLPort.ToString());
                key.SetValue("CertificateLookupValue", _strCertificateLookupValue ?? "");
                key.SetValue("CertificateLookupType", _eCertificateLookupType.ToString());
                key.SetValue("IPAddress", _strIPAddress ?? "");
            }
        }

        /// <summary>Takes the configuration the service published, where there is one.</summary>
        public static void LoadFromRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKey))
            {
                if (key == null)
                    return;
                _iPort = Convert.ToInt32(key.GetValue("Port", _iPort));
                _iSSLPort = Convert.ToInt32(key.GetValue("SSLPort", _iSSLPort));
                _bEnableStandardPort = Convert.ToBoolean(key.GetValue("EnableStandardPort", _bEnableStandardPort));
                _bEnableSSLPort = Convert.ToBoolean(key.GetValue("EnableSSLPort", _bEnableSSLPort));
                _strCertificateLookupValue = (string)key.GetValue("CertificateLookupValue", _strCertificateLookupValue);
                _eCertificateLookupType = (CertificateLookupType)Enum.Parse(typeof(CertificateLookupType), (string)key.GetValue("CertificateLookupType", _eCertificateLookupType.ToString()));
                _strIPAddress = (string)key.GetValue("IPAddress", _strIPAddress);
            }
        }
    }
}
