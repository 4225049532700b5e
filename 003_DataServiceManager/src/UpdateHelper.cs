/*
 * Looks for an installer of a later major version (beside the program, in Updates) and tells
 * whether the client application is installed on this computer.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;

internal class UpdateHelper
{
	private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
	private const string UNINSTALL_KEY_32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

	private bool _searched;

	public static string UpdateFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updates");

	public string PathToLatestUpdate { get; private set; }

	public Version UpdateVersion { get; private set; }

	/// <summary>
	/// The installer with the highest version above Constants.MajorVersion wins; the search runs
	/// once until ResetCachedValues.
	/// </summary>
	public void FindLatestMajorUpdate() {
		if (_searched)
			return;
		_searched = true;
		if (!Directory.Exists(UpdateFolder))
			return;
		foreach (var file in Directory.GetFiles(UpdateFolder, "*.exe")) {
			var version = GetVersion(file);
			if (version != null && version.Major > Constants.MajorVersion && (UpdateVersion == null || version > UpdateVersion)) {
				UpdateVersion = version;
				PathToLatestUpdate = file;
			}
		}
	}

	public bool IsValidUpdate(string path) {
		return File.Exists(path) && GetVersion(path)?.Major > Constants.MajorVersion;
	}

	public void ResetCachedValues() {
		_searched = false;
		PathToLatestUpdate = null;
		UpdateVersion = null;
	}

	public static bool IsClientApplicationInstalled {
		get {
			using (var key = Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY + Constants.SBD_ACCOUNTS_MAIN_GUID) ?? Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY_32 + Constants.SBD_ACCOUNTS_MAIN_GUID)) {
				return key != null;
			}
		}
	}

	private static Version GetVersion(string path) {
		Version version;
		return Version.TryParse(FileVersionInfo.GetVersionInfo(path).ProductVersion, out version) ? version : null;
	}
}
