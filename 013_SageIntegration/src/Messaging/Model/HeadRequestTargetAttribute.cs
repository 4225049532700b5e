/*
 * Shorthand for a request target fixed to HEAD, with an optional path and template. Any value left
 * out stays an empty string, as in the base class.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class HeadRequestTargetAttribute : RequestTargetAttribute
    {
        public HeadRequestTargetAttribute()
            : base(RequestVerb.HEAD)
        {
        }

        public HeadRequestTargetAttribute(string path)
            : base(RequestVerb.HEAD, path)
        {
        }

        public HeadRequestTargetAttribute(string path, string template)
            : base(RequestVerb.HEAD, path, template)
        {
        }
    }
}
