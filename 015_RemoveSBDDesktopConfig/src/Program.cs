/*
 * Deletes one fixed configuration file, but only when its MD5 hash equals a built-in 16-byte
 * value. Main resolves the path, does nothing if the file is absent, hashes its contents and
 * deletes it on an exact match.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
namespace RemoveSBDDesktopConfig
{
    class Program
    {
        static void Main(string[] args)
        {
            String path = GetSBDDesktopConfigLocation();
            if (File.Exists(path))
            {
                byte[] hashvalue=null;
                using (MD5 md5 = MD5.Create())
                {
                    // The stream closes before any delete, so the file is not held open.
                    using (FileStream fs = File.OpenRead(path))
                    {
                        hashvalue = md5.ComputeHash(fs);
                    }
                }
                if (hashvalue != null)
                {
                    byte[] givenhash = {
                        219, 53, 120, 66,
                        130, 180, 41, 66, 133, 88, 21, 155, 25, 207, 246, 211
                    };
                    // SequenceEqual checks length and every byte in order; any difference keeps
                    // the file.
                    var hashesMatch = givenhash.SequenceEqual(hashvalue);
                    if(hashesMatch)
                    {
                        File.Delete(path);
                    }
                }
            }
        }
        static String GetSBDDesktopConfigLocation()
        {
            // A 64-bit OS uses the x86 common program files folder.
            var programFilesPath = Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.CommonProgramFilesX86 : Environment.SpecialFolder.CommonProgramFiles);
            return Path.Combine(programFilesPath, "Sage SBD", "SBDDesktop", "v12", "SBDDesktop.exe.config");
        }


    }
}
