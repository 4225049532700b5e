/*
 * Finds and loads assemblies into an AppDomain from a type name, an AssemblyName, a partial name
 * or a file path, and caches the results for each domain. A null domain means the current one.
 * Each public method locks the shared _oAppDomains dictionary. The lookups chain:
 * LoadAssemblyFromType falls back to LoadAssemblyFromPartialName, which falls back to
 * LoadAssemblyFromFile, and each one re-enters the same lock on the same thread.
 * GetAppDomainAssemblies creates a domain's caches on first use and hooks DomainUnload so that
 * domain's entry is dropped when it unloads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection;

namespace Sage.Utilities
{
    public static class AssemblyHelper
    {
        /// <summary>
        /// Per-domain caches, also used as the lock for every public method and the unload handler;
        /// they are only read or written while that lock is held.
        /// </summary>
        static Dictionary<AppDomain, AppDomainAssemblies> _oAppDomains = new Dictionary<AppDomain, AppDomainAssemblies>();
        /// <summary>
        /// Created and refreshed once, on the first partial-name lookup that reaches the GAC
        /// search, then reused by later calls.
        /// </summary>
        static GacUtil _oGacUtil;

        /// <summary>
        /// Resolves the assembly that defines the named type. It tries Type.GetType, then the name
        /// cache, then a scan of the domain's loaded assemblies, and finally
        /// LoadAssemblyFromPartialName. It returns null if all of these fail, and a hit from the
        /// last two steps is cached under the type name.
        /// </summary>
        public static Assembly LoadAssemblyFromType(AppDomain appDomain, string name)
        {
            lock (_oAppDomains)
            {
                Type Type;
                Assembly oAssembly;

                if (appDomain == null) appDomain = AppDomain.CurrentDomain;

                // First try fetching from the potentially existing type from the appdomain
                try
                {
                    // Type.GetType resolves against the calling assembly and the core library (or
                    // the assembly named in an assembly-qualified name), not against appDomain.
                    // Any exception is treated as not found.
                    Type = Type.GetType(name);
                }
                catch
                {
                    Type = null;
                }
                if (Type != null) return Type.Assembly;

                // Get from name cache
                AppDomainAssemblies oAppDomainAssemblies = GetAppDomainAssemblies(appDomain);
                oAssembly = null;
                if (oAppDomainAssemblies.FullNameToAssembly.TryGetValue(name, out oAssembly)) return oAssembly;

                // Search all assemblies in the AppDomain till we find a match
                Assembly[] aAssemblies = appDomain.GetAssemblies();
                for (int i = 0; i < aAssemblies.Length; i++)
                {
                    Assembly oCandidate = aAssemblies[i];
                    // The first assembly in load order that defines the type wins.
                    if (oCandidate.GetType(name) != null)
                    {
                        oAssembly = oCandidate;
                        break;
                    }
                }
                // The type name is passed as the partial name, so its namespace prefixes get tried
                // as assembly and file names.
                if (oAssembly == null) oAssembly = LoadAssemblyFromPartialName(appDomain, name);
                if (oAssembly != null) oAppDomainAssemblies.FullNameToAssembly[name] = oAssembly;

                return oAssembly;
            }
        }

        /// <summary>
        /// Loads by AssemblyName and caches the result under its FullName and the loaded file's
        /// Location. Any load failure returns null and is not cached, so the next call tries again.
        /// A null assemblyName throws at the FullName lookup, which is outside the try.
        /// </summary>
        public static Assembly LoadAssemblyFromName(AppDomain appDomain, AssemblyName assemblyName)
        {
            lock (_oAppDomains)
            {
                if (appDomain == null) appDomain = AppDomain.CurrentDomain;

                AppDomainAssemblies oAppDomainAssemblies = GetAppDomainAssemblies(appDomain);

                Assembly oAssembly = null;
                if (oAppDomainAssemblies.FullNameToAssembly.TryGetValue(assemblyName.FullName, out oAssembly)) return oAssembly;

                try
                {
                    oAssembly = appDomain.Load(assemblyName);
                }
                catch
                {
                    oAssembly = null;
                }

                if (oAssembly != null)
                {
                    oAppDomainAssemblies.FullNameToAssembly[assemblyName.FullName] = oAssembly;
                    oAppDomainAssemblies.FilenameToAssembly[oAssembly.Location] = oAssembly;
                }

                return oAssembly;
            }
        }

        /// <summary>
        /// Accepts either a display name containing a comma, which goes straight to appDomain.Load,
        /// or a dotted name. A dotted name is trimmed one segment at a time, checking the GAC list
        /// and then a matching .dll at each step.
        /// </summary>
        public static Assembly LoadAssemblyFromPartialName(AppDomain appDomain, string name)
        {
            lock (_oAppDomains)
            {
                if (appDomain == null) appDomain = AppDomain.CurrentDomain;

                AppDomainAssemblies oAppDomainAssemblies = GetAppDomainAssemblies(appDomain);

                Assembly oAssembly = null;
                if (oAppDomainAssemblies.FullNameToAssembly.TryGetValue(name, out oAssembly)) return oAssembly;

                if (name.Contains(","))
                {
                    try
                    {
                        oAssembly = appDomain.Load(name);
                    }
                    catch
                    {
                        oAssembly = null;
                    }
                    if (oAssembly != null) oAppDomainAssemblies.FullNameToAssembly[name] = oAssembly;
                    return oAssembly;
                }

                string sName = name;
                // Example: for "A.B.C" the loop tries "A.B.C", then "A.B", then "A", and stops
                // once no dot remains.
                while (true)
                {
                    if (_oGacUtil == null)
                    {
                        _oGacUtil = new GacUtil();
                        _oGacUtil.Refresh();
                    }

                    // Try GAC first
                    foreach (GacUtil.AssemblyName oAssemblyName in _oGacUtil)
                        if (oAssemblyName.Name == sName || oAssemblyName.DisplayName == sName)
                        {
                            // A GAC match returns at once, without checking that the type exists
                            // in it and without caching; a Load exception here is not caught.
                            oAssembly = appDomain.Load(oAssemblyName.DisplayName);
                            if (oAssembly != null) return oAssembly;
                        }

                    // Search in folder structure for file "XYZ.dll" and try to load type from that assembly
                    oAssembly = LoadAssemblyFromFile(appDomain, sName + ".dll");
                    // The file is kept only if it defines a type with the full original name, not
                    // the trimmed sName.
                    if (oAssembly != null && oAssembly.GetType(name) != null)
                    {
                        oAppDomainAssemblies.FullNameToAssembly[name] = oAssembly;
                        oAppDomainAssemblies.FilenameToAssembly[oAssembly.Location] = oAssembly;
                        return oAssembly;
                    }

                    int nLastIndexOf = sName.LastIndexOf('.');
                    if (nLastIndexOf == -1) break;
                    sName = sName.Substring(0, nLastIndexOf);
                }

                return null;
            }
        }

        /// <summary>
        /// Tries the path's own folder when it has one, then the executing assembly's folder, then
        /// appDomain.BaseDirectory. A file that exists but fails to load, for example an unmanaged
        /// DLL rejected by GetAssemblyName, is skipped. The method returns null if no folder yields
        /// an assembly.
        /// </summary>
        public static Assembly LoadAssemblyFromFile(AppDomain appDomain, string filename)
        {
            lock (_oAppDomains)
            {
                if (appDomain == null) appDomain = AppDomain.CurrentDomain;

                AppDomainAssemblies oAppDomainAssemblies = GetAppDomainAssemblies(appDomain);

                Assembly oAssembly = null;
                AssemblyResolver assemblyResolver = null;
                try
                {
                    // Get from filename cache
                    if (oAppDomainAssemblies.FilenameToAssembly.TryGetValue(filename, out oAssembly)) return oAssembly;

                    // Try to load it with all possible folders
                    string[] aFolders = new string[] 
                    {
                        null,
                        System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        appDomain.BaseDirectory
                    };

                    // Load folder from file and resolve assemblies loaded in thi sfolder as well.
                    if (System.IO.Path.GetDirectoryName(filename) != String.Empty)
                    {
                        // Only the file name is kept for combining below. A bare file name leaves
                        // slot 0 null, which the loop skips, so the working directory is never
                        // searched.
                        aFolders[0] = System.IO.Path.GetDirectoryName(filename);
                        filename = System.IO.Path.GetFileName(filename);

                        // Registered before loading so that dependencies in the same folder
                        // resolve during Load.
                        assemblyResolver = new AssemblyResolver(appDomain, aFolders[0]);
                    }

                    foreach (string sFolder in aFolders)
                    {
                        if (sFolder == null) continue;

                        string sPath = sFolder == null ? filename : System.IO.Path.Combine(sFolder, filename);
                        if (!System.IO.File.Exists(sPath)) continue;

                        // Ok, file has been found, try to load it and return it if loaded
                        try
                        {
                            AssemblyName oAssemblyName = AssemblyName.GetAssemblyName(sPath); // handle unmanaged DLL's assemblies !!!
                            oAssembly = appDomain.Load(oAssemblyName);

                            oAppDomainAssemblies.FullNameToAssembly[oAssembly.FullName] = oAssembly;
                            // The filename cache is keyed by the combined path, so the early
                            // lookup hits only when a caller passes that same full path, compared
                            // case-insensitively.
                            oAppDomainAssemblies.FilenameToAssembly[sPath] = oAssembly;

                            // The resolver stays registered, so dependencies in the same folder
                            // still resolve when the assembly's types are loaded later.
                            assemblyResolver = null;
                            return oAssembly;
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    // Disposes only a resolver created by this call whose load did not succeed.
                    if (assemblyResolver != null) assemblyResolver.Dispose();
                }

                return oAssembly;
            }
        }

        /// <summary>
        /// Holds a domain's two case-insensitive caches: one maps assembly or type names to
        /// assemblies, the other maps file paths to assemblies.
        /// </summary>
        class AppDomainAssemblies
        {
            public Dictionary<string, Assembly> FullNameToAssembly;
            public Dictionary<string, Assembly> FilenameToAssembly;

            public AppDomainAssemblies()
            {
                FullNameToAssembly = new Dictionary<string, Assembly>(StringComparer.InvariantCultureIgnoreCase);
                FilenameToAssembly = new Dictionary<string, Assembly>(StringComparer.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Callers must already hold the _oAppDomains lock. Subscribing only when the entry is
        /// created means each domain is hooked once.
        /// </summary>
        private static AppDomainAssemblies GetAppDomainAssemblies(AppDomain appDomain)
        {
            AppDomainAssemblies oAppDomainAssemblies;
            if (_oAppDomains.TryGetValue(appDomain, out oAppDomainAssemblies)) return oAppDomainAssemblies;

            // Hook up event
            appDomain.DomainUnload += new EventHandler(appDomain_DomainUnload);

            oAppDomainAssemblies = new AppDomainAssemblies();
            _oAppDomains[appDomain] = oAppDomainAssemblies;

            return oAppDomainAssemblies;
        }

        static void appDomain_DomainUnload(object sender, EventArgs e)
        {
            lock (_oAppDomains)
            {
                // Unhook event and, remove app domain from dictionary
                AppDomain oAppDomain = sender as AppDomain;
                if (oAppDomain != null && _oAppDomains.ContainsKey(oAppDomain))
                {
                    // Removing a newly created delegate works because delegates to the same static
                    // method compare equal.
                    oAppDomain.DomainUnload -= new EventHandler(appDomain_DomainUnload);

                    _oAppDomains.Remove(oAppDomain);
                }
            }
        }

    }
}
