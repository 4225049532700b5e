/*
 * Reads and writes values in the applicationSettings part of a Windows service's XML .config file,
 * and starts, stops or restarts that service. Load fixes the path, writes a default skeleton when
 * the file is missing, and parses the file into one shared XmlDocument that GetValue and SetValue
 * require. SetValue creates any missing section, setting or value element, and edits stay in
 * memory until Save. The service methods poll the status with bounded retries.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;

using Sage.SData.Service.Config.Properties;

namespace Sage.SData.Service.Config
{
	[Guid("CE9A77DD-C085-4a6c-B47E-52EF99E0959E")]
	[ComVisible(true)]
	[ProgId("Sage.SData.Service.Configuration")]
	
	public class ServiceConfiguration : IServiceConfiguration
	{
		const string Service_Name = "Sage SData Service";
		const string SData_Folder = "Sage SData";
		const string SData_Service_Config_File = "Sage.SData.Service.exe.config";
		/// <summary>
		/// Each polling loop tries at most 20 times, 500 ms apart, which is about 10 seconds.
		/// </summary>
		const int Stop_Retry = 20;
		const int Stop_Wait = 500; // milliseconds
		const int Start_Retry = 20;
		const int Start_Wait = 500; // milliseconds

		const string Configuration_Path = "configuration";
		const string Name_Attr = "name";
		const string Type_Attr = "type";
		const string RequiresPermission_Attr = "requirePermission";
		const string SerializeAs_Attr = "serializeAs";
		const string Value_Element = "value";
		const string Section_Element = "section";
		const string Setting_Element = "setting";

		const string SData_Service_Settings_Section = "Sage.SData.Service.Properties.Settings";
		const string Common_Syndication_Settings_Section = "Sage.Common.Syndication.Properties.Settings";
	
		static string ApplicationSettings_Path = $"{Configuration_Path}//applicationSettings";
		static string SectionGroup_Path = "configuration//configSections//sectionGroup";
		/// <summary>
		/// Reset writes this when no file exists; GetSettingNode adds new sections to its section
		/// group and to its empty applicationSettings element.
		/// </summary>
		static string Default_File = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
			"<configuration>" +
			"\t<configSections>" +
			"\t\t<sectionGroup name=\"applicationSettings\" type=\"System.Configuration.ApplicationSettingsGroup, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\" >" +
			"\t\t</sectionGroup>" +
			"\t</configSections>" +
			"\t<applicationSettings>" +
			"\t</applicationSettings>" +
			"</configuration>";
		
		/// <summary>
		/// Gives the section that holds each setting; every Setting member has an entry, because a
		/// missing one would make lookups throw.
		/// </summary>
		static Dictionary<Setting, string> SettingToSection = new Dictionary<Setting, string>
		{
			{ Setting.EnableBasicAuthentication, SData_Service_Settings_Section },
			{ Setting.EnableSSL, Common_Syndication_Settings_Section },
			{ Setting.IPAddress, Common_Syndication_Settings_Section },
			{ Setting.Port, Common_Syndication_Settings_Section },
			{ Setting.EnableStandardPort, Common_Syndication_Settings_Section },
			{ Setting.SSLPort, Common_Syndication_Settings_Section },
			{ Setting.EnableSSLPort, Common_Syndication_Settings_Section },
			{ Setting.CertificateLookupValue, Common_Syndication_Settings_Section },
			{ Setting.CertificateLookupType, Common_Syndication_Settings_Section },
			{ Setting.EndPointLocation, Common_Syndication_Settings_Section }
		};

		/// <summary>
		/// GetValue returns these when the file has no value; they are never written to the file.
		/// </summary>
		static Dictionary<Setting, string> SettingDefault = new Dictionary<Setting, string>
		{
			{ Setting.EnableBasicAuthentication, "True" },
			{ Setting.EnableSSL, "False" },
			{ Setting.IPAddress, null },
			{ Setting.Port, "5493" },
			{ Setting.EnableStandardPort, "True" },
			{ Setting.SSLPort, "5494" },
			{ Setting.EnableSSLPort, "False" },
			{ Setting.CertificateLookupValue, "" },
			{ Setting.CertificateLookupType, "Thumbprint" },
			{ Setting.EndPointLocation, null },
		};

		private string _strFilename;
		/// <summary>
		/// Null until Load runs; GetValue and SetValue throw while it is null.
		/// </summary>
		private XmlDocument _oXmlDocument;

		public ServiceConfiguration()
		{
		}

		/// <summary>
		/// Computes the default path once and caches it, so after Load(filename) it returns that
		/// path instead. CommonProgramFiles(x86), set on 64-bit Windows, takes precedence over the
		/// Common Program Files folder.
		/// </summary>
		public string Filename
		{
			get 
			{
				if (String.IsNullOrEmpty(_strFilename))
				{
					string commonProgramFiles = Environment.GetEnvironmentVariable("CommonProgramFiles(x86)");

          if (String.IsNullOrEmpty(commonProgramFiles))
						commonProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);

					_strFilename = commonProgramFiles;

          _strFilename = Path.Combine(_strFilename, SData_Folder);

					_strFilename = Path.Combine(_strFilename, SData_Service_Config_File);
				}

				return _strFilename;
			}
		}

		/// <summary>
		/// Any state other than Running, including StartPending, reads as false.
		/// </summary>
		public bool IsServiceRunning
		{
			get
			{
				using (ServiceController controller = new ServiceController(Service_Name))
					return controller.Status == ServiceControllerStatus.Running;
			}
		}

		public void Load()
		{
			Load(Filename);
		}

		/// <summary>
		/// The path is stored before the existence check because Reset writes to _strFilename; a
		/// missing file is first created from Default_File and then parsed.
		/// </summary>
		public void Load(string filename)
		{
			if (String.IsNullOrEmpty(filename))
				throw new InvalidOperationException(Resources.ErrorNotLoaded);

			_strFilename = filename;

			if (!File.Exists(_strFilename))
				Reset();

			_oXmlDocument = new XmlDocument();
			_oXmlDocument.Load(_strFilename);
		}

		/// <summary>
		/// With nothing loaded, this first loads the default path and then writes it back.
		/// </summary>
		public void Save()
		{
			if (_oXmlDocument == null)
				Load();

			_oXmlDocument.Save(_strFilename);
		}

		/// <summary>
		/// Overwrites the file with Default_File but leaves the loaded document as it is, so call
		/// Load afterwards; a later Save would write the old content back.
		/// </summary>
		public void Reset()
		{
			using (StreamWriter sw = File.CreateText(_strFilename))
			{
				sw.Write(Default_File);
				sw.Close();
			}
		}

		/// <summary>
		/// GetSettingNode creates a missing section together with this setting, but it returns null
		/// when the section exists without the setting; AddSettingsNode then appends the setting.
		/// </summary>
		public void SetValue(Setting setting, string value)
		{
			if (_oXmlDocument == null)
				throw new InvalidOperationException(Resources.ErrorNotLoaded);

			XmlNode node = GetSettingNode(setting, true);
			{
        if (node == null)
        {
          node = AddSettingsNode(setting);
        }
			}

			node.InnerText = value;
		}

    /// <summary>
    /// Appends a setting element named after the enum member, with serializeAs String and an empty
    /// value element, and returns that value element; it returns null if the section is missing.
    /// </summary>
    private XmlNode AddSettingsNode(Setting setting)
    {
      XmlNode node = null;

      XmlNode parent = GetApplicationSettingsNode(setting);
      if (parent != null)
      {
        XmlNode newNode = _oXmlDocument.CreateElement(Setting_Element);

        XmlAttribute newAttr = _oXmlDocument.CreateAttribute(Name_Attr);
        newAttr.Value = setting.ToString();
        newNode.Attributes.Append(newAttr);

        newAttr = _oXmlDocument.CreateAttribute(SerializeAs_Attr);
        newAttr.Value = "String";
        newNode.Attributes.Append(newAttr);

        node = _oXmlDocument.CreateElement(Value_Element);
        newNode.AppendChild(node);

        parent.AppendChild(newNode);
      }

      return node;
    }

		/// <summary>
		/// Creates no nodes. The text of an existing value wins even when empty; otherwise
		/// SettingDefault applies, so a file without Port yields "5493".
		/// </summary>
		public string GetValue(Setting setting)
		{
			if (_oXmlDocument == null)
				throw new InvalidOperationException(Resources.ErrorNotLoaded);

			XmlNode node = GetSettingNode(setting, false);
			if (node != null)
				return node.InnerText;
			else
				return SettingDefault[setting];
		}
		
		/// <summary>
		/// Stop is sent only while the service is Running, and the status is then polled until
		/// Stopped; Start follows whether or not Stopped was reached. With wait, a second loop
		/// polls for Running.
		/// </summary>
		public void RestartService(bool wait)
		{
			using ServiceController controller = new ServiceController(Service_Name);

			int retry = 0;
			while (retry < Stop_Retry)
			{
				if (controller.Status == ServiceControllerStatus.Running)
				{
					controller.Stop();
					// Status is cached until Refresh, so without it the next check would see the
					// old value.
					controller.Refresh();
				}

				if ((controller.Status == ServiceControllerStatus.Stopped))
					break;

				Thread.Sleep(Stop_Wait);
				controller.Refresh();
				retry++;
			}

			controller.Start();

			if (wait)
			{
				retry = 0;
				while (retry < Start_Retry)
				{
					controller.Refresh();

					if (controller.Status == ServiceControllerStatus.Running)
						break;

					Thread.Sleep(Start_Wait);
					retry++;
				}
			}
		}

		/// <summary>
		/// Start is skipped while the service is Running or StartPending, so a service that is
		/// already starting is not started twice; the first loop waits for Running even without
		/// wait.
		/// </summary>
		public void StartService(bool wait)
		{
			using ServiceController controller = new ServiceController(Service_Name);

			int retry = 0;
			while (retry < Stop_Retry)
			{
				if (controller.Status != ServiceControllerStatus.Running && controller.Status != ServiceControllerStatus.StartPending)
				{
					controller.Start();
					controller.Refresh();
				}

				if ((controller.Status == ServiceControllerStatus.Running))
					break;

				Thread.Sleep(Stop_Wait);
				controller.Refresh();
				retry++;
			}

			if (wait)
			{
				retry = 0;
				while (retry < Start_Retry)
				{
					controller.Refresh();

					if (controller.Status == ServiceControllerStatus.Running)
						break;

					Thread.Sleep(Start_Wait);
					retry++;
				}
			}
		}

		/// <summary>
		/// Mirrors StartService with Stop and Stopped; the wait loop reuses the start constants,
		/// which hold the same values.
		/// </summary>
		public void StopService(bool wait)
		{
			using ServiceController controller = new ServiceController(Service_Name);

			int retry = 0;
			while (retry < Stop_Retry)
			{
				if (controller.Status != ServiceControllerStatus.Stopped && controller.Status != ServiceControllerStatus.StopPending)
				{
					controller.Stop();
					controller.Refresh();
				}

				if ((controller.Status == ServiceControllerStatus.Stopped))
					break;

				Thread.Sleep(Stop_Wait);
				controller.Refresh();
				retry++;
			}

			if (wait)
			{
				retry = 0;
				while (retry < Start_Retry)
				{
					controller.Refresh();

					if (controller.Status == ServiceControllerStatus.Stopped)
						break;

					Thread.Sleep(Start_Wait);
					retry++;
				}
			}
		}

		/// <summary>
		/// Matches each child's name attribute to the enum member name, case-sensitively, and takes
		/// the first match's first child as the value; under ensureExists it adds a value element
		/// when that child is missing. With ensureExists and no section, it declares and creates a
		/// section holding this setting; every other miss returns null.
		/// </summary>
		private XmlNode GetSettingNode(Setting setting, bool ensureExists)
		{
			XmlNode parent = GetApplicationSettingsNode(setting);
			if (parent != null)
			{
				foreach (XmlNode settingNode in parent)
				{
					if (settingNode.Attributes[Name_Attr].Value == setting.ToString())
					{
						if (settingNode.ChildNodes.Count > 0)
							return settingNode.ChildNodes[0];
						else if (ensureExists)
						{
							XmlNode valueNode = _oXmlDocument.CreateElement(Value_Element);
							settingNode.AppendChild(valueNode);
							return valueNode;
						}
					}
				}
			}

			if (ensureExists)
			{
				if (parent == null)
				{
					// The new section must be declared in the configSections section group before
					// the settings system will read it.
					XmlNode root = _oXmlDocument.SelectSingleNode(SectionGroup_Path);
					
					// <section name="Sage.SData.Service.Properties.Settings" type="System.Configuration.ClientSettingsSection, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" requirePermission="false" />
					string sectionName = SettingToSection[setting];

					XmlNode section = _oXmlDocument.CreateElement(Section_Element);

					XmlAttribute attr = _oXmlDocument.CreateAttribute(Name_Attr);
					attr.Value = sectionName;
					section.Attributes.Append(attr);

					attr = _oXmlDocument.CreateAttribute(Type_Attr);
					attr.Value = "System.Configuration.ClientSettingsSection, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
					section.Attributes.Append(attr);

					attr = _oXmlDocument.CreateAttribute(RequiresPermission_Attr);
					attr.Value = "false";
					section.Attributes.Append(attr);
					
					root.AppendChild(section);

					// <Sage.SData.Service.Properties.Settings> ... </Sage.SData.Service.Properties.Settings>
					parent = _oXmlDocument.SelectSingleNode(ApplicationSettings_Path);

					XmlNode group = _oXmlDocument.CreateElement(sectionName);
					XmlNode setNode = _oXmlDocument.CreateElement(Setting_Element);

					attr = _oXmlDocument.CreateAttribute(Name_Attr);
					attr.Value = setting.ToString();
					setNode.Attributes.Append(attr);

					attr = _oXmlDocument.CreateAttribute(SerializeAs_Attr);
					attr.Value = "String";
					setNode.Attributes.Append(attr);

					XmlNode valueNode = _oXmlDocument.CreateElement(Value_Element);
					setNode.AppendChild(valueNode);

					group.AppendChild(setNode);
					
					parent.AppendChild(group);

					return valueNode;
				}
			}

			return null;
		}

		private XmlNode GetApplicationSettingsNode(Setting setting)
		{
      string path = GetApplicationSettingsPath(setting);
      return _oXmlDocument.SelectSingleNode(path);
		}

		/// <summary>
		/// Example: Port gives configuration//applicationSettings/ followed by the syndication
		/// section's name.
		/// </summary>
		private string GetApplicationSettingsPath(Setting setting)
		{
      return $"{ApplicationSettings_Path}/{SettingToSection[setting]}";
		}
	}
}
