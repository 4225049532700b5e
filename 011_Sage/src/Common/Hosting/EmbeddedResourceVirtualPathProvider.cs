/*
 * Serves manifest resources from loaded assemblies to ASP.NET as virtual files, sitting in front
 * of the previous provider in the chain. AddAssembly scans the types of an assembly, or of every
 * DLL in a folder, for EmbeddedResourceAttribute. It records each resulting virtual path and its
 * parent directory in two case-insensitive tables. FileExists, DirectoryExists, GetFile and
 * GetCacheDependency answer from those tables first and defer to the base provider otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Caching;
using System.Web.Hosting;
using Sage.Utilities;

namespace Sage.Common.Hosting
{
    public class EmbeddedResourceVirtualPathProvider : VirtualPathProvider
    {
        /// <summary>
        /// Virtual file whose content is read on demand from one named manifest resource. The
        /// assembly is kept so that GetCacheDependency can watch the file it was loaded from.
        /// </summary>
        class EmbeddedResource : VirtualFile
        {
            string _strResource;
            Assembly _oAssembly;

            public EmbeddedResource(Assembly assembly, string path, string resource)
                : base(path)
            {
                _oAssembly = assembly;
                _strResource = resource;
            }

            public string Resource
            {
                get { return _strResource; }
            }

            public Assembly Assembly
            {
                get { return _oAssembly; }
            }

            /// <summary>
            /// Each call returns a new stream from the manifest, and the caller disposes it. It is
            /// null when the assembly has no resource of that name.
            /// </summary>
            public override Stream Open()
            {
                return _oAssembly.GetManifestResourceStream(_strResource);
            }
        }

        /// <summary>
        /// Keys use forward slashes and are compared ignoring case. A later registration of the
        /// same path replaces the earlier one; the directory table stores only the presence of a
        /// key.
        /// </summary>
        private Dictionary<string, EmbeddedResource> _oPathToPage;
        private Dictionary<string, bool> _oDirectories;

        public EmbeddedResourceVirtualPathProvider()
        {
            _oPathToPage = new Dictionary<string, EmbeddedResource>(StringComparer.InvariantCultureIgnoreCase);
            _oDirectories = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Loads each file in the folder whose extension is .dll, compared ignoring case, and
        /// registers its resources. A missing folder does nothing, and any file that fails to load
        /// or scan is skipped.
        /// </summary>
        public void AddAssembly(string path, string basePath)
        {
            if (Directory.Exists(path))
            {
                string[] dlls = Directory.GetFiles(path);
                foreach (string dll in dlls)
                {
                    if (string.Compare(Path.GetExtension(dll), ".dll", true) != 0)
                        continue;
                    try
                    {
                        Assembly assembly = AssemblyHelper.LoadAssemblyFromFile(null, dll);
                        if (assembly != null)
                            AddAssembly(assembly, basePath);
                    }
                    catch
                    {
                        // Just ignore it
                    }
                }
            }
        }
        public void AddAssembly(Assembly assembly, string basePath)
        {
            Type[] types = assembly.GetTypes();
            foreach (Type type in types)
            {
                object[] attributes = type.GetCustomAttributes(typeof(EmbeddedResourceAttribute), true);
                foreach (EmbeddedResourceAttribute attribute in attributes)
                {
                    // Example: basePath "~/res" and an attribute with only Resource "Site.css"
                    // give the key "~/res/Site.css" and the directory "~/res". An absolute
                    // attribute Path makes Path.Combine drop basePath.
                    string path = Path.Combine(basePath, string.IsNullOrEmpty(attribute.Path) ? attribute.Resource : attribute.Path);
                    EmbeddedResource resource = new EmbeddedResource(assembly, path , attribute.Resource);

                    // Path.Combine inserts backslashes, and they are turned into forward slashes
                    // so that keys match the virtual paths ASP.NET passes in.
                    _oPathToPage[path.Replace("\\", "/")] = resource;
                    _oDirectories[Path.GetDirectoryName(path).Replace("\\", "/")] = true;
                }
            }
        }

        protected override void Initialize()
        {
            base.Initialize();
        }

        public override bool FileExists(string virtualPath)
        {
            if (_oPathToPage.ContainsKey(virtualPath))
                return true;
            return base.FileExists(virtualPath);
        }

        public override bool DirectoryExists(string virtualDir)
        {
            if (_oDirectories.ContainsKey(virtualDir))
                return true;
            return base.DirectoryExists(virtualDir);
        }

        public override VirtualFile GetFile(string virtualPath)
        {
            EmbeddedResource resource;

            if (!_oPathToPage.TryGetValue(virtualPath, out resource))
                return base.GetFile(virtualPath);
            return resource;
        }

        /// <summary>
        /// For an embedded file, the cache entry depends on the assembly's file on disk, so
        /// replacing that DLL invalidates what was cached from the resource.
        /// </summary>
        public override CacheDependency GetCacheDependency(string virtualPath, System.Collections.IEnumerable virtualPathDependencies, DateTime utcStart)
        {
            if (_oPathToPage.ContainsKey(virtualPath))
                return new CacheDependency(_oPathToPage[virtualPath].Assembly.Location, utcStart);
            return base.GetCacheDependency(virtualPath, virtualPathDependencies, utcStart);
        }
    }
}
