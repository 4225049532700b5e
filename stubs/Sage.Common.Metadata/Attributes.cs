// Stand-in for the outside metadata library's SME attributes (Sage.Common.Metadata). An attribute
// put on a property is also the metadata object handed out for it (ISMEProperty); properties
// without one get an instance chosen from their CLR type (see TypeInfoHelper).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Sage.Common.Metadata.Model;

namespace Sage.Common.Metadata
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public abstract class SMEPropertyAttribute : Attribute, ISMEProperty
    {
        protected SMEPropertyAttribute(string dataType)
        {
            DataType = dataType;
        }

        public string Name { get; set; }
        public string Label { get; set; }
        public string DataType { get; set; }
        public int Precedence { get; set; }
        public int AverageLength { get; set; }
        public bool CanSort { get; set; }
        public bool CanFilter { get; set; }
        public bool CanGroup { get; set; }
        public bool IsIdentifier { get; set; }
        public bool IsUniqueKey { get; set; }

        public virtual string Format(object value, CultureInfo culture)
        {
            if (value == null)
                return String.Empty;
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, culture) : value.ToString();
        }
    }

    public class SMEBoolPropertyAttribute : SMEPropertyAttribute { public SMEBoolPropertyAttribute() : base("boolean") { } }
    public class SMEBytePropertyAttribute : SMEPropertyAttribute { public SMEBytePropertyAttribute() : base("unsignedByte") { } }
    public class SMECurrencyPropertyAttribute : SMEPropertyAttribute { public SMECurrencyPropertyAttribute() : base("decimal") { } }
    public class SMEDecimalPropertyAttribute : SMEPropertyAttribute { public SMEDecimalPropertyAttribute() : base("decimal") { } }
    public class SMEFloatPropertyAttribute : SMEPropertyAttribute { public SMEFloatPropertyAttribute() : base("double") { } }
    public class SMEGuidPropertyAttribute : SMEPropertyAttribute { public SMEGuidPropertyAttribute() : base("string") { } }
    public class SMEIntegerPropertyAttribute : SMEPropertyAttribute { public SMEIntegerPropertyAttribute() : base("int") { } }
    public class SMELongPropertyAttribute : SMEPropertyAttribute { public SMELongPropertyAttribute() : base("long") { } }
    public class SMEShortPropertyAttribute : SMEPropertyAttribute { public SMEShortPropertyAttribute() : base("short") { } }
    public class SMEStringPropertyAttribute : SMEPropertyAttribute { public SMEStringPropertyAttribute() : base("string") { } }
    public class SMEUriPropertyAttribute : SMEPropertyAttribute, ISMEUriProperty { public SMEUriPropertyAttribute() : base("anyURI") { } }

    public class SMEDatePropertyAttribute : SMEPropertyAttribute
    {
        public SMEDatePropertyAttribute() : base("date") { }
        public override string Format(object value, CultureInfo culture)
        {
            return value is DateTime ? ((DateTime)value).ToString("d", culture) : base.Format(value, culture);
        }
    }

    public class SMEDateTimePropertyAttribute : SMEPropertyAttribute { public SMEDateTimePropertyAttribute() : base("dateTime") { } }

    public class SMETimePropertyAttribute : SMEPropertyAttribute
    {
        public SMETimePropertyAttribute() : base("time") { }
        public override string Format(object value, CultureInfo culture)
        {
            return value is DateTime ? ((DateTime)value).ToString("T", culture) : base.Format(value, culture);
        }
    }

    /// <summary>
    /// An object valued property, or a whole resource type. Its properties are read on first use
    /// (from reflection or from a schema), so types that refer to themselves stay finite.
    /// </summary>
    public class SMEObjectPropertyAttribute : SMEPropertyAttribute, ISMERuntimeObjectProperty
    {
        private ISMEProperty[] _oProperties;
        private XmlNamespaceManager _oNamespaces;
        internal Func<ISMEProperty[]> Loader;

        public SMEObjectPropertyAttribute() : base(null) { }

        public string TypeName { get; set; }
        public string Namespace { get; set; }
        public SMERelationshipPropertyAttribute RelationshipInformation { get; set; }
        public SMEResourceAttribute ResourceInformation { get; set; }

        public XmlNamespaceManager Namespaces
        {
            get { return _oNamespaces ?? (_oNamespaces = new XmlNamespaceManager(new NameTable())); }
            internal set { _oNamespaces = value; }
        }

        public ISMEProperty[] Properties
        {
            get
            {
                if (_oProperties == null)
                {
                    _oProperties = new ISMEProperty[0];
                    if (Loader != null)
                        _oProperties = Loader();
                }
                return _oProperties;
            }
            set { _oProperties = value; }
        }

        public ISMEProperty this[string name]
        {
            get
            {
                foreach (ISMEProperty property in Properties)
                    if (String.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                        return property;
                return null;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public class SMERelationshipPropertyAttribute : Attribute
    {
        public bool IsCollection { get; set; }
        public bool IncludeByDefault { get; set; }
        public RelationshipType Relationship { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, Inherited = true)]
    public class SMEResourceAttribute : Attribute
    {
        public string PluralName { get; set; }
    }
}
