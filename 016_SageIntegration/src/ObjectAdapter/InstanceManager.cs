#region Imports

using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Web;

using Sage.Common.Syndication;
using Sage.Integration.Diagnostics;
using Sage.Integration.Messaging;
using Sage.Integration.Messaging.Model;
using Sage.Integration.ObjectAdapter.Diagnostics;


#endregion Imports

namespace Sage.Integration.ObjectAdapter
{
    /// <summary>
    /// Manages the instances of objects reached through potentially myriad object factories.
    /// </summary>
    public class InstanceManager : IInstanceManager
    {
        #region Constants

        /// <summary>
        /// A request whose last path segment is exactly this text is treated as a schema request,
        /// and that segment is dropped when choosing the request processor.
        /// </summary>
        internal const string SchemaResources = "$schema";
        internal const BindingFlags DefaultBindingFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        internal const string ItemProperty = "Item";
        // PREPENDED UNDER SCORES NEEDED FOR C++ 2010. GETITEMPROPERTY FOR C++ pre2010
        internal const string Get_ItemProperty = "get_Item";
        internal const string GetItemProperty = "GetItem";
        /// <summary>
        /// These names are tried in this order by GetItemType, so a property named Item wins over
        /// the other two.
        /// </summary>
        internal static string[] IndexPropertyNames = new[] { ItemProperty, Get_ItemProperty, GetItemProperty };
        /// <summary>
        /// The order of these names matters if callers take the first one that matches, because
        /// earlier entries such as _Id would then be chosen over Code or Name.
        /// </summary>
        internal static string[] Identifiers = new[]
        {
            // First character prepended with underscore to catch property/variable names in .NET code
            "_Id",
            "Id",
            "Identifier",
            "Refn",
            "Reference",
            "Code",
            "Name"
        };
        /// <summary>
        /// Names with a leading underscore are kept apart from the plain names so that callers can
        /// look for the underscored forms first.
        /// </summary>
        internal static string[] _AddMethodNames = { "_Add" };
        internal static string[] AddMethodNames = { "Post", "Add" };
        // PREPENDED UNDER SCORE NEEDED FOR C++ 2010. UPDATEMETHODNAME FOR C++ pre2010
        internal static string[] _UpdateMethodNames = { "_Update" };
        internal static string[] UpdateMethodNames = { "Put", "Update", "Save" };
        // PREPENDED UNDER SCORE NEEDED FOR C++ 2010. REMOVEMETHODNAME FOR C++ pre2010
        internal static string[] _RemoveMethodNames = { "_Delete", "_Remove" };
        internal static string[] RemoveMethodNames = { "Delete", "Remove" };
        /// <summary>
        /// This list mixes underscored and plain names in one array, with the underscored ones
        /// first.
        /// </summary>
        internal static string[] CreateMethodNames = { "_CreateItem", "_CreateObject", "CreateItem", "CreateObject" };


        #endregion Constants

        #region Data Members

        /// <summary>
        /// Both dictionaries ignore case, so the addresses "datastore" and "DataStore" reach the
        /// same root object and the same cached processor.
        /// </summary>
        private Dictionary<string, ObjectDetails> _oRootInstances;
        /// <summary>
        /// The key is the normalised path shape, not the literal address. For example,
        /// "/DataStore/Orders('A1')" and "/DataStore/Orders('B7')" share one processor because both
        /// become a "k" predicate.
        /// </summary>
        private Dictionary<string, RuntimeRequestProcessor> _oPathToProcessor;
        private ObjectAdapter _oAdapter;

        #endregion Data Members

        #region Constructor

        /// <summary>
        /// Create an instance manager. 
        /// </summary>
        /// <param name="adapter">The adapter that processes requests and provides schemas.</param>
        public InstanceManager(ObjectAdapter adapter)
        {
            _oAdapter = adapter;
            _oRootInstances = new Dictionary<string, ObjectDetails>(StringComparer.InvariantCultureIgnoreCase);
            _oPathToProcessor = new Dictionary<string, RuntimeRequestProcessor>(StringComparer.InvariantCultureIgnoreCase);
        }

