/*
 * Attaches a presentation schema, given by resource, name and kind, to a class or a property;
 * several may be stacked. Every constructor chains into the three-argument one, with Content as
 * the default kind.
 */
namespace Sage.Integration.Presentation.Model
{
    using  System;
 
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple=true)]
    public class PresentationSchemaAttribute : Attribute
    {
        string _strResource;
        string _strName;
        PresentationSchemaType _eType;

        public PresentationSchemaAttribute()
            : this(PresentationSchemaType.Content)
        {
        }

        /// <summary>
        /// Leaves both the resource and the name null.
        /// </summary>
        public PresentationSchemaAttribute(PresentationSchemaType type)
            : this(null, null, type)
        {
        }

        public PresentationSchemaAttribute(string resource, string name)
            : this(resource, name, PresentationSchemaType.Content)
        {
        }

        /// <summary>
        /// Unlike the constructors that take no name, this one sets the name to an empty string
        /// rather than null, so code that reads it should handle both.
        /// </summary>
        public PresentationSchemaAttribute(string resource, PresentationSchemaType type)
            : this(resource, string.Empty, type)
        {
        }

        public PresentationSchemaAttribute(string resource, string name, PresentationSchemaType type)
        {
            _strResource = resource;
            _strName = name;
            _eType = type;
        }

        public string Resource
        {
            get { return _strResource; }
        }

        public string Name
        {
            get { return _strName; }
        }

        public PresentationSchemaType Type
        {
            get { return _eType; }
        }
    }
}
