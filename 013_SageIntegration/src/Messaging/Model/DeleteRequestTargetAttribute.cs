/*
 * Shorthand for a request target fixed to DELETE, with an optional path and template. Any value
 * left out stays an empty string, as in the base class.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class DeleteRequestTargetAttribute : RequestTargetAttribute
    {
        public DeleteRequestTargetAttribute()
            : base(RequestVerb.DELETE)
        {
        }

        public DeleteRequestTargetAttribute(string path)
            : base(RequestVerb.DELETE, path)
        {
        }

        public DeleteRequestTargetAttribute(string path, string template)
            : base(RequestVerb.DELETE, path, template)
        {
        }
    }
}
