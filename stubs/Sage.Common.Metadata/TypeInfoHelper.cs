// Stand-in for the outside metadata library's TypeInfoHelper (Sage.Common.Metadata): maps between
// CLR types, XSD type names and the SME property attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Sage.ObjectStore.Metadata;

namespace Sage.Common.Metadata
{
    public static class TypeInfoHelper
    {
        private static readonly Dictionary<string, Type> _oXSDTypeToAttribute = new Dictionary<string, Type>
        {
            { "boolean", typeof(SMEBoolPropertyAttribute) }, { "unsignedByte", typeof(SMEBytePropertyAttribute) },
            { "byte", typeof(SMEBytePropertyAttribute) }, { "decimal", typeof(SMEDecimalPropertyAttribute) },
            { "double", typeof(SMEFloatPropertyAttribute) }, { "float", typeof(SMEFloatPropertyAttribute) },
            { "int", typeof(SMEIntegerPropertyAttribute) }, { "integer", typeof(SMEIntegerPropertyAttribute) },
            { "long", typeof(SMELongPropertyAttribute) }, { "short", typeof(SMEShortPropertyAttribute) },
            { "string", typeof(SMEStringPropertyAttribute) }, { "anyURI", typeof(SMEUriPropertyAttribute) },
            { "date", typeof(SMEDatePropertyAttribute) }, { "dateTime", typeof(SMEDateTimePropertyAttribute) },
            { "time", typeof(SMETimePropertyAttribute) },
        };

        private static readonly Dictionary<Type, Type> _oClrTypeToAttribute = new Dictionary<Type, Type>
        {
            { typeof(bool), typeof(SMEBoolPropertyAttribute) }, { typeof(byte), typeof(SMEBytePropertyAttribute) },
            { typeof(decimal), typeof(SMEDecimalPropertyAttribute) }, { typeof(double), typeof(SMEFloatPropertyAttribute) },
            { typeof(float), typeof(SMEFloatPropertyAttribute) }, { typeof(Guid), typeof(SMEGuidPropertyAttribute) },
            { typeof(int), typeof(SMEIntegerPropertyAttribute) }, { typeof(long), typeof(SMELongPropertyAttribute) },
            { typeof(short), typeof(SMEShortPropertyAttribute) }, { typeof(string), typeof(SMEStringPropertyAttribute) },
            { typeof(Uri), typeof(SMEUriPropertyAttribute) }, { typeof(DateTime), typeof(SMEDateTimePropertyAttribute) },
            { typeof(TimeSpan), typeof(SMETimePropertyAttribute) }, { typeof(char), typeof(SMEStringPropertyAttribute) },
        };

        /// <summary>The parameterless constructor of the attribute for an XSD type, or null.</summary>
        public static ConstructorInfo GetMetaDataConstructorFromXSDType(string xsdType)
        {
            Type type;
            if (xsdType == null || !_oXSDTypeToAttribute.TryGetValue(xsdType, out type))
                return null;
            return type.GetConstructor(Type.EmptyTypes);
        }

        /// <summary>The attribute type for a simple CLR type (enums count as strings), or null.</summary>
        internal static Type GetAttributeType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return typeof(SMEStringPropertyAttribute);
            Type attribute;
            return _oClrTypeToAttribute.TryGetValue(type, out attribute) ? attribute : null;
        }

        /// <summary>True for a null type or object, where a walk up the base types ends.</summary>
        public static bool IsEndBaseType(Type type)
        {
            return type == null || type == typeof(object);
        }

        public static bool IsCollectionType(PropertyHolder property)
        {
            return IsCollectionType(property.PropertyType);
        }

        internal static bool IsCollectionType(Type type)
        {
            return type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);
        }

        /// <summary>The item type of a collection: the array element or the single generic argument.</summary>
        internal static Type GetItemType(Type type)
        {
            if (type.IsArray)
                return type.GetElementType();
            for (Type t = type; !IsEndBaseType(t); t = t.BaseType)
                if (t.IsGenericType && t.GetGenericArguments().Length == 1)
                    return t.GetGenericArguments()[0];
            foreach (Type i in type.GetInterfaces())
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    return i.GetGenericArguments()[0];
            return typeof(object);
        }
    }
}
