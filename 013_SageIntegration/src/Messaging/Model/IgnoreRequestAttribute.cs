/*
 * A marker with no data: its presence on a class is the whole signal.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;

    // 
    // Summary:
    // Add to the contract to mark it as an unsupported request.
 
    [AttributeUsage(AttributeTargets.Class)]
    public class IgnoreRequestAttribute : Attribute
    {
         public IgnoreRequestAttribute()
         {
         }
     }
}
