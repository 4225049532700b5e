/*
 * Holds the assembly location set by ObjectXmlHelper and derives from it the file name that
 * ObjectXmlAssemblyWorker uses as its builder key. Setting AssemblyFileLocation recomputes
 * AssemblyFileName unless the value is null or empty, in which case the old name stays until Clear
 * resets both.
 */
using System;
using Sage.Utilities;

namespace Sage.Utilities.DynamicCode
{
	public sealed partial class ObjectXmlAssemblyWorker
	{
		public sealed class ObjectXmlHelperState
		{
			private string _assemblyFileLocation = string.Empty;

			#region Public Properties
			public string AssemblyFileLocation
			{
				get { return this._assemblyFileLocation; }
				set
				{
					this._assemblyFileLocation = value;
					// Set assembly properties...
					this.SetAssemblyProperties(this._assemblyFileLocation);
				}
			}

			public string AssemblyFileName { get; private set; }
			#endregion Public Properties

			#region Private Methods
			private void SetAssemblyProperties(string assemblyFileLocation)
			{
				if (string.IsNullOrEmpty(assemblyFileLocation))
				{
					return;
				} // if..

				this.AssemblyFileName = GetAssemblyFileName(assemblyFileLocation);
			}
			#endregion Private Methods


			/// <summary>
			/// Takes the text after the last '/' and appends the DLL extension if it is missing,
			/// compared ignoring case. Example: "bin/Out" and "Out" both give "Out" plus the
			/// extension. Only '/' counts as a separator, so "bin\Out" is kept whole. A trailing
			/// slash, as in "bin/", gives just the extension.
			/// </summary>
			public string GetAssemblyFileName(string assemblyFileLocation)
			{
				int index = assemblyFileLocation.LastIndexOf('/');

				string strAssemblyName;
				if (index == -1) // IF no file name then just put assembly name...
				{
					strAssemblyName = assemblyFileLocation;
					if (!assemblyFileLocation.Trim().EndsWith(CommonHelper.DllExtension, StringComparison.InvariantCultureIgnoreCase))
					{
						strAssemblyName = assemblyFileLocation + CommonHelper.DllExtension;
					}

					return strAssemblyName;
				} // if..

				// After / char...
				index = index + 1; 

				// Just to be safe...
				if (index > 0 && index <= assemblyFileLocation.Length)
				{
					strAssemblyName = string.Empty;
					// Just remove the '/' chars from the file name...
					strAssemblyName = assemblyFileLocation.Substring(index, assemblyFileLocation.Length - index);
					if (!strAssemblyName.Trim().EndsWith(CommonHelper.DllExtension, StringComparison.InvariantCultureIgnoreCase))
					{
						strAssemblyName = strAssemblyName + CommonHelper.DllExtension;
					}
					return strAssemblyName;
				} // if..

				return string.Empty;
			}

			public void Clear()
			{
				this.AssemblyFileLocation = null;
				this.AssemblyFileName = null;
			}
		}
	}
}
