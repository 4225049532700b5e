/*
 * Routes a method to the fixed "$updates" path with GET. Each method may carry only one.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    // 
    // Summary:
    // This attribute class is used to register an updates feed.
    // Number of attributes allowed is 1
    [AttributeUsage(AttributeTargets.Method, AllowMultiple=false)]
    public class UpdatesTargetAttribute : GetRequestTargetAttribute
    {
        public const string UpdatesPath = "$updates";

        /// <summary>
        /// Takes no arguments, so the path cannot be changed.
        /// </summary>
        public UpdatesTargetAttribute()
            : base(UpdatesPath)
        {
        }
    }
}
