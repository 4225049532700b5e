/*
 * Marks a class as carrying one or more embedded manifest resources to be served as virtual files.
 * EmbeddedResourceVirtualPathProvider maps each attribute to a path under its base path, and uses
 * Resource as that path when Path is empty.
 */
using System;

namespace Sage.Common.Hosting
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class EmbeddedResourceAttribute : Attribute
    {
        private string _strPath;
        private string _strResource;

        public EmbeddedResourceAttribute(string resource)
            : this(null, resource)
        {
        }

        public EmbeddedResourceAttribute(string path, string resource)
        {
            _strPath = path;
            _strResource = resource;
        }

        public string Path
        {
            get { return _strPath; }
            set { _strPath = value; }
        }

        public string Resource
        {
            get { return _strResource; }
            set { _strResource = value; }
        }
    }
}
