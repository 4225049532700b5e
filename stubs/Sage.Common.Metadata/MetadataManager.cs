// Stand-in for the outside metadata library's MetadataManager (Sage.Common.Metadata): metadata of
// types read from their SME attributes and by reflection, metadata read from an XSD schema set,
// and the XSD of a type (SData style: element "name" of complexType "name--type", SME settings as
// sme:* attributes).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Sage.Common.Metadata.Model;
using Sage.ObjectStore.Metadata;

namespace Sage.Common.Metadata
{
    public static class MetadataManager
    {
        private const string SmeNamespace = "http://schemas.sage.com/sdata/sme/2007";

        public delegate void CacheChangedHandler(object sender, Type type);

        /// <summary>Raised with the type whose metadata changed.</summary>
        public static event CacheChangedHandler CacheChanged;

        private static readonly Dictionary<Type, ISMERuntimeObjectProperty> _oTypeToMetadata = new Dictionary<Type, ISMERuntimeObjectProperty>();
        private static readonly Dictionary<Type, TypeHolder[]> _oTypeToHolders = new Dictionary<Type, TypeHolder[]>();
        private static readonly XmlDocument _oDocument = new XmlDocument();

        #region Metadata from types

        public static ISMERuntimeObjectProperty GetMetadata(Type type)
        {
            lock (_oTypeToMetadata)
            {
                ISMERuntimeObjectProperty metadata;
                if (!_oTypeToMetadata.TryGetValue(type, out metadata))
                {
                    SMEObjectPropertyAttribute o = new SMEObjectPropertyAttribute();
                    XmlRootAttribute root = (XmlRootAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRootAttribute));
                    XmlTypeAttribute xmlType = (XmlTypeAttribute)Attribute.GetCustomAttribute(type, typeof(XmlTypeAttribute));
                    o.Name = root != null && !String.IsNullOrEmpty(root.ElementName) ? root.ElementName
                        : xmlType != null && !String.IsNullOrEmpty(xmlType.TypeName) ? xmlType.TypeName : type.Name.Split('`')[0];
                    o.Namespace = root != null && root.Namespace != null ? root.Namespace : xmlType != null ? xmlType.Namespace : null;
                    o.Label = o.Name;
                    o.TypeName = o.Name + "--type";
                    o.ResourceInformation = (SMEResourceAttribute)Attribute.GetCustomAttribute(type, typeof(SMEResourceAttribute), true);
                    o.Loader = delegate
                    {
                        List<ISMEProperty> properties = new List<ISMEProperty>();
                        foreach (TypeHolder holder in GetTypes(type))
                            foreach (PropertyHolder property in holder)
                                if (property.IsValid && !property.IsOverriden && !IsFrameworkNamespace(property.Namespace))
                                    properties.Add(property.Property);
                        return properties.ToArray();
                    };
                    _oTypeToMetadata[type] = metadata = o;
                }
                return metadata;
            }
        }

        /// <summary>Replaces the metadata of a type (null goes back to reflection).</summary>
        public static void SetMetadata(Type type, ISMERuntimeObjectProperty metadata)
        {
            lock (_oTypeToMetadata)
            {
                if (metadata == null)
                    _oTypeToMetadata.Remove(type);
                else
                    _oTypeToMetadata[type] = metadata;
            }
            CacheChangedHandler handler = CacheChanged;
            if (handler != null)
                handler(null, type);
        }

