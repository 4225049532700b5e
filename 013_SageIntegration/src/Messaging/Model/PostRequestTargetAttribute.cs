/*
 * Shorthand for a request target fixed to POST, with an optional path and template. Any value left
 * out stays an empty string, as in the base class.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class PostRequestTargetAttribute : RequestTargetAttribute
    {
        public PostRequestTargetAttribute()
            : base(RequestVerb.POST)
        {
        }

        public PostRequestTargetAttribute(string path)
            : base(RequestVerb.POST, path)
        {
        }

        public PostRequestTargetAttribute(string path, string template)
            : base(RequestVerb.POST, path, template)
        {
        }
    }
}
