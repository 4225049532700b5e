/*
 * Shorthand for a request target fixed to PUT, with an optional path and template. Any value left
 * out stays an empty string, as in the base class.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class PutRequestTargetAttribute : RequestTargetAttribute
    {
        public PutRequestTargetAttribute()
            : base(RequestVerb.PUT)
        {
        }

        public PutRequestTargetAttribute(string path)
            : base(RequestVerb.PUT, path)
        {
        }

        public PutRequestTargetAttribute(string path, string template)
            : base(RequestVerb.PUT, path, template)
        {
        }
    }
}
