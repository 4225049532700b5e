/*
 * Hooks an AssemblyResolve handler that looks for a missing assembly as <simple name>.dll in a
 * fixed folder list. When the target domain is not the current one, the handler object is created
 * inside that domain through remoting so that it hooks that domain's event. Found files are loaded
 * through AssemblyHelper.LoadAssemblyFromFile, which registers a further resolver for the file's
 * folder when the load succeeds. Dispose unhooks the handler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Runtime.Remoting;

namespace Sage.Utilities
{
    /// <summary>
    /// Helper class that resolves assemblies recursively by first looking
    /// into a specified resolver folder. Assemblies are searched for
    /// on folder names (no extensions) and each folder is searched for
    /// assemblies that match (exact match). No wildcards are supported.
    /// 
    /// The class attaches itself to the AppDomain's AssemblyResolve
    /// event and then takes over from there. Assemblies that resolve
    /// are also search further and recursively so that deep assembly
    /// searching works as well.
    /// </summary>
    public class AssemblyResolver : IDisposable
    {
        AssemblyResolverWorker _oWorker;
        AppDomain _oAppDomain;

        public AssemblyResolver(string folder)
            : this(AppDomain.CurrentDomain, new string[] { folder })
        {
        }

        public AssemblyResolver(AppDomain appDomain, string folder) : this(appDomain, new string[] { folder })
        {
        }

        /// <summary>
        /// Example: {"Plugins", null} becomes {"Plugins", BaseDirectory}. Empty entries and copies
        /// of the base directory are dropped, so it is searched once and last. This is always the
        /// current domain's base directory, even when appDomain is another domain.
        /// </summary>
        public AssemblyResolver(AppDomain appDomain, string[] folders)
        {
            List<string> lstFolders = new List<string>();
            foreach (string folder in folders)
            {
                if (string.IsNullOrEmpty(folder)) continue;
                if (folder == AppDomain.CurrentDomain.BaseDirectory) continue;

                lstFolders.Add(folder);
            }
            lstFolders.Add(AppDomain.CurrentDomain.BaseDirectory);

            _oAppDomain = appDomain;
            if (_oAppDomain == null || _oAppDomain == AppDomain.CurrentDomain) 
                _oWorker = new AssemblyResolverWorker(lstFolders.ToArray());
            else
            {
                Type type = typeof(AssemblyResolverWorker);
                // Built with the parameterless constructor inside appDomain and returned as a
                // proxy. Initialise then runs there, so AppDomain.CurrentDomain is the target
                // domain.
                _oWorker = (AssemblyResolverWorker)appDomain.CreateInstanceFromAndUnwrap(type.Assembly.Location, type.FullName);
                _oWorker.Initialise(lstFolders.ToArray());
            }
        }

        /// <summary>
        /// A second call does nothing because the worker is cleared after the first.
        /// </summary>
        public void Dispose()
        {
            if (_oWorker != null)
            {
                _oWorker.Dispose();
                _oWorker = null;
            }
        }

        internal class AssemblyResolverWorker : MarshalByRefObject, IDisposable
        {
            string[] _strFolders;

            public AssemblyResolverWorker(string[] folders)
            {
                Initialise(folders);
            }

            public AssemblyResolverWorker()
            {
            }

            internal void Initialise(string[] folders)
            {
                _strFolders = folders;
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
            }

            public override object InitializeLifetimeService()
            {
                // A null lease keeps the remoting proxy from expiring while the resolver holds it.
                return null;
            }

            private Assembly AssemblyResolve(object sender, ResolveEventArgs args)
            {
                string strName = args.Name;
                string strAssemblyName = strName.Split(',')[0];

                Assembly assembly = null;
                foreach (string strFolder in _strFolders)
                {
                    assembly = LoadAssembly(strAssemblyName, strFolder);
                    if (assembly != null) break;
                }

                return assembly;
            }

            Assembly LoadAssembly(string name, string folder)
            {
                string strPath = Path.Combine(folder, name) + ".dll";
                try
                {
                    if (File.Exists(strPath))
                    {
                        AssemblyName assemblyName = AssemblyName.GetAssemblyName(strPath);

                        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                            if (assembly.FullName == assemblyName.FullName) return assembly;

                        return AssemblyHelper.LoadAssemblyFromFile(AppDomain.CurrentDomain, strPath);
                    }
                }
                catch
                {
                }

                // Any error reading or loading the file gives null, so the next folder is tried.
                return null;
            }

            public void Dispose()
            {
                AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolve;
            }
        }
    }
}
