/*
 * Shorthand for a request target fixed to GET, with an optional path and template. Any value left
 * out stays an empty string, as in the base class.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class GetRequestTargetAttribute : RequestTargetAttribute
    {
        public GetRequestTargetAttribute()
            : base(RequestVerb.GET)
        {
        }

        public GetRequestTargetAttribute(string path)
            : base(RequestVerb.GET, path)
        {
        }

        public GetRequestTargetAttribute(string path, string template)
            : base(RequestVerb.GET, path, template)
        {
        }
    }
}