        #endregion Constructor

        /// <summary>
        /// Pass the request on to the underlying adapter object, something of a factory anti-pattern to see this here.
        /// </summary>
        /// <param name="request">The request to process.</param>
        public void ProcessRequest(IRequest request)
        {
            _oAdapter.ProcessRequest(request);
        }

        /// <summary>
        /// Add an application layer object instance as a root object in the request context.
        /// </summary>
        /// <param name="instance">The object instance.</param>
        public void AddRootInstance(object instance)
        {
            // The type's short name becomes the root name, so two types with the same name in
            // different namespaces replace each other.
            AddRootInstance(instance.GetType().Name, instance, instance.GetType());
        }

        /// <summary>
        /// Add an application layer object instance as a root object in the request context, but use its defined instanceType which may be an interface. Interfaces are impermissible as anything other than root objects, they have no place in the resource address.
        /// </summary>
        /// <param name="instance">The object instance.</param>
        /// <param name="instanceType">The object's instanceType.</param>
        public void AddRootInstance(object instance, Type instanceType)
        {
            // The root is registered under the name of the runtime class, while the declared type,
            // which may be an interface, is what gets stored.
            AddRootInstance(instance.GetType().Name, instance, instanceType);
        }

        /// <summary>
        /// Add an application layer object instance as a named root object in the request context.
        /// </summary>
        /// <param name="name">The object instance's global reference name.</param>
        /// <param name="instance">The object instance.</param>
        public void AddRootInstance(string name, object instance)
        {
            AddRootInstance(name, instance, instance.GetType());
        }

        /// <summary>
        /// Add an application layer object instance as a named root object in the request context, but use its defined instanceType which may be an interface.
        /// </summary>
        /// <param name="name">The object instance's global reference name.</param>
        /// <param name="instance">The object instance.</param>
        /// <param name="instanceType">The object's instanceType.</param>
        public void AddRootInstance(string name, object instance, Type instanceType)
        {
            AddRootInstance(name, new ObjectDetails(instance, instanceType));
        }

        /// <summary>
        /// Add an application layer object instance as a named root object in the request context.
        /// </summary>
        /// <param name="name">The object's global name.</param>
        /// <param name="instance">The root object instance.</param>
        public void AddRootInstance(string name, ObjectDetails instance)
        {
            string normalisedName;

            lock (_oRootInstances)
            {
                // A later registration under the same name replaces the earlier one without any
                // error.
                _oRootInstances[name] = instance;
                // A name that contains spaces is also stored under its underscore form. For
                // example, "Data Store" is reachable as "Data Store" and as "Data_Store". Both
                // keys point to the same details object.
                normalisedName = NormaliseName(name);
                if (normalisedName != name)
                    _oRootInstances[normalisedName] = instance;
            }
        }

        /// <summary>
        /// Return the instance of an object from the root namespace of the specified request.
        /// </summary>
        /// <param name="request">The primary service request.</param>
        /// <returns>The root instance object, or null if no such root instance exists.</returns>
        public ObjectDetails GetRootInstance(IRequest request)
        {
            // Segment 1 is taken as the root name, with segment 0 taken to come before it. This
            // throws if the path has fewer than two segments.
            return GetRootInstance((request.Uri.PathSegments[1]).Text);
        }

        /// <summary>
        /// Return the instance of an object from the root namespace of the specified request.
        /// </summary>
        /// <param name="name">The root instance name (as written in the SData address, e.g. "DataStore").</param>
        /// <returns>The root instance object, or null if no such root instance exists.</returns>
        public ObjectDetails GetRootInstance(string name)
        {
            ObjectDetails rootInstance;

            lock (_oRootInstances)
            {
                // A missing name gives null instead of an exception, and every caller must check
                // for that.
                if (!_oRootInstances.TryGetValue(name, out rootInstance))
                    rootInstance = null;

                return rootInstance;
            }
        }

