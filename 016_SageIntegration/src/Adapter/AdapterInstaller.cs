/*
 * Plugs an adapter type into the installer framework. Installing first runs the base install, then
 * loads configuration from the registry, then records the adapter's assembly full name, type full
 * name and assembly file location. Uninstalling removes that record by assembly and type name
 * before the base uninstall runs. Subclasses pass the adapter type to the constructor and may
 * override the hooks to add steps.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using Sage.Common.Syndication;

namespace Sage.Integration.Adapter
{
	/// <summary>
	/// Base installer class for setting up adapters and their schedules.
	/// </summary>
	public abstract class AdapterInstaller : Installer
	{
		/// <summary>
		/// Fixed at construction. Its assembly identity, full type name and assembly location are
		/// the values registered and later removed, so the same type must be given for install and
		/// uninstall.
		/// </summary>
		private Type _oAdapterType;
		private IContainer components = null;

		#region Construction
		/// <summary>
		/// Initializes a new instance of the <see cref="AdapterInstaller"/> class.
		/// </summary>
		/// <param name="adapterType">The type of the adapter to install.</param>
		protected AdapterInstaller(Type adapterType)
		{
			_oAdapterType = adapterType;
			// This call is required by the Windows.Forms Component Designer.
			InitializeComponent();
		}
		#endregion
		
		#region Properties
		/// <summary>
		/// The adapter type to install.
		/// </summary>
		public Type AdapterType
		{
			get { return _oAdapterType; }
		}
		#endregion
		
		#region Methods
		/// <summary>
		/// Handles the installation of the adapter.
		/// </summary>
		/// <param name="stateSaver">A persistent state that is written to disk</param>

		public override void Install(IDictionary stateSaver)
		{
			// The base install runs before the adapter is registered. An exception from
			// registration propagates out of Install to the installer framework.
			base.Install(stateSaver);
			OnInstall();
		}
		/// <summary>
        /// Handles the uninstall process of an adapter.
		/// </summary>
		/// <param name="savedState">A Hashtable that contains the persistent state of the Install at the time of the stateSaver parameter was generated.</param>

		public override void Uninstall(IDictionary savedState)
		{
			// Steps run in the reverse order of Install: the adapter record is removed first, then
			// the base uninstall processes its saved state.
			OnUninstall();

			base.Uninstall(savedState);
		}
		#endregion
		
		#region Event Helpers
		/// <summary>
		/// Handles the installation event of the adapter.
		/// </summary>
		protected virtual void OnInstall()
		{
			// Configuration is loaded before OnInstallAdapter runs. An override of OnInstall that
			// does not call the base skips both steps.
			Sage.Common.Syndication.Configuration.LoadFromRegistry();

			OnInstallAdapter();
		}
		/// <summary>
        /// Handles the uninstall event of the adapter
		/// </summary>
		protected virtual void OnUninstall()
		{
			OnUninstallAdapter();
		}
		/// <summary>
        /// Handles installing an adapter implementing the <see cref="IAdapter"/> interface.
		/// </summary>
		protected virtual void OnInstallAdapter()
		{
			// Registers three values: the assembly full name, the type full name and the
			// assembly's file path on disk.
			AdapterInstallation.Current.Install(_oAdapterType.Assembly.FullName, _oAdapterType.FullName, _oAdapterType.Assembly.Location);
		}
		/// <summary>
        /// Handles removing the already installed adapter.
		/// </summary>
		protected virtual void OnUninstallAdapter()
		{
			// Removal uses only the first two values given at install, so the assembly's location
			// plays no part here.
			AdapterInstallation.Current.Uninstall(_oAdapterType.Assembly.FullName, _oAdapterType.FullName);
		}
		/// <summary>
        /// Disposes any resources that this object is using.
		/// </summary>
        /// <param name="disposing">If <see langword="true"/>then dispose.</param>
		protected override void Dispose(bool disposing)
		{
			// The container is released only on an explicit dispose, never from a finalizer path.
			if (disposing && components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}
		#endregion
		
		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new Container();
		}

		#endregion
	}
}
