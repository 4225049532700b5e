/*
 * Routes a method to the fixed "$endPoints" path with GET. Each method may carry only one.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    // 
    // Summary:
    // This attribute class is used to register an endpoint feed equivalent.
    // Number of attributes allowed is 1
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class EndPointsAttribute : GetRequestTargetAttribute
    {
        /// <summary>
        /// Kept as a public constant so other code can use the same literal path.
        /// </summary>
        public const string EndPointsPath = "$endPoints";

        public EndPointsAttribute()
            : base(EndPointsPath)
        {
        }
    }
}