        /// <summary>
        /// Return the instance of an object described in the request path as an object instance.  The object is identified by the properties of the context.
        /// </summary>
        /// <param name="context">The object processing context.</param>
        /// <returns>The object instance, or null if no such object instance exists.</returns>
        public ObjectDetails GetObjectFromPath(IRequestContext context)
        {
            RuntimeRequestProcessor requestProcessor = GetRequestProcessor(context);

            // A null processor means no processor could be built for this address, and this is
            // passed on as a null object.
            return (requestProcessor == null) ? null : requestProcessor.GetObjectFromPath(context);
        }

        /// <summary>
        /// Add an instance. The instance is a name-value structure provided by the user of the service. The instance must conform to an accepted serialisation format, or the request will fail.
        /// </summary>
        /// <param name="context">The object processing context.</param>
        /// <param name="instance">The instance value to add to the parent object. The parent object is described in the request context.</param>
        public object AddObject(IRequestContext context, object instance)
        {
            RuntimeRequestProcessor requestProcessor = GetRequestProcessor(context);

            if (requestProcessor != null)
                return requestProcessor.AddObject(context, instance);

            // Null is returned both when no processor exists and when the processor itself returns
            // null, so the caller cannot tell these apart.
            return null;
        }

        /// <summary>
        /// Update an instance. The instance is a name-value structure provided by the user of the service. The instance must conform to an accepted serialisation format, or the request will fail.
        /// </summary>
        /// <param name="context">The object processing context.</param>
        /// <param name="instance">The instance value to update within the parent object. The parent object is described in the request context.</param>
        public object UpdateObject(IRequestContext context, object instance)
        {
            RuntimeRequestProcessor requestProcessor = GetRequestProcessor(context);

            if (requestProcessor != null)
                return requestProcessor.UpdateObject(context, instance);

            return null;
        }

        /// <summary>
        /// Remove an instance. The target of the removal is described in the context provided by the caller.
        /// </summary>
        /// <param name="context">The object processing context.</param>
        /// <param name="instance">The instance value to remove from the parent object. The parent object is described in the request context.</param>
        public void RemoveObject(IRequestContext context, object instance)
        {
            RuntimeRequestProcessor requestProcessor = GetRequestProcessor(context);

            if (requestProcessor != null)
                requestProcessor.RemoveObject(context, instance);
        }

        // We take a little risk here. We need to determine whether this is a request-a-xsd system request
        // In this case we will trim the system segment as we want to find external object and actually want the xsd calls.

        internal static bool HasSystemSegment(UriFormatter uri)
        {
            // Only the last segment is checked, and the comparison is case-sensitive, so "$Schema"
            // does not count as a schema request.
            return uri.PathSegments[uri.PathSegments.Length - 1].Text == SchemaResources;
        }

