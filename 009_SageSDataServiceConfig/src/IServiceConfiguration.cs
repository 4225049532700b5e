/*
 * COM-visible dual interface for loading, editing and saving a Windows service's XML settings file
 * and for starting, stopping or restarting that service.
 */
using System;
using System.Runtime.InteropServices;

namespace Sage.SData.Service.Config
{
	[Guid("B417E1D5-7A32-4dda-90D3-4BDDE24A1AD5")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IServiceConfiguration
	{
		string Filename { get; }
		bool IsServiceRunning { get; }

		void Load();
		void Load(string filename);
		void Save();
		void Reset();
		void SetValue(Setting setting, string value);
		string GetValue(Setting setting);
		void RestartService(bool wait);
		void StartService(bool wait);
		void StopService(bool wait);
	}
}
