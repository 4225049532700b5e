/*
 * Records which HTTP verb, path and template a method answers; AllowMultiple lets one method
 * answer several routes. Every constructor funnels into the three-argument one, which defaults to
 * GET with an empty path and template.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    // 
    // Summary:
    // Marks a method as the target of a request with a given verb, path and template.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RequestTargetAttribute : Attribute
    {
        RequestVerb _eVerb;
        string _strPath;
        string _strTemplate;

        public RequestTargetAttribute()
            : this(RequestVerb.GET)
        {
        }

        public RequestTargetAttribute(RequestVerb verb)
            : this(verb, string.Empty)
        {
        }

        public RequestTargetAttribute(string path)
            : this(RequestVerb.GET, path)
        {
        }

        public RequestTargetAttribute(RequestVerb verb, string path)
            : this(verb, path, string.Empty)
        {
        }

        /// <summary>
        /// Example: [RequestTarget("customers")] yields verb GET, path "customers" and an empty
        /// template.
        /// </summary>
        public RequestTargetAttribute(RequestVerb verb, string path, string template)
        {
            _strPath = path;
            _eVerb = verb;
            _strTemplate = template;
        }

        /// <summary>
        /// The properties are read-only, so values can only come through constructor arguments.
        /// </summary>
        public RequestVerb Verb
        {
            get { return _eVerb; }
        }

        public string Path
        {
            get { return _strPath; }
        }

        public string Template
        {
            get { return _strTemplate; }
        }
    }
}