        /// <summary>
        /// Create or retrieve the request processor to process the root request succinctly and predictably.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <returns>The request processor.</returns>
        internal RuntimeRequestProcessor GetRequestProcessor(IRequestContext context)
        {
            RuntimeRequestProcessor requestProcessor;

            // One lock covers both the building of the cache key and the creation of the
            // processor, so two requests for the same shape cannot both add an entry.
            lock (_oPathToProcessor)
            {
                // Normalise the predicate entries in the path.

                SDataSystemUri normaliseUri = new SDataSystemUri (context.Uri); // Make sure we don't overwrite the consumer's data
                // The query string and service method are cleared so they do not split the cache.
                // Addresses that differ only in these share one processor.
                normaliseUri.Query = null;
                normaliseUri.ServiceMethod = null;

                if (HasSystemSegment(context.Uri))
                {
                    UriPathSegment[] pathSegments = new UriPathSegment[context.Uri.PathSegments.Length - 1];

                    // Segments are copied from the normalised copy, not from context.Uri, so the
                    // predicates replaced below belong to the copy's segment objects.
                    Array.Copy(normaliseUri.PathSegments, pathSegments, context.Uri.PathSegments.Length - 1); // Omit the $schema segment because we're just after the external object, not its schema file

                    normaliseUri.PathSegments = pathSegments;
                }

                // If invalid path predicates occur e.g. error in syntax, this is detected later
                foreach (UriPathSegment pathSegment in normaliseUri.PathSegments)
                {
                    // Every predicate is reduced to a one-letter kind, so the key records the
                    // shape of the address and not its values. An empty predicate stays empty and
                    // gives a different key.
                    if (!string.IsNullOrEmpty(pathSegment.Predicate))
                    {
                        // A value starting with a quote becomes "k". A value containing " eq " in
                        // any case becomes "p". Anything else, such as "(3)", becomes "i".
                        if (pathSegment.Predicate.StartsWith("'")) // Quoted string identifier
                            pathSegment.Predicate = "k";
                        else if (pathSegment.Predicate.ToUpper().Contains(" EQ "))  // Property predicate
                            pathSegment.Predicate = "p";
                        else // Collection index identifier but NOT empty.
                            pathSegment.Predicate = "i";
                    }
                }

                string path = normaliseUri.ToString();

                if (!_oPathToProcessor.TryGetValue(path, out requestProcessor))
                {
                    requestProcessor = new RuntimeRequestProcessor();
                    // The processor is only cached if it could be built. When building fails, the
                    // new processor is still returned, and the next request tries again.
                    if (requestProcessor.CreateFromContext(context))
                        _oPathToProcessor[path] = requestProcessor; // Store this processor
                }

                return requestProcessor;
            }
        }

        /// <summary>
        /// Return the schema of the object the URI is currently under, as provided by the underlying adapter.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="name">The qualified name into which we return the root element name and namespace for the target object.</param>
        /// <returns>The schema set.</returns>
        public XmlSchemaSet GetSchema(IRequestContext context, ref XmlQualifiedName name)
        {
            return _oAdapter.GetSchema(context, ref name);
        }

        #region Reflection Utility Methods

        #region Name Cruft

        // Perform the name cruft on a symbol, removing obviously-bad characters (spaces etc.). This renders it ready for use in URLs.

        internal static string NormaliseName(string name)
        {
            // Only spaces are replaced. For example, "Sales Order" becomes "Sales_Order", and
            // other characters are left as they are.
            return name.Replace(' ', '_');
        }

        #endregion

        #region Reflection Cruft

        // We place all Reflection maps at the InstanceManager level as it is the easiest way to ensure that all modules pick up the same application data.

        internal static PropertyInfo[] GetPropertyList(Type type)
        {
            return type.GetProperties(DefaultBindingFlags);
        }

        internal static Dictionary<string, PropertyInfo> GetPropertyMap(Type type)
        {
            // Property lookup is case-sensitive, while method lookup below ignores case.
            var propertyMap = new Dictionary<string, PropertyInfo>(StringComparer.InvariantCulture);

            foreach (var info in GetPropertyList(type))
                propertyMap[info.Name] = info;

            return propertyMap;
        }

        internal static MethodInfo[] GetMethodList(Type type)
        {
            return type.GetMethods(DefaultBindingFlags);
        }

        internal static Dictionary<string, MethodInfo> GetMethodMap(Type type)
        {
            var methodMap = new Dictionary<string, MethodInfo>(StringComparer.InvariantCultureIgnoreCase);

            foreach (var info in GetMethodList(type))
                methodMap[info.Name] = info;

            return methodMap;
        }

        internal static string[] Get_AddMethodNames()
        {
            return _AddMethodNames;
        }


        internal static string[] GetAddMethodNames()
        {
            return AddMethodNames;
        }

        internal static string[] Get_UpdateMethodNames()
        {
            return _UpdateMethodNames;
        }

        internal static string[] GetUpdateMethodNames()
        {
            return UpdateMethodNames;
        }

        internal static string[] Get_RemoveMethodNames()
        {
            return _RemoveMethodNames;
        }

        internal static string[] GetRemoveMethodNames()
        {
            return RemoveMethodNames;
        }

        internal static string[] GetIndexPropertyNames()
        {
            return IndexPropertyNames;
        }

