/*
 * Gives a class a request path and template, with an optional schema type that can be set only as
 * a named argument. A class may carry only one.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    [AttributeUsage(AttributeTargets.Class)]
    public class RequestPathAttribute : System.Attribute
    {
        string _strPath;
        string _strTemplate;
        Type _oSchemaType;

        /// <summary>
        /// The template defaults to an empty string.
        /// </summary>
        public RequestPathAttribute(string path)
            : this(path, string.Empty)
        {
        }

        public RequestPathAttribute(string path, string template)
        {
            _strPath = path;
            _strTemplate = template;
        }

        public string Path
        {
            get { return _strPath; }
        }

        public string Template
        {
            get { return _strTemplate; }
        }

        /// <summary>
        /// Stays null unless it is supplied as a named argument, because no constructor sets it.
        /// </summary>
        public Type SchemaType
        {
            get { return _oSchemaType; }
            set { _oSchemaType = value; }
        }
    }
}
