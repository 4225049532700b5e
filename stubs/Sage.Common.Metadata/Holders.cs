// Stand-in for the outside object store's metadata holders (Sage.ObjectStore.Metadata): one
// TypeHolder per type of a hierarchy, holding the properties that type declares.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Sage.Common.Metadata;
using Sage.Common.Metadata.Model;

namespace Sage.ObjectStore.Metadata
{
    public class TypeHolder : IEnumerable<PropertyHolder>
    {
        private readonly List<PropertyHolder> _oProperties = new List<PropertyHolder>();

        internal TypeHolder(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }

        public ISMERuntimeObjectProperty Metadata
        {
            get { return MetadataManager.GetMetadata(Type); }
        }

        internal List<PropertyHolder> Properties
        {
            get { return _oProperties; }
        }

        public IEnumerator<PropertyHolder> GetEnumerator()
        {
            return _oProperties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class PropertyHolder
    {
        /// <summary>The metadata of the property.</summary>
        public ISMEProperty Property { get; internal set; }
        /// <summary>Declared again in a type further down the hierarchy.</summary>
        public bool IsOverriden { get; internal set; }
        /// <summary>A public readable property without index that is not excluded from XML.</summary>
        public abstract bool IsValid { get; }
        public abstract Type PropertyType { get; }
        /// <summary>The CLR namespace of the declaring type.</summary>
        public abstract string Namespace { get; }

        public string Name
        {
            get { return Property.Name; }
        }

        public int Precedence
        {
            get { return Property.Precedence; }
        }
    }

    public class ReflectionPropertyHolder : PropertyHolder
    {
        internal ReflectionPropertyHolder(PropertyInfo propertyInfo)
        {
            PropertyInfo = propertyInfo;
        }

        public PropertyInfo PropertyInfo { get; private set; }

        public override Type PropertyType
        {
            get { return PropertyInfo.PropertyType; }
        }

        public override string Namespace
        {
            get { return PropertyInfo.DeclaringType.Namespace; }
        }

        public override bool IsValid
        {
            get
            {
                return PropertyInfo.GetGetMethod() != null && PropertyInfo.GetIndexParameters().Length == 0
                    && !PropertyInfo.IsDefined(typeof(System.Xml.Serialization.XmlIgnoreAttribute), true);
            }
        }
    }
}