        internal static string[] GetCreateMethodNames()
        {
            return CreateMethodNames;
        }

        // Find an indexed property of the object, which can allow us to reference a collection item or property by a numerical index rather than by value.

        internal static PropertyInfo FindIndexProperty(Type type, Type primaryArgType)
        {
            var indexPropertyNames = GetIndexPropertyNames();
            PropertyInfo partialMatch = null;

            foreach (var propertyInfo in GetPropertyList(type))
            {
                // Only readable properties with exactly one index parameter can be index
                // candidates.
                if (propertyInfo.GetGetMethod() == null || propertyInfo.GetIndexParameters().Length != 1)
                    continue;

                foreach (string name in indexPropertyNames)
                {
                    // The property name is compared with the index names ignoring case.
                    if (string.Compare(propertyInfo.Name, name, true) != 0)
                        continue;

                    // Now find a matching index property signature. The pairs of conditionals just establish that we favour the primary arg if possible.

                    var indexType = propertyInfo.GetIndexParameters()[0].ParameterType;

                    // Any index property with a matching name is kept as a fallback, even if its
                    // index type matches nothing below.
                    partialMatch = propertyInfo;

                    // A string or Guid index returns at once if no type is asked for or if its
                    // type matches. An int or long index only becomes the fallback, so a later
                    // string or Guid index still wins.
                    if (indexType == typeof (string) && (primaryArgType == null || indexType == primaryArgType))
                        return propertyInfo;
                    
                    if (indexType == typeof (Guid) && (primaryArgType == null || indexType == primaryArgType))
                        return propertyInfo;

                    if ((indexType == typeof (int) || indexType == typeof (long))
                        && (primaryArgType == null
                            || indexType == primaryArgType
                            || indexType==typeof(int)))
                        partialMatch = propertyInfo;
                }
            }

            // The result is the last candidate seen, or null if the type has no readable
            // single-argument property with a matching name.
            return partialMatch;
        }


        #region Type and Name Admin

        // Extract the type of an object-type collection or list, often hidden in interface definitions in.NET.

        internal static Type GetItemType(Type type)
        {
            var typeProperties = GetPropertyMap(type);
            PropertyInfo itemProperty;

            if (typeProperties.TryGetValue(ItemProperty, out itemProperty))
                return itemProperty.PropertyType;

            if (typeProperties.TryGetValue(Get_ItemProperty, out itemProperty)) // Try whilst intercepting C++ quirks
                return itemProperty.PropertyType;

            if (typeProperties.TryGetValue(GetItemProperty, out itemProperty)) // Try whilst intercepting C++ quirks
                return itemProperty.PropertyType;

            // If there is no indexer, the first interface that is IEnumerable<T> gives T.
            // Non-generic collections give null.
            foreach (var interfaceType in type.GetInterfaces())
            {
                var interfaceArgTypes = interfaceType.GetGenericArguments();

                if (interfaceArgTypes.Length != 1)
                    continue;

                var enumerableType = typeof(IEnumerable<>).MakeGenericType(interfaceArgTypes);

                if (enumerableType.IsAssignableFrom(interfaceType))
                    return interfaceArgTypes[0];
            }

            return null;
        }

        // Extract the name of the concrete type, which must be a class that directly implements the interface.

        internal static string GetItemName(Type type)
        {
            if (type == null)
                return null;

            var typeName = type.Name;
            // Only a leading "I" on an interface is removed. For example, "IOrder" becomes
            // "Order", while a class named "Item" keeps its name.
            if (type.IsInterface && typeName.StartsWith("I"))
                typeName = typeName.Substring(1);

            return typeName;
        }

        internal static bool IsReferenceType(Type type)
        {
            // String counts as a value here even though it is a class.
            return (type.IsClass || type.IsInterface) && type != typeof(string);
        }

        internal static bool IsCollectionType(Type type)
        {
            // String also implements IEnumerable, so it counts as a collection here.
            return typeof (IEnumerable).IsAssignableFrom(type);
        }

        #endregion

        #endregion

        #endregion
    }
}