        /// <summary>The type and its base types (base first), each with the properties it declares.</summary>
        public static TypeHolder[] GetTypes(Type type)
        {
            lock (_oTypeToHolders)
            {
                TypeHolder[] holders;
                if (_oTypeToHolders.TryGetValue(type, out holders))
                    return holders;

                List<TypeHolder> list = new List<TypeHolder>();
                for (Type t = type; !TypeInfoHelper.IsEndBaseType(t); t = t.BaseType)
                    list.Insert(0, new TypeHolder(t));

                HashSet<string> declaredBelow = new HashSet<string>();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    List<string> names = new List<string>();
                    foreach (PropertyInfo info in list[i].Type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        ReflectionPropertyHolder holder = new ReflectionPropertyHolder(info);
                        holder.IsOverriden = declaredBelow.Contains(info.Name);
                        list[i].Properties.Add(holder);
                        names.Add(info.Name);
                    }
                    declaredBelow.UnionWith(names);
                }

                int position = 0;
                foreach (TypeHolder holder in list)
                    foreach (PropertyHolder property in holder)
                        property.Property = CreateProperty(((ReflectionPropertyHolder)property).PropertyInfo,
                            property.IsValid && !property.IsOverriden ? ++position : 0);

                holders = list.ToArray();
                _oTypeToHolders[type] = holders;
                return holders;
            }
        }

        private static bool IsFrameworkNamespace(string ns)
        {
            return ns != null && (ns == "System" || ns.StartsWith("System.") || ns == "Microsoft" || ns.StartsWith("Microsoft."));
        }

        /// <summary>Metadata of a property: its SME attribute, else one chosen from its type.</summary>
        private static ISMEProperty CreateProperty(PropertyInfo info, int position)
        {
            SMEPropertyAttribute property = (SMEPropertyAttribute)Attribute.GetCustomAttribute(info, typeof(SMEPropertyAttribute), true)
                ?? CreateForType(info.PropertyType);
            if (String.IsNullOrEmpty(property.Name))
            {
                XmlElementAttribute element = (XmlElementAttribute)Attribute.GetCustomAttribute(info, typeof(XmlElementAttribute));
                XmlArrayAttribute array = (XmlArrayAttribute)Attribute.GetCustomAttribute(info, typeof(XmlArrayAttribute));
                property.Name = element != null && !String.IsNullOrEmpty(element.ElementName) ? element.ElementName
                    : array != null && !String.IsNullOrEmpty(array.ElementName) ? array.ElementName : info.Name;
            }
            if (String.IsNullOrEmpty(property.Label))
                property.Label = property.Name;
            if (property.Precedence == 0)
                property.Precedence = position;

            SMEObjectPropertyAttribute o = property as SMEObjectPropertyAttribute;
            if (o != null)
            {
                o.RelationshipInformation = (SMERelationshipPropertyAttribute)Attribute.GetCustomAttribute(info, typeof(SMERelationshipPropertyAttribute), true);
                FillObjectProperty(o, info.PropertyType);
            }
            return property;
        }

        private static SMEPropertyAttribute CreateForType(Type type)
        {
            Type attribute = TypeInfoHelper.GetAttributeType(type);
            return attribute != null ? (SMEPropertyAttribute)Activator.CreateInstance(attribute) : new SMEObjectPropertyAttribute();
        }

        /// <summary>
        /// An object property takes its properties from its type; a collection has one property,
        /// its item.
        /// </summary>
        private static void FillObjectProperty(SMEObjectPropertyAttribute o, Type type)
        {
            if (TypeInfoHelper.IsCollectionType(type))
            {
                if (o.RelationshipInformation == null)
                    o.RelationshipInformation = new SMERelationshipPropertyAttribute();
                o.RelationshipInformation.IsCollection = true;
                Type itemType = TypeInfoHelper.GetItemType(type);
                SMEPropertyAttribute item = CreateForType(itemType);
                ISMERuntimeObjectProperty itemMetadata = GetMetadata(itemType);
                item.Name = item.Label = itemMetadata.Name;
                SMEObjectPropertyAttribute itemObject = item as SMEObjectPropertyAttribute;
                if (itemObject != null)
                    FillObjectProperty(itemObject, itemType);
                o.TypeName = itemMetadata.Name + "--list";
                o.Namespace = itemMetadata.Namespace;
                o.Properties = new ISMEProperty[] { item };
            }
            else
            {
                ISMERuntimeObjectProperty typeMetadata = GetMetadata(type);
                o.TypeName = typeMetadata.TypeName;
                o.Namespace = typeMetadata.Namespace;
                o.ResourceInformation = o.ResourceInformation ?? typeMetadata.ResourceInformation;
                o.Loader = delegate { return GetMetadata(type).Properties; };
            }
        }

        #endregion

        #region Metadata from schemas

        /// <summary>
        /// Metadata of a global element of the schema set, or else of a global type; null when the
        /// set has neither.
        /// </summary>
        public static ISMERuntimeObjectProperty GetMetadata(XmlQualifiedName name, XmlSchemaSet schemas)
        {
            if (!schemas.IsCompiled)
                schemas.Compile();
            XmlSchemaElement element = schemas.GlobalElements[name] as XmlSchemaElement;
            XmlSchemaType type = element != null ? element.ElementSchemaType : schemas.GlobalTypes[name] as XmlSchemaType;
            if (type == null)
                return null;
            SMEObjectPropertyAttribute o = new SMEObjectPropertyAttribute();
            o.Name = element != null ? name.Name : name.Name.Replace("--type", "");
            FillFromSchema(o, type, (XmlSchemaObject)element ?? type);
            return o;
        }

        private static void FillFromSchema(SMEObjectPropertyAttribute o, XmlSchemaType type, XmlSchemaObject source)
        {
            o.TypeName = type.QualifiedName.IsEmpty ? o.Name : type.QualifiedName.Name;
            o.Namespace = type.QualifiedName.IsEmpty ? GetSchema(source).TargetNamespace : type.QualifiedName.Namespace;
            XmlNamespaceManager namespaces = new XmlNamespaceManager(new NameTable());
            foreach (XmlQualifiedName ns in GetSchema(source).Namespaces.ToArray())
                if (!String.IsNullOrEmpty(ns.Name))
                    namespaces.AddNamespace(ns.Name, ns.Namespace);
            o.Namespaces = namespaces;
            ReadSmeAttributes(o, source);
            if (String.IsNullOrEmpty(o.Label))
                o.Label = o.Name;

            List<XmlSchemaElement> elements = new List<XmlSchemaElement>();
            XmlSchemaComplexType complexType = type as XmlSchemaComplexType;
            if (complexType != null)
                CollectElements(complexType.ContentTypeParticle, elements);

            if (elements.Count == 1 && elements[0].MaxOccurs > 1)
            {
                if (o.RelationshipInformation == null)
                    o.RelationshipInformation = new SMERelationshipPropertyAttribute();
                o.RelationshipInformation.IsCollection = true;
            }
            o.Loader = delegate
            {
                List<ISMEProperty> properties = new List<ISMEProperty>();
                foreach (XmlSchemaElement element in elements)
                    properties.Add(CreateProperty(element, properties.Count + 1));
                return properties.ToArray();
            };
        }

        private static void CollectElements(XmlSchemaParticle particle, List<XmlSchemaElement> elements)
        {
            if (particle is XmlSchemaElement)
                elements.Add((XmlSchemaElement)particle);
            else if (particle is XmlSchemaGroupBase)
                foreach (XmlSchemaObject item in ((XmlSchemaGroupBase)particle).Items)
                    if (item is XmlSchemaParticle)
                        CollectElements((XmlSchemaParticle)item, elements);
        }

        private static ISMEProperty CreateProperty(XmlSchemaElement element, int position)
        {
            XmlSchemaType type = element.ElementSchemaType;
            SMEPropertyAttribute property;
            XmlSchemaComplexType complexType = type as XmlSchemaComplexType;
            if (complexType != null && complexType.ContentType != XmlSchemaContentType.TextOnly)
            {
                SMEObjectPropertyAttribute o = new SMEObjectPropertyAttribute();
                o.Name = element.QualifiedName.Name;
                FillFromSchema(o, type, element);
                property = o;
            }
            else
            {
                XmlSchemaType builtIn = type;
                while (builtIn != null && builtIn.QualifiedName.Namespace != XmlSchema.Namespace)
                    builtIn = builtIn.BaseXmlSchemaType;
                string dataType = builtIn != null ? builtIn.QualifiedName.Name : "string";
                ConstructorInfo constructor = TypeInfoHelper.GetMetaDataConstructorFromXSDType(dataType)
                    ?? typeof(SMEStringPropertyAttribute).GetConstructor(Type.EmptyTypes);
                property = (SMEPropertyAttribute)constructor.Invoke(null);
                property.Name = element.QualifiedName.Name;
                property.DataType = dataType;
                ReadSmeAttributes(property, element);
            }
            if (String.IsNullOrEmpty(property.Label))
                property.Label = property.Name;
            if (property.Precedence == 0)
                property.Precedence = position;
            return property;
        }

        private static XmlSchema GetSchema(XmlSchemaObject item)
        {
            while (!(item is XmlSchema))
                item = item.Parent;
            return (XmlSchema)item;
        }

        /// <summary>Sets the metadata (or its relationship or resource information) from sme:* attributes.</summary>
        private static void ReadSmeAttributes(SMEPropertyAttribute property, XmlSchemaObject source)
        {
            XmlAttribute[] attributes = source is XmlSchemaAnnotated ? ((XmlSchemaAnnotated)source).UnhandledAttributes : null;
            if (attributes == null)
                return;
            SMEObjectPropertyAttribute o = property as SMEObjectPropertyAttribute;
            foreach (XmlAttribute attribute in attributes)
            {
                if (attribute.NamespaceURI != SmeNamespace)
                    continue;
                if (SetValue(property, attribute) || o == null)
                    continue;
                SMERelationshipPropertyAttribute relationship = o.RelationshipInformation ?? new SMERelationshipPropertyAttribute();
                if (SetValue(relationship, attribute))
                    o.RelationshipInformation = relationship;
                SMEResourceAttribute resource = o.ResourceInformation ?? new SMEResourceAttribute();
                if (SetValue(resource, attribute))
                    o.ResourceInformation = resource;
            }
        }

        private static bool SetValue(object target, XmlAttribute attribute)
        {
            PropertyInfo info = target.GetType().GetProperty(attribute.LocalName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (info == null || !IsSmeSetting(info))
                return false;
            Type type = info.PropertyType;
            object value = type.IsEnum ? Enum.Parse(type, attribute.Value, true)
                : type == typeof(bool) ? XmlConvert.ToBoolean(attribute.Value)
                : Convert.ChangeType(attribute.Value, type, CultureInfo.InvariantCulture);
            info.SetValue(target, value, null);
            return true;
        }

        /// <summary>A simple, settable property that is not part of the schema's own structure.</summary>
        private static bool IsSmeSetting(PropertyInfo info)
        {
            return info.CanWrite && info.GetSetMethod() != null && info.DeclaringType != typeof(Attribute)
                && (info.PropertyType.IsValueType || info.PropertyType == typeof(string))
                && info.Name != "Name" && info.Name != "DataType" && info.Name != "TypeName" && info.Name != "Namespace";
        }

        #endregion

        #region Schemas from types

        /// <summary>The XSD document of a type.</summary>
        public static string GetSchema(Type type)
        {
            return Write(BuildSchema(type), false);
        }

        /// <summary>The XSD of a type as a fragment to embed in a feed (no XML declaration).</summary>
        public static string GetInlineSchema(Type type)
        {
            return Write(BuildSchema(type), true);
        }

        private static string Write(XmlSchema schema, bool fragment)
        {
            StringBuilder builder = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = fragment };
            using (StringWriter writer = new StringWriterUtf8(builder))
            using (XmlWriter xmlWriter = XmlWriter.Create(writer, settings))
                schema.Write(xmlWriter);
            return builder.ToString();
        }

        private class StringWriterUtf8 : StringWriter
        {
            public StringWriterUtf8(StringBuilder builder) : base(builder, CultureInfo.InvariantCulture) { }
            public override Encoding Encoding { get { return Encoding.UTF8; } }
        }

        private static XmlSchema BuildSchema(Type type)
        {
            ISMERuntimeObjectProperty root = GetMetadata(type);
            string ns = root.Namespace ?? String.Empty;
            XmlSchema schema = new XmlSchema();
            schema.ElementFormDefault = XmlSchemaForm.Qualified;
            schema.Namespaces.Add("xs", XmlSchema.Namespace);
            schema.Namespaces.Add("sme", SmeNamespace);
            if (ns.Length > 0)
            {
                schema.TargetNamespace = ns;
                schema.Namespaces.Add("", ns);
            }

            XmlSchemaElement element = new XmlSchemaElement();
            element.Name = root.Name;
            element.SchemaTypeName = new XmlQualifiedName(root.TypeName, ns);
            element.UnhandledAttributes = GetSmeAttributes(root, root.ResourceInformation);
            schema.Items.Add(element);
            AddComplexType(schema, root, ns, new HashSet<string>());
            return schema;
        }

        private static void AddComplexType(XmlSchema schema, ISMERuntimeObjectProperty metadata, string ns, HashSet<string> done)
        {
            if (!done.Add(metadata.TypeName))
                return;
            XmlSchemaComplexType complexType = new XmlSchemaComplexType();
            complexType.Name = metadata.TypeName;
            XmlSchemaSequence sequence = new XmlSchemaSequence();
            complexType.Particle = sequence;
            schema.Items.Add(complexType);

            bool isCollection = metadata.RelationshipInformation != null && metadata.RelationshipInformation.IsCollection;
            foreach (ISMEProperty property in metadata.Properties)
            {
                XmlSchemaElement element = new XmlSchemaElement();
                element.Name = property.Name;
                element.MinOccurs = 0;
                if (isCollection)
                    element.MaxOccursString = "unbounded";
                ISMERuntimeObjectProperty o = property as ISMERuntimeObjectProperty;
                if (o != null)
                {
                    element.SchemaTypeName = new XmlQualifiedName(o.TypeName, ns);
                    element.UnhandledAttributes = GetSmeAttributes(property, o.RelationshipInformation);
                    AddComplexType(schema, o, ns, done);
                }
                else
                {
                    element.SchemaTypeName = new XmlQualifiedName(property.DataType, XmlSchema.Namespace);
                    element.UnhandledAttributes = GetSmeAttributes(property, null);
                }
                sequence.Items.Add(element);
            }
        }

        /// <summary>The sme:* attributes for each setting of the sources that is not at its default.</summary>
        private static XmlAttribute[] GetSmeAttributes(params object[] sources)
        {
            List<XmlAttribute> attributes = new List<XmlAttribute>();
            foreach (object source in sources)
            {
                if (source == null)
                    continue;
                foreach (PropertyInfo info in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!IsSmeSetting(info))
                        continue;
                    object value = info.GetValue(source, null);
                    if (value == null || value.Equals(info.PropertyType.IsValueType ? Activator.CreateInstance(info.PropertyType) : null))
                        continue;
                    XmlAttribute attribute;
                    lock (_oDocument)
                        attribute = _oDocument.CreateAttribute("sme", Char.ToLowerInvariant(info.Name[0]) + info.Name.Substring(1), SmeNamespace);
                    attribute.Value = value is bool ? XmlConvert.ToString((bool)value)
                        : value is Enum ? Char.ToLowerInvariant(value.ToString()[0]) + value.ToString().Substring(1)
                        : Convert.ToString(value, CultureInfo.InvariantCulture);
                    attributes.Add(attribute);
                }
            }
            return attributes.ToArray();
        }

        #endregion
    }
}
