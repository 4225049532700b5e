/*
 * Describes one installed adapter: its assembly, type name, file path, title and endpoint list,
 * which XML serialization reads and writes through the public properties, while the runtime
 * controller and derived folder are left out. CreateInstance and DeleteInstance must alternate,
 * because each checks whether a controller is already held and throws InvalidOperationException if
 * the state is wrong. CanIsolateAdapter decides from a setting and the adapter's location whether
 * it may be isolated.
 */
using System;
using Sage.Integration.Server.Feeds;
using Sage.Integration.Server.Model;
using System.Xml.Serialization;
using Sage.Common.Syndication;
using Sage.Utilities;
using System.IO;
using Sage.Integration.Server.Properties;

namespace Sage.Integration.Adapter
{
	public class InstalledAdapter
	{
		private string             _strType;
		private string             _strAssembly;
		private string             _strPath;
		private string             _strTitle;
		private EndPointDetails[]  _oEndPoints;
		private string _strFolder;
		/// <summary>
		/// Set by CreateInstance and cleared by DeleteInstance; non-null means a live controller
		/// exists for this adapter.
		/// </summary>
		private AdapterController  _oController;

		public InstalledAdapter() : this(String.Empty, String.Empty, String.Empty, String.Empty, null)
		{
		}

		public InstalledAdapter(string assembly, string type, string path, string title, EndPointDetails[] endPoints)
		{
			_strType      = type;
			_strAssembly  = assembly;
			_strPath      = path;
			_strTitle     = title;
			_oEndPoints   = endPoints;
		}

		public string Type
		{
			get
			{
				return _strType;
			}
			set
			{
				_strType = value;
			}
		}

		public string Assembly
		{
			get
			{
				return _strAssembly;
			}
			set
			{
				_strAssembly = value;
			}
		}

		public string Path
		{
			get
			{
				return _strPath;
			}
			set
			{
				_strPath = value;
				// Clears the cached folder so the next Folder read derives it from the new path.
				_strFolder = null;
			}
		}

		public string Title
		{
			get
			{
				return _strTitle;
			}
			set
			{
				_strTitle = value;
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

		[XmlIgnore]
		public AdapterController Controller
		{
			get
			{
				return _oController;
			}
			internal set
			{
				_oController = value;
			}
		}

		[XmlIgnore]
		public string Folder
		{
			get
			{
				// Computed on first read from the path and cached until Path is set again.
				if (_strFolder == null)
				{
					_strFolder = System.IO.Path.GetDirectoryName(_strPath);
				}
				return _strFolder;
			}
		}

		public bool CanIsolateAdapter()
		{
			if (Settings.Default.IsolateAdapters == false)
			{
				return false;
			}

			string strGACPath = GacUtil.GetCachePath(Fusion.ASM_CACHE_FLAGS.GAC);
			// Adapters whose path starts with the GAC cache path, compared ignoring case, are
			// never isolated; all others are isolated when the setting allows it.
			return (Path.StartsWith(strGACPath, StringComparison.InvariantCultureIgnoreCase) == false);
		}

		public void CreateInstance(Sage.Integration.Server.Model.IServiceProvider provider)
		{
			if (_oController != null)
			{
				throw new InvalidOperationException();
			}

			// The field is assigned before the controller's CreateInstance runs, so if that call
			// throws the controller stays held and another CreateInstance throws until
			// DeleteInstance is called.
			_oController = new AdapterController(this);
			_oController.CreateInstance(provider);
		}

		public void DeleteInstance()
		{
			if (_oController == null)
			{
				throw new InvalidOperationException();
			}

			// Dispose runs before the field is cleared, so a throwing Dispose leaves the
			// controller held.
			_oController.Dispose();
			_oController = null;
		}
	}
}
