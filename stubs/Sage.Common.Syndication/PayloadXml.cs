// Stand-in for the payload mapping of the outside Sage.Common.Syndication library: writes the public
// properties and fields of an object as XML elements (honouring the System.Xml.Serialization
// attributes XmlRoot, XmlType, XmlElement, XmlAttribute, XmlArray, XmlArrayItem and XmlIgnore) and
// reads them back into an object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Sage.Common.Syndication
{
    internal static class PayloadXml
    {
        const int MaxDepth = 16;

        class Member
        {
            public MemberInfo Info;
            public Type Type;
            public string Name, Namespace;
            public XName ItemName;

            public XName GetName(XName parent)
            {
                return IsAttribute ? XName.Get(Name) : XName.Get(Name, Namespace ?? parent.NamespaceName);
            }
            public bool IsAttribute;

            public object GetValue(object target)
            {
                PropertyInfo property = Info as PropertyInfo;
                return property != null ? property.GetValue(target, null) : ((FieldInfo)Info).GetValue(target);
            }

            public bool CanWrite
            {
                get { PropertyInfo property = Info as PropertyInfo; return property == null || property.GetSetMethod() != null; }
            }

            public void SetValue(object target, object value)
            {
                PropertyInfo property = Info as PropertyInfo;
                if (property != null) property.SetValue(target, value, null);
                else ((FieldInfo)Info).SetValue(target, value);
            }
        }

        static readonly Dictionary<Type, List<Member>> _oMembers = new Dictionary<Type, List<Member>>();

        /// <summary>The element name of a type: its XmlRoot or XmlType name, else the type name.</summary>
        public static XName GetRootName(Type type)
        {
            XmlRootAttribute root = (XmlRootAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRootAttribute));
            if (root != null && !String.IsNullOrEmpty(root.ElementName))
                return XName.Get(root.ElementName, root.Namespace ?? "");
            XmlTypeAttribute xmlType = (XmlTypeAttribute)Attribute.GetCustomAttribute(type, typeof(XmlTypeAttribute));
            if (xmlType != null && !String.IsNullOrEmpty(xmlType.TypeName))
                return XName.Get(xmlType.TypeName, xmlType.Namespace ?? "");
            string name = type.Name;
            int tick = name.IndexOf('`');
            return XName.Get(tick < 0 ? name : name.Substring(0, tick), root != null ? root.Namespace ?? "" : "");
        }

        static List<Member> GetMembers(Type type)
        {
            lock (_oMembers)
            {
                List<Member> members;
                if (_oMembers.TryGetValue(type, out members))
                    return members;
                members = new List<Member>();
                foreach (MemberInfo info in type.GetMembers(BindingFlags.Public | BindingFlags.Instance))
                {
                    PropertyInfo property = info as PropertyInfo;
                    FieldInfo field = info as FieldInfo;
                    if (property == null && (field == null || field.IsInitOnly))
                        continue;
                    if (property != null && (property.GetGetMethod() == null || property.GetIndexParameters().Length > 0))
                        continue;
                    if (Attribute.IsDefined(info, typeof(XmlIgnoreAttribute)))
                        continue;
                    Member member = new Member { Info = info, Type = property != null ? property.PropertyType : field.FieldType };
                    if (property != null && property.GetSetMethod() == null && !IsCollection(member.Type))
                        continue;
                    XmlAttributeAttribute attribute = (XmlAttributeAttribute)Attribute.GetCustomAttribute(info, typeof(XmlAttributeAttribute));
                    XmlElementAttribute element = (XmlElementAttribute)Attribute.GetCustomAttribute(info, typeof(XmlElementAttribute));
                    XmlArrayAttribute array = (XmlArrayAttribute)Attribute.GetCustomAttribute(info, typeof(XmlArrayAttribute));
                    XmlArrayItemAttribute item = (XmlArrayItemAttribute)Attribute.GetCustomAttribute(info, typeof(XmlArrayItemAttribute));
                    if (attribute != null)
                    {
                        member.IsAttribute = true;
                        member.Name = String.IsNullOrEmpty(attribute.AttributeName) ? info.Name : attribute.AttributeName;
                    }
                    else if (array != null && !String.IsNullOrEmpty(array.ElementName))
                    {
                        member.Name = array.ElementName;
                        member.Namespace = array.Namespace;
                    }
                    else if (element != null && !String.IsNullOrEmpty(element.ElementName))
                    {
                        member.Name = element.ElementName;
                        member.Namespace = element.Namespace;
                    }
                    else
                        member.Name = info.Name;
                    if (item != null && !String.IsNullOrEmpty(item.ElementName))
                        member.ItemName = XName.Get(item.ElementName, item.Namespace ?? "");
                    members.Add(member);
                }
                _oMembers[type] = members;
                return members;
            }
        }

        static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(DateTimeOffset) || type == typeof(Guid) || type == typeof(TimeSpan) || type == typeof(byte[]) || type == typeof(Uri);
        }

        static bool IsCollection(Type type)
        {
            return typeof(IEnumerable).IsAssignableFrom(type) && !IsSimple(type);
        }

        static Type GetItemType(Type type)
        {
            if (type.IsArray)
                return type.GetElementType();
            foreach (Type face in new[] { type }.Concat(type.GetInterfaces()))
                if (face.IsGenericType && face.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    return face.GetGenericArguments()[0];
            return typeof(object);
        }

        public static string ToText(object value)
        {
            if (value is bool) return XmlConvert.ToString((bool)value);
            if (value is Enum && !value.GetType().IsDefined(typeof(FlagsAttribute), false))
            {
                // of several names for one value, the first declared
                FieldInfo field = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.GetValue(null).Equals(value));
                if (field != null) return field.Name;
            }
            if (value is DateTime) return XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
            if (value is DateTimeOffset) return XmlConvert.ToString((DateTimeOffset)value);
            if (value is TimeSpan) return XmlConvert.ToString((TimeSpan)value);
            if (value is byte[]) return Convert.ToBase64String((byte[])value);
            if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object FromText(string text, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                if (String.IsNullOrEmpty(text)) return null;
                type = underlying;
            }
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            if (type == typeof(bool)) return XmlConvert.ToBoolean(text.Trim().ToLowerInvariant());
            if (type == typeof(DateTime)) return XmlConvert.ToDateTime(text.Trim(), XmlDateTimeSerializationMode.RoundtripKind);
            if (type == typeof(DateTimeOffset)) return XmlConvert.ToDateTimeOffset(text.Trim());
            if (type == typeof(TimeSpan)) return XmlConvert.ToTimeSpan(text.Trim());
            if (type == typeof(Guid)) return new Guid(text.Trim());
            if (type == typeof(byte[])) return Convert.FromBase64String(text);
            if (type == typeof(Uri)) return new Uri(text, UriKind.RelativeOrAbsolute);
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }

        /// <summary>The element for a value: simple values as text, collections as item elements, objects by member.</summary>
        public static XElement ToElement(object value, XName name)
        {
            return ToElement(value, name, null, 0);
        }

        static XElement ToElement(object value, XName name, XName itemName, int depth)
        {
            XElement element = new XElement(name);
            if (value == null || depth > MaxDepth)
                return element;
            if (IsSimple(value.GetType()))
            {
                element.Value = ToText(value);
                return element;
            }
            IFeed feed = value as IFeed;
            IEnumerable items = feed != null ? feed.Entries : value as IEnumerable;
            if (items != null)
            {
                foreach (object item in items)
                    if (item != null)
                        element.Add(ToElement(item, itemName ?? InNamespace(GetRootName(item.GetType()), name), null, depth + 1));
                return element;
            }
            Type type = value.GetType();
            XmlDetachedPayloadAttribute detached = (XmlDetachedPayloadAttribute)Attribute.GetCustomAttribute(type, typeof(XmlDetachedPayloadAttribute));
            if (detached != null)
            {
                object payload = type.GetProperty(detached.Property).GetValue(value, null);
                return payload == null ? element : ToElement(payload, GetRootName(payload.GetType()), null, depth + 1);
            }
            foreach (Member member in GetMembers(type))
            {
                object memberValue = member.GetValue(value);
                if (memberValue == null)
                    continue;
                if (member.IsAttribute)
                    element.SetAttributeValue(member.GetName(name), ToText(memberValue));
                else
                    element.Add(ToElement(memberValue, member.GetName(name), member.ItemName, depth + 1));
            }
            return element;
        }

        /// <summary>A name without namespace takes the namespace of the element it stands in.</summary>
        static XName InNamespace(XName name, XName parent)
        {
            return name.Namespace == XNamespace.None ? XName.Get(name.LocalName, parent.NamespaceName) : name;
        }

        /// <summary>Reads an element's attributes and children into the matching members of an object.</summary>
        public static void ReadInto(XElement element, object target)
        {
            Type type = target.GetType();
            XmlDetachedPayloadAttribute detached = (XmlDetachedPayloadAttribute)Attribute.GetCustomAttribute(type, typeof(XmlDetachedPayloadAttribute));
            if (detached != null)
            {
                PropertyInfo property = type.GetProperty(detached.Property);
                property.SetValue(target, FromElement(element, property.PropertyType), null);
                return;
            }
            IFeed feed = target as IFeed;
            IList list = feed != null ? (IList)feed.Entries : target as IList;
            if (list != null)
            {
                foreach (XElement child in element.Elements())
                    list.Add(feed != null ? ReadEntry(child, feed.CreateEntry()) : FromElement(child, GetItemType(type)));
                return;
            }
            List<Member> members = GetMembers(type);
            foreach (XAttribute attribute in element.Attributes())
            {
                Member member = members.Find(m => m.IsAttribute && Matches(m.Name, attribute.Name));
                if (member != null && member.CanWrite)
                    member.SetValue(target, FromText(attribute.Value, member.Type));
            }
            foreach (XElement child in element.Elements())
            {
                Member member = members.Find(m => !m.IsAttribute && Matches(m.Name, child.Name));
                if (member == null)
                    continue;
                object current = member.GetValue(target);
                if (!IsSimple(member.Type) && current != null && (current is IList || current is IFeed) && !member.Type.IsArray)
                {
                    if (current is IList && !(current is IFeed)) ((IList)current).Clear();
                    ReadInto(child, current);
                }
                else if (member.CanWrite)
                    member.SetValue(target, FromElement(child, member.Type));
            }
        }

        static FeedEntry ReadEntry(XElement element, FeedEntry entry)
        {
            ReadInto(element, entry);
            return entry;
        }

        static bool Matches(string expected, XName actual)
        {
            return String.Equals(expected, actual.LocalName, StringComparison.OrdinalIgnoreCase);
        }

        static object FromElement(XElement element, Type type)
        {
            if (IsSimple(type))
                return element.IsEmpty && type != typeof(string) ? null : FromText(element.Value, type);
            if (type.IsArray)
            {
                Type itemType = type.GetElementType();
                List<object> items = element.Elements().Select(child => FromElement(child, itemType)).ToList();
                Array array = Array.CreateInstance(itemType, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }
            if (type.IsInterface || type.IsAbstract)
            {
                if (!type.IsGenericType || !typeof(IEnumerable).IsAssignableFrom(type))
                    return null;
                type = typeof(List<>).MakeGenericType(GetItemType(type));
            }
            object value = Activator.CreateInstance(type, true);
            ReadInto(element, value);
            return value;
        }

        /// <summary>The first element child of a payload container.</summary>
        public static XElement FirstElement(XElement container)
        {
            return container == null ? null : container.Elements().FirstOrDefault();
        }
    }
}
