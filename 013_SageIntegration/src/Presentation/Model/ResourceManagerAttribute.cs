/*
 * Associates a Type with a class. The Type is held unchanged and read back through the Type
 * property, and a class may carry several.
 */
namespace Sage.Integration.Presentation.Model
{
    using System;

    // 
    // Summary:
    // This attribute class is used to assign a resource manager to a class.
    // Attributes:
    //     [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple=true)]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
    public class ResourceManagerAttribute : Attribute 
    {
        Type _oType;

        /// <summary>
        /// A null type is stored as given.
        /// </summary>
        public ResourceManagerAttribute(Type type)
        {
            _oType = type;
        }

        public Type Type
        {
            get { return _oType; }
        }
    }
}
