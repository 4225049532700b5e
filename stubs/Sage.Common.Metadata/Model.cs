// Stand-in for the outside metadata library's model (Sage.Common.Metadata.Model): the property
// metadata interfaces and enums that the integration parts read.
using System;
using System.Globalization;
using System.Xml;

namespace Sage.Common.Metadata.Model
{
    /// <summary>Metadata of one property (or of a resource type, see ISMERuntimeObjectProperty).</summary>
    public interface ISMEProperty
    {
        string Name { get; }
        string Label { get; }
        string DataType { get; }
        int Precedence { get; }
        int AverageLength { get; }
        bool CanSort { get; }
        bool CanFilter { get; }
        bool CanGroup { get; }
        bool IsIdentifier { get; }
        bool IsUniqueKey { get; }
        string Format(object value, CultureInfo culture);
    }

    /// <summary>A property whose value is a URI.</summary>
    public interface ISMEUriProperty : ISMEProperty
    {
    }

    /// <summary>Metadata of an object (a resource type or a property holding one).</summary>
    public interface ISMERuntimeObjectProperty : ISMEProperty
    {
        ISMEProperty this[string name] { get; }
        ISMEProperty[] Properties { get; }
        string TypeName { get; }
        string Namespace { get; }
        XmlNamespaceManager Namespaces { get; }
        SMERelationshipPropertyAttribute RelationshipInformation { get; }
        SMEResourceAttribute ResourceInformation { get; }
    }

    public enum RelationshipType
    {
        Undefined,
        Parent,
        Child,
        Reference,
        Association
    }

    public enum SyncModesType
    {
        Synchronous,
        Asynchronous
    }
}
