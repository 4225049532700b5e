/*
 * The global assembly cache as a list of the assemblies it holds. The cache folder is found from
 * where the runtime loaded System.dll (<cache>\System\<version>\ or
 * <cache>\GAC_MSIL\System\<version>\), so it works wherever the fusion API is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Sage.Utilities
{
    public static class Fusion
    {
        public enum ASM_CACHE_FLAGS
        {
            GAC = 0x2
        }
    }

    public class GacUtil : List<GacUtil.AssemblyName>
    {
        public class AssemblyName
        {
            public string Name;
            public string DisplayName;
        }

        public static string GetCachePath(Fusion.ASM_CACHE_FLAGS flags)
        {
            DirectoryInfo folder = new FileInfo(typeof(Uri).Assembly.Location).Directory.Parent.Parent;
            if (folder.Name.StartsWith("GAC_", StringComparison.OrdinalIgnoreCase))
                folder = folder.Parent;
            return folder.FullName;
        }

        /// <summary>
        /// Reads the name of every assembly file in the cache; files that are not assemblies are
        /// left out.
        /// </summary>
        public void Refresh()
        {
            Clear();
            foreach (string file in Directory.GetFiles(GetCachePath(Fusion.ASM_CACHE_FLAGS.GAC), "*.dll", SearchOption.AllDirectories))
            {
                try
                {
                    System.Reflection.AssemblyName name = System.Reflection.AssemblyName.GetAssemblyName(file);
                    Add(new AssemblyName { Name = name.Name, DisplayName = name.FullName });
                }
                catch (BadImageFormatException)
                {
                }
            }
        }
    }
}
