/*
 * Returns the path SpecialFolder/SageFolder/folder for machine-wide or per-user application data,
 * creating it if needed. For example, GetUserSettingsFolder("Logs") gives
 * LocalApplicationData/SageFolder/Logs.
 */
using System;

namespace Sage.Utilities
{
    public static class Folders
    {
        const string SageFolder = "Sage";

        public static string GetCommonSettingsFolder(string folder)
        {
            return CheckFolder(Environment.SpecialFolder.CommonApplicationData, folder);
        }

        public static string GetUserSettingsFolder(string folder)
        {
            return CheckFolder(Environment.SpecialFolder.LocalApplicationData, folder);
        }

        static string CheckFolder(Environment.SpecialFolder specialFolder, string folder)
        {
            string strFolder = System.IO.Path.Combine(Environment.GetFolderPath(specialFolder), System.IO.Path.Combine(SageFolder, folder));

            // CreateDirectory also creates the SageFolder parent if it is missing.
            if (!System.IO.Directory.Exists(strFolder)) System.IO.Directory.CreateDirectory(strFolder);

            return strFolder;
        }
    }
}
