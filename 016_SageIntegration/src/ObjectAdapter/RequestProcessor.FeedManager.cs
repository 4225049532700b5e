/*
 * Builds feed and feed-entry types for CLR object types at run time and uses them to answer GET,
 * POST, PUT and DELETE requests. One FeedManager is built per object type and kept in a static
 * cache. A build first looks for hand-written feed types in related assemblies and otherwise emits
 * dynamic ones with Reflection.Emit, recursing into further managers for reference-typed
 * properties. When a whole recursive build has finished, PostCreateTypes generates mapping
 * actions, link updaters, related-resource details and an emitted IFeedOperations object; these
 * create feeds, entries and objects and read identifiers. The request handlers then copy between
 * objects and entries through cached action processors, and they give each entry its id, self,
 * related and schema links.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using System.ComponentModel;
using System.Net;
using Sage.Utilities;
using Sage.Utilities.DynamicCode;
using Sage.Common.Metadata;
using Sage.Common.Metadata.Model;
using Sage.Common.Syndication;
using Sage.Common.Actions;
using Sage.Integration.Syndication;
using Sage.Integration.Server.Model;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server.Properties;
using System.IO;
using Sage.Integration.Adapters;
using Sage.Common;
using Sage.Integration.Diagnostics;
using System.Security.Principal;
using Action = Sage.Common.Actions.Action;

namespace Sage.Integration.ObjectAdapter
{
    /// <summary>
    /// Instances come only from GetFeedManager. The request handlers rely on _oFeedOperations, the
    /// mapping actions and the link data, and PostCreateTypes fills these in only after the whole
    /// recursive build has finished.
    /// </summary>
    internal class FeedManager
    {
        #region Members

        /// <summary>
        /// Identifier used for a single entry whose object reports no identifier. IsDefaultId
        /// treats it like null, so such an entry keeps the request URI as its id.
        /// </summary>
        private const int DefaultId = -1;
        /// <summary>
        /// Cache of built managers keyed by CLR type. The dictionary is also the one lock for
        /// building, lookup and eviction, so concurrent first requests for a type build it only
        /// once.
        /// </summary>
        private static Dictionary<Type, FeedManager> _oTypeToManager;

        /// <summary>
        /// Reflection handles resolved once in the static constructor and then used as operands
        /// when emitting IL and custom attributes below.
        /// </summary>
        private static ConstructorInfo _oObjectIdentifierConstructor;
        private static ConstructorInfo _oAlternativeObjectIdentifierConstructor;

        private static MethodInfo _oIRequestContext_RootInstance;
        private static MethodInfo _oIRequestContext_Instance;
        private static MethodInfo _oIRequestContext_GetArgument;
        private static MethodInfo _oIRequestContext_GetRequestContents;


        private static MethodInfo _oIObjectOperations_GetObjectIdentifier;
        private static MethodInfo _oIObjectOperations_CreateObject;

        private static MethodInfo _oICollectionOperations_CreateItem;

        private static MethodInfo _oIFeedSerializer_LoadFromStream;

        private static ConstructorInfo _oXmlTypeAttribute_Constructor;
        private static ConstructorInfo _oSMERelationshipPropertyAttribute_Constructor;
        private static ConstructorInfo _oSMEResourceAttribute_Constructor;
        private static ConstructorInfo _oSMEObjectPropertyAttribute_Constructor;

        private static MethodInfo _oPropertyInfo_GetGetMethod;
        private static MethodInfo _oType_GetProperty;

        private static MethodInfo _oMethodInfo_Invoke;

        private static MethodInfo _oGetTypeFromHandle;
        private static MethodInfo _oEmit_ChangeType;

        /// <summary>
        /// Managers created during the current recursive build. It is non-null only while an
        /// outermost CreateFeedManager call is running, and it is only touched under the
        /// _oTypeToManager lock.
        /// </summary>
        private static Stack<FeedManager> _oNestedManagers;

        private IInstanceManager _oInstanceManager;
        /// <summary>
        /// _oType is the cache key and _oInstanceType the type the request instance is declared as.
        /// _oItemType is the instance type's element type when InstanceManager reports one, else
        /// null. _oObjectType is the type that one feed entry maps to.
        /// </summary>
        private Type _oType;
        private Type _oInstanceType;
        private Type _oItemType;
        private Type _oObjectType;

        /// <summary>
        /// Passed to DynamicHelper.GetModuleBuilder for every type emitted for this manager, so it
        /// decides which dynamic module receives them.
        /// </summary>
        private bool _bIsTransientType;

        private ConstructorInfo _oFeedConstructor;
        /// <summary>
        /// Describes the argument shape of the chosen feed constructor. CreateCreateFeedMethod and
        /// CreateCreateFeedEntryMethod push their arguments in the order it names.
        /// </summary>
        private ConstructorType _eFeedConstructorType;

        private ConstructorInfo _oFeedEntryConstructor;
        private ConstructorType _eFeedEntryConstructorType;

        /// <summary>
        /// Assigned only while emitting CreateObject. Empty means the object is built without the
        /// entry, so the feed-to-object mapping actions must copy the values afterwards.
        /// </summary>
        private ConstructorType _eObjectConstructorType;

        private Type _oFeedType;
        private Type _oFeedEntryType;

        /// <summary>
        /// Names of the dynamic types, kept so that other managers can resolve this manager's
        /// TypeBuilder by name before CreateType has completed.
        /// </summary>
        private string _strFeedTypeName;
        private string _strFeedEntryTypeName;

        /// <summary>
        /// Action lists built by CreateFeedEntryMappingActions, one for each direction of copying.
        /// </summary>
        private Action[] _oObjectToFeedEntryMappingActions;

        private RelatedResourceDetails[] _oRelatedResourceDetails;
        private Action[] _oFeedEntryToObjectMappingActions;

        /// <summary>
        /// Link format strings. Index i pairs with the i-th setter call emitted into _oUpdateLinks.
        /// </summary>
        private string[] _oLinksToUpdate;
        private bool _bIsSingleInstance = false;
        private IUpdateLinks _oUpdateLinks;

        private IFeedOperations _oFeedOperations;

        /// <summary>
        /// Records whether the feed entry type implements IObjectOperations or
        /// ICollectionOperations. The POST, PUT and DELETE handlers check these in that order
        /// before falling back to the instance manager.
        /// </summary>
        private bool _bFeedEntrySupportsObjectOperations;
        private bool _bFeedEntrySupportsCollectionOperations;

        /// <summary>
        /// Processors built lazily on first use and reused for every later copy through this
        /// manager.
        /// </summary>
        private IActionProcessor _oFeedToObjectActionProcessor;
        private IActionProcessor _oObjectToFeedActionProcessor;

        /// <summary>
        /// Emitted invokers keyed by service method name, with case ignored. The dictionary is
        /// locked on itself because one manager is shared by concurrent requests.
        /// </summary>
        private IDictionary<string, IMethodInvoker> _oNameToMethodInvoker;

        /// <summary>
        /// Identifier property found while emitting GetObjectIdentifier. It stays null until
        /// PostCreateTypes has run, or when no property is marked as identifier.
        /// </summary>
        private PropertyInfo _oIndexProperty;

        /// <summary>
        /// SME metadata for the resource, looked up from the schema in CreateTypes. It may be null,
        /// and several steps below then fall back to reflection-only rules.
        /// </summary>
        private ISMERuntimeObjectProperty _oMetaData;

        /// <summary>
        /// Characters that NormaliseName strips so that a CLR name, such as a generic type's, can
        /// serve as an XML type name.
        /// </summary>
        private static string[] InvalidCharacters =
            new string[] { "<", ">", "`", " ", ".", "=", "[", "]" };

        #endregion // Members

        #region Constructors

        /// <summary>
        /// Runs once per process. It subscribes to metadata cache changes and resolves the
        /// reflection handles that the IL emitters and attribute builders below use as operands.
        /// </summary>
        static FeedManager()
        {
            BindingFlags eFlags =
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            // Subscribing here ties cache eviction to the metadata cache for the lifetime of the
            // process.
            MetadataManager.CacheChanged += MetadataManager_CacheChanged;

            _oTypeToManager = new Dictionary<Type, FeedManager>();

            _oObjectIdentifierConstructor = typeof(ObjectIdentifierAttribute).GetConstructors()[0];
            _oAlternativeObjectIdentifierConstructor = typeof(ObjectIdentifierAttribute).GetConstructors()[0];

            Type oRequestContext = typeof(IRequestContext);
            // Getter methods are stored because the emitted code calls these interface properties
            // with callvirt.
            _oIRequestContext_RootInstance = oRequestContext.GetProperty("RootInstance", eFlags).GetGetMethod();
            _oIRequestContext_Instance = oRequestContext.GetProperty("Instance", eFlags).GetGetMethod();
            _oIRequestContext_GetArgument = oRequestContext.GetMethod("GetArgument", eFlags);
            _oIRequestContext_GetRequestContents = oRequestContext.GetMethod("GetRequestContents", eFlags);

            Type oObjectOperations = typeof(IObjectOperations);
            _oIObjectOperations_GetObjectIdentifier = oObjectOperations.GetMethod("GetObjectIdentifier", eFlags);
            _oIObjectOperations_CreateObject = oObjectOperations.GetMethod("CreateObject", eFlags);

            Type oCollectionOperations = typeof(ICollectionOperations);
            _oICollectionOperations_CreateItem = oCollectionOperations.GetMethod("CreateItem", eFlags);

            Type oFeedSerializer = typeof(IFeedSerializer);
            // IFeedSerializer may declare several LoadFromStream overloads. The one wanted takes
            // two parameters, and its first is the generic T; CreateLoadFeedEntryFromStreamMethod
            // later closes it over the feed entry type.
            foreach (MethodInfo oMethodInfo in oFeedSerializer.GetMethods(eFlags))
            {
                if (oMethodInfo.Name != "LoadFromStream")
                    continue;

                ParameterInfo[] oParameterInfos = oMethodInfo.GetParameters();
                if (oParameterInfos.Length != 2
                    || !oParameterInfos[0].ParameterType.IsGenericParameter)
                    continue;

                _oIFeedSerializer_LoadFromStream = oMethodInfo;
                break;
            }

            Type oType = typeof(Type);
            // Exact signatures pick single overloads for the reflection path that
            // CreateGetObjectIdentifierMethod emits for non-public object types.
            _oType_GetProperty = oType.GetMethod("GetProperty", new Type[] { typeof(string) });
            _oPropertyInfo_GetGetMethod = typeof(PropertyInfo).GetMethod("GetGetMethod", new Type[] { });

            _oMethodInfo_Invoke = typeof(MethodInfo).GetMethod("Invoke", new Type[] { typeof(object), typeof(object[]) });

            _oGetTypeFromHandle = oType.GetMethod("GetTypeFromHandle", new Type[] { typeof(RuntimeTypeHandle) });
            // Conversion target emitted for service method arguments that are not strings.
            _oEmit_ChangeType = typeof(Sage.Integration.Adapter.Emit).GetMethod("ChangeType", new Type[] { typeof(object), typeof(Type) });

            _oXmlTypeAttribute_Constructor = typeof(XmlTypeAttribute).GetConstructor(new Type[] { typeof(string) });

            _oSMERelationshipPropertyAttribute_Constructor = typeof(SMERelationshipPropertyAttribute).GetConstructor(new Type[] { });
            _oSMEResourceAttribute_Constructor = typeof(SMEResourceAttribute).GetConstructor(new Type[] { });
            _oSMEObjectPropertyAttribute_Constructor = typeof(SMEObjectPropertyAttribute).GetConstructor(new Type[] { });
        }

        /// <summary>
        /// A specific type evicts only its own manager, and a null type clears the whole cache.
        /// Managers already handed out keep working; only later lookups rebuild.
        /// </summary>
        private static void MetadataManager_CacheChanged(object sender, Type type)
        {
            lock (_oTypeToManager)
            {
                if (type != null)
                {
                    if (_oTypeToManager.TryGetValue(type, out FeedManager oManager))
                        _oTypeToManager.Remove(type);
                }
                else
                    _oTypeToManager.Clear();
            }
        }

        /// <summary>
        /// Returns the cached manager for the type or builds one. The context supplies the URI that
        /// names the schema and the instance manager. Monitor locks are re-entrant, so nested calls
        /// made on the same thread from CreateFeedEntryType go through.
        /// </summary>
        public static FeedManager GetFeedManager(Type type, IRequestContext context)
        {
            lock (_oTypeToManager)
            {
                // On a miss the manager is constructed and built inside the same lock.
                // CreateFeedManager is what puts it into the cache.
                if (!_oTypeToManager.TryGetValue(type, out FeedManager oFeedManager))
                {
                    oFeedManager = new FeedManager(type, context.InstanceManager);
                    CreateFeedManager(type, oFeedManager, context);
                }

                return oFeedManager;
            }
        }

        /// <summary>
        /// Keys on the runtime type of context.Instance but passes ObjectDetails.Type as the
        /// instance type. The manager's instance, item and object types therefore follow the
        /// request's object details rather than the runtime class.
        /// </summary>
        public static FeedManager GetFeedManager(RequestContext context)
        {
            lock (_oTypeToManager)
            {
                // The cache key is the runtime class, so a later request that reaches the same
                // class with different object details reuses the first manager built.
                Type oType = context.Instance.GetType();

                if (!_oTypeToManager.TryGetValue(oType, out FeedManager oFeedManager))
                {
                    oFeedManager = new FeedManager(oType, context.ObjectDetails.Type, context.InstanceManager);
                    CreateFeedManager(oType, oFeedManager, context);
                }

                return oFeedManager;
            }
        }

        /// <summary>
        /// Caches the manager before building it. A property graph that refers back to a type still
        /// being built then gets the same manager instead of recursing without end. Only the
        /// outermost call runs PostCreateTypes, over every manager of the build, because mapping
        /// actions and feed operations need every dynamic type of the graph to exist.
        /// </summary>
        private static void CreateFeedManager(Type type, FeedManager feedManager, IRequestContext context)
        {
            bool bRecursionRoot;

            lock (_oTypeToManager)
            {
                // A null stack marks the outermost call. Nested calls, made through
                // CreateFeedEntryType, push onto the stack that call created.
                if (_oNestedManagers == null)
                {
                    bRecursionRoot = true;
                    _oNestedManagers = new Stack<FeedManager>();
                }
                else
                    bRecursionRoot = false;

                _oNestedManagers.Push(feedManager);
                // Entered before CreateTypes so that recursive lookups for this type during the
                // build find this manager.
                _oTypeToManager[type] = feedManager;

                try
                {
                    // May create managers for property types recursively; each of them pushes onto
                    // the same stack.
                    feedManager.CreateTypes(context);
                    if (bRecursionRoot)
                    {
                        // Stack enumeration visits the most recently created managers first and
                        // the root manager last.
                        foreach (FeedManager oNestedFeedManager in _oNestedManagers)
                            oNestedFeedManager.PostCreateTypes();

                        // Cleared so that the next top-level build starts with a new stack.
                        _oNestedManagers = null;
                    }
                }
                catch
                {
                    // A failed build leaves none of its managers cached, and the root call ends it
                    // so the next request starts a fresh build.
                    if (bRecursionRoot)
                    {
                        foreach (FeedManager oNestedFeedManager in _oNestedManagers)
                            _oTypeToManager.Remove(oNestedFeedManager._oType);
                        _oNestedManagers = null;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Uses the cache key as the instance type as well.
        /// </summary>
        protected FeedManager(Type type, IInstanceManager instanceManager)
            : this(type, type, instanceManager)
        { }

        protected FeedManager(Type type, Type instanceType, IInstanceManager instanceManager)
        {
            _oInstanceManager = instanceManager;

            _oType = type;
            // A null instance type falls back to the key type. When GetItemType reports an item
            // type, entries map to that item type; otherwise _oObjectType is the instance type
            // itself.
            _oInstanceType = instanceType == null ? type : instanceType;
            _oItemType = InstanceManager.GetItemType(_oInstanceType);
            _oObjectType = _oItemType == null ? _oInstanceType : _oItemType;

            _oNameToMethodInvoker = new Dictionary<string, IMethodInvoker>(StringComparer.InvariantCultureIgnoreCase);
            // Decided once, so that every type emitted for this manager goes to the same module.
            _bIsTransientType = DynamicHelper.IsTransientType(_oObjectType);
        }

        #endregion // Constructors

        #region RequestProcessor.FeedManager Members

        /// <summary>
        /// False until CreateUpdateLinks has run inside PostCreateTypes; from then on it is true
        /// for key types that are not IEnumerable.
        /// </summary>
        public bool IsSingleInstance
        {
            get { return _bIsSingleInstance; }
        }

        /// <summary>
        /// Set as a side effect of emitting GetObjectIdentifier.
        /// </summary>
        public PropertyInfo IndexProperty
        {
            get { return _oIndexProperty; }
        }

        private bool IsTransientType
        {
            get { return _bIsTransientType; }
        }

        #endregion // RequestProcessor.FeedManager Members

        #region Helpers

        /// <summary>
        /// Delegates to the emitted IFeedOperations, which exists only after PostCreateTypes.
        /// </summary>
        public object GetObjectIdentifier(IRequestContext context, object instance, FeedEntry feedEntry)
        {
            return _oFeedOperations.GetObjectIdentifier(context, instance, feedEntry);
        }

        #endregion // Helpers

        #region Request handling methods

        /// <summary>
        /// Routes by HTTP verb. Any other verb ends in a DiagnosesException with status 405.
        /// </summary>
        public void ProcessRequest(RequestContext context)
        {
            switch (context.Request.Verb)
            {
                case RequestVerb.Post:
                    OnPostRequest(context);
                    break;
                case RequestVerb.Get:
                    OnGetRequest(context);
                    break;
                case RequestVerb.Put:
                    OnUpdateRequest(context);
                    break;
                case RequestVerb.Delete:
                    OnDeleteRequest(context);
                    break;
                default: // Just to here to ensure that we get a proper compile error if a new verb gets added later
                    throw new DiagnosesException(Severity.Error, Resources.ErrorUnsupportedMethod,
                        DiagnosisCode.BadRequest, HttpStatusCode.MethodNotAllowed);
            }
        }

        /// <summary>
        /// Overload for callers that need only the object; the entry is dropped.
        /// </summary>
        public object LoadRequest(RequestContext context)
        {
            FeedEntry oFeedEntry;
            return LoadRequest(context, out oFeedEntry);
        }

        /// <summary>
        /// First creates an empty entry, then lets the request serializer fill it from the stream,
        /// and then converts the entry into a newly created object. The entry is also handed back
        /// so that POST can call the entry's own add operations.
        /// </summary>
        private object LoadRequest(RequestContext context, out FeedEntry feedEntry)
        {
            feedEntry = CreateFeedEntryInstance(context, null);

            _oFeedOperations.LoadFeedEntryFromStream((IFeedSerializer)context.Request.Serializer, feedEntry, context.Request.Stream);
            return CopyFeedEntryToInstance(context, feedEntry, null);
        }

        /// <summary>
        /// Converts an entry into an object. A null instance is created through the emitted
        /// CreateObject, unless the entry is null too, in which case the result is null. When
        /// present, the Processed map stops the same entry or object from being copied twice within
        /// one object graph.
        /// </summary>
        public object CopyFeedEntryToInstance(IRequestContext context, FeedEntry feedEntry, object instance)
        {
            if (instance == null)
            {
                if (feedEntry == null)
                    return null;

                // The emitted CreateObject pushes null when it finds neither an operations
                // interface, a constructor nor a create method.
                instance = _oFeedOperations.CreateObject(context, feedEntry);
            }

            IDictionary<object, object> dicProcessed = context.Processed;

            if (dicProcessed != null)
            {
                // A hit on either key returns the earlier result, which is how cycles in the entry
                // graph end. For example, an entry already copied returns its object without
                // running the mapping again.
                if (dicProcessed.TryGetValue(instance, out object oProcessed))
                    return oProcessed;
                else if (dicProcessed.TryGetValue(feedEntry, out oProcessed))
                    return oProcessed;
            }

            // A non-Empty constructor type means the object's constructor already received the
            // entry, so running the mapping actions is skipped.
            if (_eObjectConstructorType == ConstructorType.Empty
                && feedEntry != null)
            {
                // Built on first use from the feed-to-object actions. OnUpdateRequest uses and
                // fills the same field.
                if (_oFeedToObjectActionProcessor == null)
                    _oFeedToObjectActionProcessor = ActionProcessor.GetProcessor(
                        _oFeedEntryToObjectMappingActions, _oFeedEntryType, instance);

                _oFeedToObjectActionProcessor.Process(feedEntry, instance, context);
            }

            // The result is recorded only after mapping, under both the entry and the object.
            if (dicProcessed != null)
            {
                dicProcessed[feedEntry] = instance;
                dicProcessed[instance] = instance;
            }

            return instance;
        }

        /// <summary>
        /// Fills an existing list from a feed, converting each entry with this manager's
        /// CopyFeedEntryToInstance. An instance that is not an IList returns null and leaves the
        /// feed unread.
        /// </summary>
        public object CopyFeedToInstance(IRequestContext context, IFeed feed, object instance)
        {
            IDictionary<object, object> dicProcessed = context.Processed;

            if (dicProcessed != null)
            {
                if (dicProcessed.TryGetValue(instance, out object oProcessed))
                    return oProcessed;
                else if (dicProcessed.TryGetValue(feed, out oProcessed))
                    return oProcessed;
            }

            IList oList = instance as IList;
            if (oList == null)
                return oList;

            foreach (FeedEntry oFeedEntry in feed.Entries)
            {
                // Each entry starts with a null instance, so CreateObject builds a new item before
                // mapping, unless Processed already holds an item for that entry.
                object oItem = CopyFeedEntryToInstance(context, oFeedEntry, null);
                oList.Add(oItem);
            }

            if (dicProcessed != null)
            {
                dicProcessed[feed] = instance;
                dicProcessed[instance] = instance;
            }

            return instance;
        }

        /// <summary>
        /// Converts an object into an entry. The emitted CreateFeedEntry runs the matched
        /// constructor, and only when that constructor is parameterless do the object-to-feed
        /// mapping actions copy property values. A null instance yields an unmapped entry, which
        /// LoadRequest and OnUpdateRequest use as the target for deserialisation.
        /// </summary>
        public FeedEntry CopyInstanceToFeedEntry(IRequestContext context, object instance, FeedEntry feedEntry)
        {
            if (feedEntry == null)
                feedEntry = _oFeedOperations.CreateFeedEntry(context, instance);

            if (_eFeedEntryConstructorType == ConstructorType.Empty
                && instance != null)
            {
                // Built once from the object-to-feed actions and reused for every later entry of
                // this manager.
                if (_oObjectToFeedActionProcessor == null)
                    _oObjectToFeedActionProcessor = ActionProcessor.GetProcessor(
                        _oObjectToFeedEntryMappingActions, _oObjectType, feedEntry);

                if (instance != null)
                    _oObjectToFeedActionProcessor.Process(instance, feedEntry, context);
            }

            return feedEntry;
        }

        /// <summary>
        /// For example, null and -1 count as default, while 0, 5 and '5' do not.
        /// </summary>
        private bool IsDefaultId(object id)
        {
            return id == null || (id is int && (int)id == DefaultId);
        }

        /// <summary>
        /// Builds the response entry for an add, update or method result. A null identifier becomes
        /// DefaultId, so the entry keeps the request URI as its id.
        /// </summary>
        private void SaveResponse(RequestContext context, object instance)
        {
            // The caller picked this manager by the response's runtime type, so the entry is
            // shaped for that type rather than for the requested collection.
            FeedEntry oFeedEntry = CreateFeedEntryInstance(context, instance);

            object oId = _oFeedOperations.GetObjectIdentifier(context, instance, oFeedEntry);

            OnPostGetFeedEntry(oFeedEntry, context, oId == null ? DefaultId : oId);
            context.Request.Response.FeedEntry = oFeedEntry;
        }

        /// <summary>
        /// Runs on the manager of the target resource. The response is rendered by the manager of
        /// the response's runtime type, which may be a different manager.
        /// </summary>
        protected void OnPostRequest(RequestContext context)
        {
            // A service method segment in the URI turns the POST into a method call instead of a
            // create.
            if (!string.IsNullOrEmpty(context.Uri.ServiceMethod))
            {
                OnMethodPostRequest(context);
                return;
            }

            FeedEntry oFeedEntry;
            object oInstance = LoadRequest(context, out oFeedEntry);

            object oResponse = null;

            // The entry type's own operations take precedence over the instance manager, in the
            // same order the PUT and DELETE handlers use.
            if (_bFeedEntrySupportsObjectOperations)
                oResponse = ((IObjectOperations)oFeedEntry).AddObject(context, oInstance);
            else if (_bFeedEntrySupportsCollectionOperations)
                oResponse = ((ICollectionOperations)oFeedEntry).AddItem(context, oInstance);
            else
                oResponse = _oInstanceManager.AddObject(context, oInstance);

            // A null result means there is nothing to return, so the response is empty with status
            // 204.
            if (oResponse != null)
            {
                FeedManager oFeedManager = GetFeedManager(oResponse.GetType(), context);
                oFeedManager.SaveResponse(context, oResponse);
            }
            else
                context.Request.Response.StatusCode = HttpStatusCode.NoContent;
        }

        /// <summary>
        /// Builds each invoker once per name under the lock but calls it outside the lock, so a
        /// slow method does not hold up other requests on this manager. A null result leaves the
        /// response untouched.
        /// </summary>
        protected void OnMethodPostRequest(RequestContext context)
        {
            IMethodInvoker oMethodInvoker;
            string strName;

            lock (_oNameToMethodInvoker)
            {
                strName = context.Uri.ServiceMethod;

                if (!_oNameToMethodInvoker.TryGetValue(strName, out oMethodInvoker))
                {
                    oMethodInvoker = CreateMethodInvoker(strName);
                    _oNameToMethodInvoker[strName] = oMethodInvoker;
                }
            }

            object oResponse = oMethodInvoker.Invoke(context);

            if (oResponse != null)
            {
                FeedManager oFeedManager = GetFeedManager(oResponse.GetType(), context);
                oFeedManager.SaveResponse(context, oResponse);
            }
        }

        /// <summary>
        /// Emits a class whose Invoke(IRequestContext) calls the named public instance method of
        /// the instance type on context.Instance, reading each argument from the request. For
        /// Approve(int amount, Order order), where InstanceManager.IsReferenceType rejects int and
        /// accepts Order, amount becomes GetArgument("amount") converted by ChangeType and unboxed
        /// to int, and order becomes GetRequestContents(typeof(Order)) cast to Order. An unknown
        /// name throws ArgumentException.
        /// </summary>
        private IMethodInvoker CreateMethodInvoker(string name)
        {
            MethodInfo oInstanceMethod = _oInstanceType.GetMethod(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);

            if (oInstanceMethod == null)
                throw new ArgumentException(string.Format(Resources.ErrorMethodNotFound, name));

            // A fresh GUID name keeps each emitted type unique within the shared module.
            TypeBuilder oTypeBuilder = DynamicHelper.GetModuleBuilder(IsTransientType).DefineType(
                "MethodInvoker" + Guid.NewGuid().ToString("N"), TypeAttributes.Public);
            oTypeBuilder.AddInterfaceImplementation(typeof(IMethodInvoker));

            oTypeBuilder.DefineDefaultConstructor(MethodAttributes.Public);

            Type[] oParameterTypes = new Type[] { typeof(IRequestContext) };
            string[] oParameterNames = new string[] { "requestContext" };

            MethodBuilder oMethodBuilder = oTypeBuilder.DefineMethod(
                "Invoke", MethodAttributes.Virtual | MethodAttributes.Public, typeof(object), oParameterTypes);
            IILGenerator oIL = ILGeneratorFactory.GetIILGenerator(oMethodBuilder, oParameterTypes, oParameterNames);

            oIL.Emit(OpCodes.Ldarg_1); // Push parameter 2 (requestContext) on the Evaluation stack
            oIL.Emit(OpCodes.Castclass, typeof(IRequestContext));
            // context.Instance becomes the call target and stays on the stack beneath the
            // arguments pushed next.
            oIL.Emit(OpCodes.Callvirt, _oIRequestContext_Instance); // Push context.Instance on the Evaluation stack

            // Arguments are pushed in declaration order, which matches the method's parameter
            // list.
            foreach (ParameterInfo oParameterInfo in oInstanceMethod.GetParameters())
            {
                // Reference-typed parameters come from the request body, deserialised as their
                // declared type. All other parameters come from named request arguments.
                if (InstanceManager.IsReferenceType(oParameterInfo.ParameterType))
                {
                    // Push parameter 2 (requestContext) on the Evaluation stack
                    oIL.Emit(OpCodes.Ldarg_1);
                    oIL.Emit(OpCodes.Ldtoken, oParameterInfo.ParameterType); // Push parameter Type on the Evaluation stack
                    oIL.Emit(OpCodes.Call, _oGetTypeFromHandle); // Get Type Value
                    oIL.Emit(OpCodes.Callvirt, _oIRequestContext_GetRequestContents); // Push context.GetRequestContents(type) on the Evaluation stack
                    oIL.Emit(OpCodes.Castclass, oParameterInfo.ParameterType);
                }
                else
                {
                    // Push parameter 2 (requestContext) on the Evaluation stack
                    oIL.Emit(OpCodes.Ldarg_1);
                    oIL.Emit(OpCodes.Ldstr, oParameterInfo.Name); // Push parameter name on the Evaluation stack
                    oIL.Emit(OpCodes.Callvirt, _oIRequestContext_GetArgument); // Push context.GetArgument(name) on the Evaluation stack
                    if (oParameterInfo.ParameterType != typeof(string))
                    {
                        // The argument is text, so it is converted to the parameter's type.
                        oIL.Emit(OpCodes.Ldtoken, oParameterInfo.ParameterType);
                        oIL.Emit(OpCodes.Call, _oGetTypeFromHandle);
                        oIL.Emit(OpCodes.Call, _oEmit_ChangeType);
                        oIL.Emit(OpCodes.Unbox_Any, oParameterInfo.ParameterType);
                    }
                }
            }

            // A plain call rather than callvirt, so the instance type's own method body runs.
            oIL.Emit(OpCodes.Call, oInstanceMethod); // Push instance.Method(arguments) on the Evaluation stack

            if (oInstanceMethod.ReturnType == typeof(void))
                oIL.Emit(OpCodes.Ldnull); // Make sure the evaluation stack has an empty value since null gets returned from the method
            else if (oInstanceMethod.ReturnType.IsValueType)
                oIL.Emit(OpCodes.Box, oInstanceMethod.ReturnType); // A value-typed result is boxed for the object return type

            oIL.Emit(OpCodes.Ret);

            // The invoker holds no state of its own, so one object serves every request for that
            // name.
            return Activator.CreateInstance(oTypeBuilder.CreateType()) as IMethodInvoker;
        }

        /// <summary>
        /// Answers a $schema request with the XML schema of the feed entry type, sent as XML.
        /// </summary>
        protected void OnGetSchema(RequestContext context)
        {
            string strSchema = MetadataManager.GetSchema(_oFeedEntryType);

            context.Request.Response.ContentType = MediaType.Xml;
            context.Request.Response.Xml = strSchema;
        }

        /// <summary>
        /// A system segment in the URI means the schema was requested. Otherwise an enumerable
        /// instance becomes a feed and anything else a single entry, and a schema link is added
        /// when the URI asks for one.
        /// </summary>
        protected void OnGetRequest(RequestContext context)
        {
            if (InstanceManager.HasSystemSegment(context.Uri))
            {
                OnGetSchema(context);
                return;
            }

            IEnumerable oInstance = context.Instance as IEnumerable;

            if (oInstance != null)
            {
                IFeed oFeed = CreateFeedInstance(context, context.Instance);

                // The emitted CreateFeed may hand the instance to a feed constructor that fills in
                // the entries itself. Only a feed that comes back empty is filled here.
                if (oFeed.Entries.Count == 0)
                {
                    int iCount = 0;

                    foreach (object oObject in oInstance)
                    {
                        // Each element is rendered with this manager, whose entry type and
                        // operations were built for the item type.
                        FeedEntry oFeedEntry = CreateFeedEntryInstance(context, oObject);

                        object oId = _oFeedOperations.GetObjectIdentifier(context, oObject, oFeedEntry);

                        // Without an identifier, the element's position stands in as its id; for
                        // example, the third element gets 2.
                        OnPostGetFeedEntry(oFeedEntry, context, oId == null ? iCount : oId);
                        oFeed.Entries.Add(oFeedEntry);
                        iCount++;
                    }
                }

                OnPostGetFeed(oFeed, context);
                context.Request.Response.Feed = oFeed;
            }
            else
            {
                FeedEntry oFeedEntry = CreateFeedEntryInstance(context, context.Instance);

                object oId = _oFeedOperations.GetObjectIdentifier(context, context.Instance, oFeedEntry);

                OnPostGetFeedEntry(oFeedEntry, context, oId == null ? DefaultId : oId);
                context.Request.Response.FeedEntry = oFeedEntry;
            }

            if (context.Request.Uri.IncludeSchema)
            {
                SDataUri oSDataUri = new SDataUri();

                oSDataUri
                    .BuildLocalPath(context.Request.Uri.CollectionType)
                    .AppendPath("$schema");

                // The link carries the inline schema of the entry type together with the
                // collection path ending in $schema.
                SchemaFeedLink oSchemaFeedLink = new SchemaFeedLink(oSDataUri.Uri.ToString(), MetadataManager.GetInlineSchema(_oFeedEntryType));

                if (oInstance == null)
                {
                    // Only GETing a FeedEntry...we can add the SchemaFeedLink directly to it
                    if (context.Request.Response.FeedEntry != null)
                        context.Request.Response.FeedEntry.Links.Add(oSchemaFeedLink);
                }
                else
                {
                    // Response is an IFeed. However, only Atom feeds let us add the SchemaFeedLink to the IFeed, for
                    // other formats, we have to add it to the first item in the feed

                    IFeed oFeed = context.Request.Response.Feed;

                    if ((context.Request.ContentType == MediaType.Entry || context.Request.Uri.Format == MediaType.Entry)
                        && oFeed.Entries.Count > 0)
                        oFeed.Entries[0].Links.Add(oSchemaFeedLink);
                    else
                        oFeed.Links.Add(oSchemaFeedLink);
                }
            }
        }

        /// <summary>
        /// Quotes string ids so they read as SData predicates: abc becomes 'abc', while 'abc' stays
        /// as it is, and ints stay bare. It then adds the update links and related links, sets the
        /// id and self links, and last fetches included resources, which need the related links
        /// added just before.
        /// </summary>
        private void OnPostGetFeedEntry(FeedEntry feedEntry,
            RequestContext context, object id)
        {
            if (id != null && id is string)
            {
                string strId = (string)id;

                if (!strId.StartsWith("'"))
                    id = string.Format("'{0}'", strId);
            }

            UpdateFeedEntryLinks(feedEntry, context.Request, id);
            UpdateFeedEntryRelatedResources(feedEntry, context.Request, id);

            UpdateFeedEntry(context.Request, feedEntry, id);

            GetIncludedResources(context, feedEntry);
        }

        private void OnPostGetFeed(IFeed feed, RequestContext context)
        {
            UpdateFeedLinks(feed, context.Request);
        }

        /// <summary>
        /// For each related resource with an entry property, it embeds the resource when the
        /// metadata includes it by default or when the request's inclusion tree names it at Related
        /// level. The related link's URI is requested through the instance manager, passing on the
        /// child inclusion tree. The property then receives a whole feed for collections, or
        /// otherwise the first feed entry or the single entry.
        /// </summary>
        private void GetIncludedResources(RequestContext context, FeedEntry entry)
        {
            SDataUri oListUri = new SDataUri(context.Uri);

            foreach (RelatedResourceDetails oResourceDetails in _oRelatedResourceDetails)
            {
                if (oResourceDetails.Property == null)
                    continue;

                // Without an inclusion tree in the URI, only include-by-default resources are
                // fetched.
                InclusionNode oResourceTree = oListUri.InclusionTree == null ? null : oListUri.InclusionTree.GetChild(oResourceDetails.Name);

                if (oResourceDetails.IncludeByDefault
                    || (oResourceTree != null && oResourceTree.Level == InclusionNode.InclusionLevel.Related))
                {
                    // Links are matched by payload path, so the related link from
                    // UpdateFeedEntryRelatedResources must already be on the entry.
                    FeedLink oFeedLink = entry.Links.Find(oResourceDetails.PayloadPath);

                    if (oFeedLink != null)
                    {
                        SDataUri oUri = new SDataUri(oFeedLink.Uri);

                        if (oResourceTree != null)
                            oUri.Include = oResourceTree.ToString();

                        // A new request, so the nested resource passes through the whole pipeline
                        // with its own manager.
                        Sage.Integration.Messaging.Request oRequest = new Sage.Integration.Messaging.Request(context.Request.Messaging, context.Request.Protocol, oUri);
                        _oInstanceManager.ProcessRequest(oRequest);

                        if (oResourceDetails.IsCollection)
                        {
                            if (oRequest.Response.Feed != null)
                                oResourceDetails.Property.SetValue(entry, oRequest.Response.Feed, null);
                        }
                        else
                        {
                            if (oRequest.Response.Feed != null && oRequest.Response.Feed.Entries.Count > 0)
                                oResourceDetails.Property.SetValue(entry, oRequest.Response.Feed.Entries[0], null);
                            else if (oRequest.Response.FeedEntry != null)
                                oResourceDetails.Property.SetValue(entry, oRequest.Response.FeedEntry, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike POST, the body is mapped onto the existing context.Instance instead of onto a
        /// newly created object. The processor is the same one CopyFeedEntryToInstance uses.
        /// </summary>
        protected void OnUpdateRequest(RequestContext context)
        {
            FeedEntry oFeedEntry = CreateFeedEntryInstance(context, null);

            _oFeedOperations.LoadFeedEntryFromStream((IFeedSerializer)context.Request.Serializer, oFeedEntry, context.Request.Stream);

            if (_eObjectConstructorType == ConstructorType.Empty)
            {
                if (_oFeedToObjectActionProcessor == null)
                    _oFeedToObjectActionProcessor = ActionProcessor.GetProcessor(_oFeedEntryToObjectMappingActions, _oFeedEntryType, context.Instance);

                _oFeedToObjectActionProcessor.Process(oFeedEntry, context.Instance, context);
            }

            object oResponse = null;

            if (_bFeedEntrySupportsObjectOperations)
                oResponse = ((IObjectOperations)oFeedEntry).UpdateObject(context, context.Instance);
            else if (_bFeedEntrySupportsCollectionOperations)
                oResponse = ((ICollectionOperations)oFeedEntry).UpdateItem(context, context.Instance);
            else
                oResponse = _oInstanceManager.UpdateObject(context, context.Instance);

            // A returned object is rendered with status 200, and a null result gives 204.
            if (oResponse != null)
            {
                FeedManager oFeedManager = GetFeedManager(oResponse.GetType(), context);
                oFeedManager.SaveResponse(context, oResponse);
                context.Request.Response.StatusCode = HttpStatusCode.OK;
            }
            else
                context.Request.Response.StatusCode = HttpStatusCode.NoContent;
        }

        /// <summary>
        /// The entry is built from the current instance only to reach its RemoveObject or
        /// RemoveItem. Every path answers 204.
        /// </summary>
        protected void OnDeleteRequest(RequestContext context)
        {
            if (_bFeedEntrySupportsObjectOperations)
                ((IObjectOperations)CreateFeedEntryInstance(context, context.Instance)).RemoveObject(context, context.Instance);
            else if (_bFeedEntrySupportsCollectionOperations)
                ((ICollectionOperations)CreateFeedEntryInstance(context, context.Instance)).RemoveItem(context, context.Instance);
            else
                _oInstanceManager.RemoveObject(context, context.Instance);

            context.Request.Response.StatusCode = HttpStatusCode.NoContent;
        }

        #endregion // Request handling methods

        #region Helper Methods

        /// <summary>
        /// Finds or emits the feed and entry types, and looks up the resource metadata by name.
        /// </summary>
        private void CreateTypes(IRequestContext context)
        {
            FindExternalFeedTypes();
            bool bIncludeSchema = InstanceManager.HasSystemSegment(context.Uri);

            // The schema name comes from the last path segment in lower case, or from the one
            // before it when a system segment ends the URI. For example, .../Orders and
            // .../Orders/$schema both give orders. GetSchema may change the name through ref.
            XmlQualifiedName qName = new XmlQualifiedName(context.Uri.PathSegments[context.Uri.PathSegments.Length - (bIncludeSchema ? 2 : 1)].Text.ToLower());

            XmlSchemaSet oSchema = _oInstanceManager.GetSchema(context, ref qName);
            _oMetaData = FindSchema(oSchema, qName);

            // The second naming tried is the same name with --type appended; the result stays null
            // if neither matches.
            if (_oMetaData == null)
                _oMetaData = FindSchema(
                oSchema, new XmlQualifiedName(qName.Name + "--type", qName.Namespace));

            TypeBuilder oFeedEntryTypeBuilder = null;
            TypeBuilder oFeedTypeBuilder = null;

            // Both builders are defined before either type is created. The feed type can then be
            // closed over the entry type, found by its GUID name through the module, while it is
            // still a TypeBuilder.
            if (_oFeedEntryType == null
                || _oFeedType == null)
            {
                if (_oFeedEntryType == null)
                {
                    _strFeedEntryTypeName = "DynamicFeedEntry" + Guid.NewGuid().ToString("N");
                    oFeedEntryTypeBuilder = DynamicHelper.GetModuleBuilder(IsTransientType).DefineType(
                       _strFeedEntryTypeName, TypeAttributes.Public, typeof(FeedEntry));
                }

                if (_oFeedType == null)
                {
                    Type oFeedType;

                    // When only the entry type came from an external assembly, the dynamic feed
                    // derives from Feed of that external type.
                    if (_oFeedEntryType == null)
                        oFeedType = typeof(Feed<>).MakeGenericType(
                            DynamicHelper.GetModuleBuilder(IsTransientType).GetType(_strFeedEntryTypeName));
                    else
                        oFeedType = typeof(Feed<>).MakeGenericType(_oFeedEntryType);

                    _strFeedTypeName = "DynamicFeed" + Guid.NewGuid().ToString("N");
                    oFeedTypeBuilder = DynamicHelper.GetModuleBuilder(IsTransientType).DefineType(
                        _strFeedTypeName, TypeAttributes.Public, oFeedType);
                }
            }

            // CreateFeedEntryType may recurse into other managers, which resolve this manager's
            // types by name in the meantime. The entry type is created before the feed type whose
            // generic base refers to it.
            if (_oFeedEntryType == null)
            {
                _oFeedEntryType = CreateFeedEntryType(_oMetaData, context, oFeedEntryTypeBuilder);
                FindFeedEntryConstructor(_oFeedEntryType);
            }

            if (_oFeedType == null)
            {
                _oFeedType = CreateFeedType(_oMetaData, oFeedTypeBuilder);
                FindFeedConstructor(_oFeedType);
            }
        }

        /// <summary>
        /// Runs after every manager of the build has its types. _eObjectConstructorType is assigned
        /// only inside CreateFeedOperations, so at this check it still holds its default, Empty.
        /// CreateUpdateLinks must come before CreateRelatedResourceDetails because it sets
        /// IsSingleInstance, which picks the related link formats.
        /// </summary>
        private void PostCreateTypes()
        {
            if (_eFeedEntryConstructorType == ConstructorType.Empty
                || _eObjectConstructorType == ConstructorType.Empty)
            {
                CreateFeedEntryMappingActions();
            }

            CreateUpdateLinks();
            CreateRelatedResourceDetails(_oMetaData);

            CreateFeedOperations();

            // Cached as flags so the handlers test a bool instead of the type on each request.
            _bFeedEntrySupportsObjectOperations = typeof(IObjectOperations).IsAssignableFrom(_oFeedEntryType);
            _bFeedEntrySupportsCollectionOperations = typeof(ICollectionOperations).IsAssignableFrom(_oFeedEntryType);
        }

        /// <summary>
        /// Emits one IFeedOperations class with CreateObject, GetObjectIdentifier,
        /// LoadFeedEntryFromStream, CreateFeed and CreateFeedEntry, and keeps a single instance of
        /// it. Emitting CreateObject also sets _eObjectConstructorType, and emitting
        /// GetObjectIdentifier sets _oIndexProperty.
        /// </summary>
        private void CreateFeedOperations()
        {
            TypeBuilder oTypeBuilder = DynamicHelper.GetModuleBuilder(IsTransientType).DefineType(
                "FeedOperations" + Guid.NewGuid().ToString("N"), TypeAttributes.Public);
            oTypeBuilder.AddInterfaceImplementation(typeof(IFeedOperations));

            oTypeBuilder.DefineDefaultConstructor(MethodAttributes.Public);

            CreateCreateObjectMethod(oTypeBuilder);
            CreateGetObjectIdentifierMethod(oTypeBuilder);
            CreateLoadFeedEntryFromStreamMethod(oTypeBuilder);

            CreateCreateFeedMethod(oTypeBuilder);
            CreateCreateFeedEntryMethod(oTypeBuilder);

            _oFeedOperations = (IFeedOperations)Activator.CreateInstance(oTypeBuilder.CreateType());
        }

        /// <summary>
        /// The emitted CreateFeed(context, component) pushes arguments in the order the chosen
        /// constructor expects. For Empty nothing is pushed and the parameterless constructor runs;
        /// for example, InstanceContext pushes component and then context.
        /// </summary>
        private void CreateCreateFeedMethod(TypeBuilder typeBuilder)
        {
            Type[] oParameterTypes = new Type[] { typeof(IRequestContext), typeof(object) };
            string[] oParameterNames = new string[] { "requestContext", "component" };

            MethodBuilder oMethodBuilder = typeBuilder.DefineMethod(
                "CreateFeed", MethodAttributes.Virtual | MethodAttributes.Public, typeof(IFeed), oParameterTypes);
            IILGenerator oIL = ILGeneratorFactory.GetIILGenerator(oMethodBuilder, oParameterTypes, oParameterNames);

            switch (_eFeedConstructorType)
            {
                case ConstructorType.ContextInstance:
                    oIL.Emit(OpCodes.Ldarg_1);
                    oIL.Emit(OpCodes.Ldarg_2);
                    break;
                case ConstructorType.Instance:
                    oIL.Emit(OpCodes.Ldarg_2);
                    break;
                case ConstructorType.InstanceContext:
                    oIL.Emit(OpCodes.Ldarg_2);
                    oIL.Emit(OpCodes.Ldarg_1);
                    break;
            }

            oIL.Emit(OpCodes.Newobj, _oFeedConstructor);
            oIL.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Same argument shapes as CreateFeed, but using the entry constructor, so
        /// CreateFeedEntry(context, null) still reaches a constructor taking an instance.
        /// </summary>
        private void CreateCreateFeedEntryMethod(TypeBuilder typeBuilder)
        {
            Type[] oParameterTypes = new Type[] { typeof(IRequestContext), typeof(object) };
            string[] oParameterNames = new string[] { "requestContext", "component" };

            MethodBuilder oMethodBuilder = typeBuilder.DefineMethod
                ("CreateFeedEntry", MethodAttributes.Virtual | MethodAttributes.Public, typeof(FeedEntry), oParameterTypes);
            IILGenerator oIL = ILGeneratorFactory.GetIILGenerator(oMethodBuilder, oParameterTypes, oParameterNames);

            switch (_eFeedEntryConstructorType)
            {
                case ConstructorType.ContextInstance:
                    oIL.Emit(OpCodes.Ldarg_1);
                    oIL.Emit(OpCodes.Ldarg_2);
                    break;
                case ConstructorType.Instance:
                    oIL.Emit(OpCodes.Ldarg_2);
                    break;
                case ConstructorType.InstanceContext:
                    oIL.Emit(OpCodes.Ldarg_2);
                    oIL.Emit(OpCodes.Ldarg_1);
                    break;
            }

            oIL.Emit(OpCodes.Newobj, _oFeedEntryConstructor);
            oIL.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Emits CreateObject(context, feedEntry) from the first case that applies. In order: a key
        /// type implementing IObjectOperations calls context.Instance.CreateObject;
        /// ICollectionOperations calls CreateItem; an entry type implementing IObjectOperations
        /// calls feedEntry.CreateObject. After that come a constructor on the object type that
        /// accepts the entry, then a parameterless create method on the key type, and finally null.
        /// </summary>
        private void CreateCreateObjectMethod(TypeBuilder typeBuilder)
        {
            Type[] oParameterTypes = new Type[] { typeof(IRequestContext), typeof(FeedEntry) };
            string[] oParameterNames = new string[] { "requestContext", "feedEntry" };

            MethodBuilder oMethodBuilder = typeBuilder.DefineMethod
                ("CreateObject", MethodAttributes.Virtual | MethodAttributes.Public, typeof(object), oParameterTypes);
            IILGenerator oIL = ILGeneratorFactory.GetIILGenerator(oMethodBuilder, oParameterTypes, oParameterNames);

            if (typeof(IObjectOperations).IsAssignableFrom(_oType))
            {
                oIL.Emit(OpCodes.Ldarg_1);
                oIL.Emit(OpCodes.Callvirt, _oIRequestContext_Instance); // Load Instance of context
                oIL.Emit(OpCodes.Castclass, typeof(IObjectOperations));
                oIL.Emit(OpCodes.Ldarg_1); // Load context
                oIL.Emit(OpCodes.Callvirt, _oIObjectOperations_CreateObject); // context.Instance.CreateObject(context)
            }
            else if (typeof(ICollectionOperations).IsAssignableFrom(_oType))
            {
                oIL.Emit(OpCodes.Ldarg_1);
                oIL.Emit(OpCodes.Callvirt, _oIRequestContext_Instance); // Load Instance of context
                oIL.Emit(OpCodes.Castclass, typeof(ICollectionOperations));
                oIL.Emit(OpCodes.Ldarg_1); // Load context
                oIL.Emit(OpCodes.Callvirt, _oICollectionOperations_CreateItem); // context.Instance.CreateItem(context)
            }
            else if (typeof(IObjectOperations).IsAssignableFrom(_oFeedEntryType))
            {
                oIL.Emit(OpCodes.Ldarg_2); // Load feedEntry
                oIL.Emit(OpCodes.Castclass, typeof(IObjectOperations));
                oIL.Emit(OpCodes.Ldarg_1); // Load context
                oIL.Emit(OpCodes.Callvirt, _oIObjectOperations_CreateObject); // feedEntry.CreateObject(context)
            }
            else
            {
                ConstructorInfo oObjectConstructor = null;
                // Here the entry plays the role of the instance the constructor must accept, alone
                // or paired with the context.
                FindConstructorWorker(_oObjectType, typeof(FeedEntry), out oObjectConstructor, out _eObjectConstructorType);

                if (oObjectConstructor != null)
                {
                    switch (_eObjectConstructorType)
                    {
                        case ConstructorType.ContextInstance:
                            oIL.Emit(OpCodes.Ldarg_1);
                            oIL.Emit(OpCodes.Ldarg_2);
                            break;
                        case ConstructorType.Instance:
                            oIL.Emit(OpCodes.Ldarg_2);
                            break;
                        case ConstructorType.InstanceContext:
                            oIL.Emit(OpCodes.Ldarg_2);
                            oIL.Emit(OpCodes.Ldarg_1);
                            break;
                    }

                    oIL.Emit(OpCodes.Newobj, oObjectConstructor);
                }
                else
                {
                    string[] strMethodNames =
                        InstanceManager.GetCreateMethodNames();
                    IDictionary<string, MethodInfo> oNameToMethod =
                        InstanceManager.GetMethodMap(_oType);

                    bool bFoundMethod = false;

                    // Names are tried in the order GetCreateMethodNames returns them, and the
                    // first parameterless match wins. An instance method is called on
                    // context.Instance; a static one is called without a target.
                    foreach (string strMethodName in strMethodNames)
                    {
                        MethodInfo oMethodInfo;

                        if (oNameToMethod.TryGetValue(strMethodName, out oMethodInfo)
                            && oMethodInfo.GetParameters().Length == 0)
                        {
                            if (!oMethodInfo.IsStatic)
                            {
                                oIL.Emit(OpCodes.Ldarg_1);
                                oIL.Emit(OpCodes.Castclass, typeof(IRequestContext));
                                oIL.Emit(OpCodes.Callvirt, RuntimeRequestProcessor._oIRequestContext_Instance);
                            }

                            oIL.Emit(OpCodes.Call, oMethodInfo);
                            bFoundMethod = true;
                            break;
                        }
                    }

                    if (!bFoundMethod)
                        oIL.Emit(OpCodes.Ldnull); // As default we assume that the object is already created
                }
            }

            oIL.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// The serializer's generic LoadFromStream is closed over the entry type, so the emitted
        /// method deserialises into the given entry as that concrete type.
        /// </summary>
        private void CreateLoadFeedEntryFromStreamMethod(TypeBuilder typeBuilder)
        {
            Type[] oParameterTypes = new Type[] { typeof(IFeedSerializer), typeof(FeedEntry), typeof(Stream) };
            string[] oParameterNames = new string[] { "feedSerializer", "feedEntry", "stream" };

            MethodBuilder oMethodBuilder = typeBuilder.DefineMethod("LoadFeedEntryFromStream",
                MethodAttributes.Virtual | MethodAttributes.Public, typeof(void), oParameterTypes);
            IILGenerator oIL = ILGeneratorFactory.GetIILGenerator(oMethodBuilder, oParameterTypes, oParameterNames);

            oIL.Emit(OpCodes.Ldarg_1); // Load feedSerializer
            oIL.Emit(OpCodes.Ldarg_2); // Load feedEntry
            oIL.Emit(OpCodes.Ldarg_3); // Load stream

            // Call Instance.LoadFromStream<> with T generic argument
            oIL.Emit(OpCodes.Callvirt, _oIFeedSerializer_LoadFromStream.MakeGenericMethod(new Type[] { _oFeedEntryType }));

            oIL.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Emits GetObjectIdentifier(context, component, feedEntry). Without an identifier
        /// property, IObjectOperations on the entry type, then on the object type through
        /// context.Instance, supplies the id; otherwise the result is null.
        /// </summary>
        private void CreateGetObjectIdentifierMethod(TypeBuilder typeBuilder)
        {
            Type[] oParameterTypes = new Type[] { typeof(IRequestContext), typeof(object), typeof(FeedEntry) };
            string[] oParameterNames = new string[] { "requestContext", "component", "feedEntry" };

            MethodBuilder oMethodBuilder = typeBuilder.DefineMethod(
                "GetObjectIdentifier", MethodAttributes.Virtual | MethodAttributes.Public, typeof(object), oParameterTypes);
            IILGenerator oIL = ILGeneratorFactory.GetIILGenerator(oMethodBuilder, oParameterTypes, oParameterNames);

            // The identifier is the first readable property of the object type marked
            // ObjectIdentifier.
            PropertyInfo oIdentifierProperty = FindObjectIdentifierProperty(_oObjectType);

            if (oIdentifierProperty == null)
            {
                // Failing that, a property marked on the entry type is mapped back to the object
                // property of the same name.
                oIdentifierProperty = FindObjectIdentifierProperty(_oFeedEntryType);

                if (oIdentifierProperty != null)
                {
                    Dictionary<string, PropertyInfo> oNameToProperty =
                        InstanceManager.GetPropertyMap(_oObjectType);

                    // The mapped-back property comes from the object type because the emitted
                    // getter runs on the component object.
                    if (!oNameToProperty.TryGetValue(oIdentifierProperty.Name, out oIdentifierProperty))
                        oIdentifierProperty = null;
                }
            }

            if (oIdentifierProperty != null)
            {
                _oIndexProperty = oIdentifierProperty;

                // For a non-public object type, the getter is fetched and invoked through
                // reflection at run time instead of being called directly from the emitted code.
                if (!_oObjectType.IsPublic)
                {
                    oIL.Emit(OpCodes.Ldtoken, _oObjectType); // Load handle of type _oObjectType
                    oIL.Emit(OpCodes.Call, _oGetTypeFromHandle); // Load type

                    // typeof(_oObjectType)
                    oIL.Emit(OpCodes.Ldstr, _oIndexProperty.Name);
                    oIL.Emit(OpCodes.Call, _oType_GetProperty);
                    oIL.Emit(OpCodes.Call, _oPropertyInfo_GetGetMethod); // typeof(_oObjectType).GetProperty(indexProperty).GetGetMethod().Invoke(target, parameters)

                    oIL.Emit(OpCodes.Ldarg_2); // push target
                    oIL.Emit(OpCodes.Ldnull); // push parameters
                    oIL.Emit(OpCodes.Call, _oMethodInfo_Invoke);
                }
                else
                {
                    oIL.Emit(OpCodes.Ldarg_2); // Load component
                    oIL.Emit(OpCodes.Castclass, _oObjectType);
                    oIL.Emit(OpCodes.Call, oIdentifierProperty.GetGetMethod()); // Load component.IdentifierProperty
                }

                // Value-typed identifiers read through the getter must be boxed because the
                // generated method returns object; Invoke already returns object.
                if (_oObjectType.IsPublic && oIdentifierProperty.PropertyType.IsValueType)
                    oIL.Emit(OpCodes.Box, oIdentifierProperty.PropertyType); // Load (object)component.IdentifierProperty
            }
            else if (typeof(IObjectOperations).IsAssignableFrom(_oFeedEntryType))
            {
                oIL.Emit(OpCodes.Ldarg_3); // Load feedEntry
                oIL.Emit(OpCodes.Castclass, typeof(IObjectOperations));
                oIL.Emit(OpCodes.Ldarg_1); // Load context
                oIL.Emit(OpCodes.Ldarg_2); // Load component
                oIL.Emit(OpCodes.Callvirt, _oIObjectOperations_GetObjectIdentifier); // Load feedEntry.GetObjectIdentifier(context, component)
            }
            else if (typeof(IObjectOperations).IsAssignableFrom(_oObjectType))
            {
                oIL.Emit(OpCodes.Ldarg_1); // Load context
                oIL.Emit(OpCodes.Callvirt, _oIRequestContext_Instance); // Load Instance of context

                oIL.Emit(OpCodes.Castclass, typeof(IObjectOperations));
                oIL.Emit(OpCodes.Ldarg_1); // Load context
                oIL.Emit(OpCodes.Ldarg_2); // Load component
                oIL.Emit(OpCodes.Callvirt, _oIObjectOperations_GetObjectIdentifier); // context.Instance.GetObjectIdentifier(context, component)
            }
            else
            {
                oIL.Emit(OpCodes.Ldnull);
            }

            oIL.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Inherited attributes count, and properties without a getter are skipped.
        /// </summary>
        private PropertyInfo FindObjectIdentifierProperty(Type type)
        {
            foreach (PropertyInfo oPropertyInfo in InstanceManager.GetPropertyList(type))
            {
                if (oPropertyInfo.GetGetMethod() == null)
                    continue;

                ObjectIdentifierAttribute[] oObjectIdentifiers = (ObjectIdentifierAttribute[])
                    oPropertyInfo.GetCustomAttributes(typeof(ObjectIdentifierAttribute), true);

                if (oObjectIdentifiers.Length > 0)
                    return oPropertyInfo;
            }

            return null;
        }

        private IFeed CreateFeedInstance(RequestContext context, object instance)
        {
            return _oFeedOperations.CreateFeed(context, instance);
        }

        /// <summary>
        /// A null instance gives an empty, unmapped entry.
        /// </summary>
        private FeedEntry CreateFeedEntryInstance(RequestContext context, object instance)
        {
            return CopyInstanceToFeedEntry(context, instance, null);
        }

        /// <summary>
        /// Sets the entry id and its links, starting from the request URI with its query removed. A
        /// default id keeps the full request URI, query included, as the id. A resource-context
        /// link is added only when the id is real.
        /// </summary>
        private void UpdateFeedEntry(IRequest request, FeedEntry feedEntry, object id)
        {
            SDataUri oCollectionUri = new SDataUri(request.Uri);
            oCollectionUri.Query = string.Empty;

            string strCollectionId = oCollectionUri.ToString();

            string strId;
            if (!IsDefaultId(id))
            {
                // Replace the single instance id in the collection id
                SDataSystemUri oInstanceUri = new SDataSystemUri(strCollectionId);
                // The last path segment gets the id as predicate, e.g. ".../accounts" with id 5
                // becomes ".../accounts('5')"; an id that OnPostGetFeedEntry already quoted stays as it is.
                string strPredicate = id.ToString();
                oInstanceUri.PathSegments[oInstanceUri.PathSegments.Length - 1].Predicate = strPredicate.StartsWith("'") ? strPredicate : "'" + strPredicate + "'";

                strId = oInstanceUri.ToString();
            }
            else
            {
                strId = request.Uri.ToString();
            }

            feedEntry.Id = strId;

            // Set resource self link
            feedEntry.Links.Add(new FeedLink(strId, LinkType.Self));

            if (!IsDefaultId(id))
            {
                SDataSystemUri oCollectionSystemUri = new SDataSystemUri(strId);
                oCollectionSystemUri.Query = null;

                // Set resource resource context link
                feedEntry.Links.Add(new FeedLink(oCollectionSystemUri.ToString(), LinkType.ResourceContext));
            }
        }

        private void UpdateFeedEntryRelatedResources(FeedEntry entry, IRequest request, object id)
        {
            // Nothing is added before CreateRelatedResourceDetails has built the array.
            if (_oRelatedResourceDetails == null)
                return;

            // Update all related links to include the ID of the class

            SDataSystemUri oCollectionUri = new SDataSystemUri(request.Uri);
            oCollectionUri.Query = string.Empty;
            // The collection URI loses its query and the predicate on its last segment before the
            // resource formats fill it in.
            oCollectionUri.PathSegments[oCollectionUri.PathSegments.Length - 1].Predicate = null;

            string strCollectionId = oCollectionUri.ToString();

            foreach (RelatedResourceDetails oResourceDetails in _oRelatedResourceDetails)
            {
                SDataFeedLink oFeedLink = new SDataFeedLink();

                oFeedLink.PayloadPath = oResourceDetails.PayloadPath;
                oFeedLink.Lookup = oResourceDetails.LookupPath;
                oFeedLink.Title = oResourceDetails.Title;

                // For example, on .../orders an int id 5 gives .../orders(5)/Lines and a string id
                // gives .../orders('abc')/Lines. A single instance gives .../orders/Lines.
                if (IsSingleInstance)
                    oFeedLink.Uri = string.Format(oResourceDetails.Format, strCollectionId);
                else
                    oFeedLink.Uri = string.Format(oResourceDetails.Format, strCollectionId, id.ToString());

                oFeedLink.LinkType = LinkType.Related;
                oFeedLink.Type = oResourceDetails.IsCollection ? MediaType.Atom : MediaType.Entry;

                entry.Links.Add(oFeedLink);
            }
        }

        /// <summary>
        /// The feed id is the request URI without its query.
        /// </summary>
        private void UpdateFeedLinks(IFeed feed, IRequest request)
        {
            SDataUri oCollectionUri = new SDataUri(request.Uri);
            oCollectionUri.Query = string.Empty;

            // Set Id of the feed
            feed.Id = oCollectionUri.Uri.ToString();
        }

        /// <summary>
        /// Formats each stored link pattern as UpdateFeedEntryRelatedResources does, but keeps any
        /// predicate on the last segment. The strings are passed to the emitted setters in the same
        /// order as the patterns.
        /// </summary>
        private void UpdateFeedEntryLinks(FeedEntry entry, IRequest request, object id)
        {
            if (_oUpdateLinks == null)
                return;

            SDataSystemUri oCollectionUri = new SDataSystemUri(request.Uri);
            oCollectionUri.Query = string.Empty;

            string strCollectionId = oCollectionUri.ToString();

            // A fresh array is built per entry because each entry's id differs.
            string[] strLinksToUpdate = new string[_oLinksToUpdate.Length];

            for (int i = 0; i < strLinksToUpdate.Length; i++)
            {
                if (_bIsSingleInstance)
                    strLinksToUpdate[i] = string.Format(_oLinksToUpdate[i], strCollectionId);
                else
                    strLinksToUpdate[i] = string.Format(_oLinksToUpdate[i], strCollectionId, id.ToString());
            }

            _oUpdateLinks.UpdateLinks(entry, strLinksToUpdate);
        }

        /// <summary>
        /// For example, List`1 becomes List1 and Outer.Inner[] becomes OuterInner.
        /// </summary>
        internal static string NormaliseName(string name)
        {
            foreach (string strInvalidCharacter in InvalidCharacters)
                name = name.Replace(strInvalidCharacter, "");

            return name;
        }

        #endregion // Helper Methods

        #region MetaData handling methods

        /// <summary>
        /// The feed type adds only a public parameterless constructor to its generic base; the
        /// metadata is not used.
        /// </summary>
        private Type CreateFeedType(ISMERuntimeObjectProperty metaData, TypeBuilder typeBuilder)
        {
            typeBuilder.DefineDefaultConstructor(MethodAttributes.Public);
            return typeBuilder.CreateType();
        }

        /// <summary>
        /// Gives the entry type an XmlType attribute. With metadata it uses the metadata name, or
        /// else its type name, together with the metadata namespace. Without metadata it uses the
        /// object type's name, normalised for generics.
        /// </summary>
        private void CreateFeedEntryXMLAttributes(TypeBuilder typeBuilder, ISMERuntimeObjectProperty metaData)
        {
            PropertyInfo[] oProperties = null;
            object[] oValues = null;

            string strName;

            if (metaData != null)
            {
                // The metadata Name takes precedence over TypeName.
                strName = string.IsNullOrEmpty(metaData.Name) ? metaData.TypeName : metaData.Name;

                if (!string.IsNullOrEmpty(metaData.Namespace))
                {
                    oProperties = new PropertyInfo[] {
                        typeof(XmlTypeAttribute).GetProperty("Namespace")};
                    oValues = new object[] {
                        metaData.Namespace};
                }
            }
            else
            {
                if (_oObjectType.IsGenericType)
                    strName = NormaliseName(_oObjectType.Name);
                else
                    strName = _oObjectType.Name;
            }

            // CustomAttributeBuilder is given empty named-property arrays here rather than nulls.
            if (oProperties == null)
                oProperties = new PropertyInfo[] { };

            if (oValues == null)
                oValues = new object[] { };

            typeBuilder.SetCustomAttribute(new CustomAttributeBuilder(
                _oXmlTypeAttribute_Constructor, new object[] { strName }, oProperties, oValues));

            if (metaData != null
                && !string.IsNullOrEmpty(metaData.Namespace))
            {
                // Without a known prefix for the namespace, no namespace declarations are emitted.
                string strPrefix = metaData.Namespaces.LookupPrefix(metaData.Namespace);

                if (!string.IsNullOrEmpty(strPrefix))
                {
                    // The namespaces live in a static field, filled once by the emitted static
                    // constructor, so every entry of the type shares one instance.
                    FieldBuilder oFieldBuilder = typeBuilder.DefineField("_oSerializerNamespaces", typeof(XmlSerializerNamespaces), FieldAttributes.Static | FieldAttributes.Private);

                    ConstructorBuilder oConstructorBuilder = typeBuilder.DefineConstructor(
                        MethodAttributes.Static, CallingConventions.Standard, null);
                    ILGenerator iLGenerator = oConstructorBuilder.GetILGenerator();

                    iLGenerator.Emit(OpCodes.Newobj, typeof(XmlSerializerNamespaces).GetConstructor(Type.EmptyTypes));
                    iLGenerator.Emit(OpCodes.Stsfld, oFieldBuilder);

                    // Load the serializerNamespaces and add the prefix and namespace
                    iLGenerator.Emit(OpCodes.Ldsfld, oFieldBuilder);
                    iLGenerator.Emit(OpCodes.Ldstr, strPrefix);
                    iLGenerator.Emit(OpCodes.Ldstr, metaData.Namespace);
                    iLGenerator.Emit(OpCodes.Call, typeof(XmlSerializerNamespaces).GetMethod("Add", new Type[] { typeof(string), typeof(string) }));

                    // All done
                    iLGenerator.Emit(OpCodes.Ret);

                    // Build the property with the attributes to make the IFeedSerializer work
                    PropertyBuilder oProperty = typeBuilder.DefineProperty("SerializerNamespaces", PropertyAttributes.None, typeof(XmlSerializerNamespaces), Type.EmptyTypes);
                    oProperty.SetCustomAttribute(new CustomAttributeBuilder(typeof(XmlNamespaceDeclarationsAttribute).GetConstructor(Type.EmptyTypes), new object[0]));
                    oProperty.SetCustomAttribute(new CustomAttributeBuilder(typeof(XmlIgnoreAttribute).GetConstructor(Type.EmptyTypes), new object[0]));
                    // The getter is static and returns the shared field.
                    MethodBuilder oGetMethodBuilder = typeBuilder.DefineMethod(
                        "get_" + oProperty.Name, MethodAttributes.Static | MethodAttributes.Public | MethodAttributes.HideBySig
                        | MethodAttributes.SpecialName, typeof(XmlSerializerNamespaces), null);
                    ILGenerator oGetIL = oGetMethodBuilder.GetILGenerator();

                    oGetIL.Emit(OpCodes.Ldsfld, oFieldBuilder);
                    oGetIL.Emit(OpCodes.Ret);

                    oProperty.SetGetMethod(oGetMethodBuilder);
                }
            }
        }

        /// <summary>
        /// Emits a property with a private backing field for each property of the object type. A
        /// Uri maps to string. A reference type becomes the nested manager's feed type for
        /// collections, or its entry type otherwise; all other types stay as they are.
        /// </summary>
        private Type CreateFeedEntryType(ISMERuntimeObjectProperty metaData, IRequestContext context, TypeBuilder typeBuilder)
        {
            CreateFeedEntryXMLAttributes(typeBuilder, metaData);
            typeBuilder.DefineDefaultConstructor(MethodAttributes.Public);

            Type[] oSetParameterTypes = new Type[] { };

            // These names mark identifiers when no metadata is available.
            string[] identifierNames = InstanceManager.Identifiers;

            foreach (PropertyInfo oPropertyInfo in InstanceManager.GetPropertyList(_oObjectType))
            {
                bool bUriValue = oPropertyInfo.PropertyType == typeof(Uri);
                bool bReferenceType = InstanceManager.IsReferenceType(oPropertyInfo.PropertyType);

                Type oType;

                if (bUriValue)
                {
                    oType = typeof(string);
                }
                else if (bReferenceType)
                {
                    // The nested URI ends in the property name, so the nested CreateTypes uses
                    // that name as its schema name. For example, .../orders gains /Lines for a
                    // property named Lines.
                    RequestContext oFeedContext = new RequestContext(context, new SDataUri(context.Uri).AppendPath(oPropertyInfo.Name).Uri);

                    FeedManager oFeedManager = GetFeedManager(oPropertyInfo.PropertyType, oFeedContext);

                    if (InstanceManager.IsCollectionType(oPropertyInfo.PropertyType))
                    {
                        // A manager still being built has only a builder, so its type is resolved
                        // by name from the module.
                        if (oFeedManager._oFeedType == null)
                            oType = DynamicHelper.GetModuleBuilder(IsTransientType).GetType(oFeedManager._strFeedTypeName);
                        else
                            oType = oFeedManager._oFeedType;
                    }
                    else
                    {
                        if (oFeedManager._oFeedEntryType == null)
                            oType = DynamicHelper.GetModuleBuilder(IsTransientType).GetType(oFeedManager._strFeedEntryTypeName);
                        else
                            oType = oFeedManager._oFeedEntryType;
                    }

                }
                else
                {
                    oType = oPropertyInfo.PropertyType;
                }

                string strPropertyName = oPropertyInfo.Name;

                // The field name is the property name with a leading underscore, for example
                // _Total.
                FieldBuilder oFieldBuilder = typeBuilder.DefineField("_" + strPropertyName, oType, FieldAttributes.Private);
                PropertyBuilder oPropertyBuilder = typeBuilder.DefineProperty(strPropertyName, PropertyAttributes.None, oType, oSetParameterTypes);

                ISMEProperty oPropertyMetaData = null;

                // Metadata is looked up by property name; when it is found, it decides the SME
                // attributes and the identifier marks.
                if (metaData != null)
                {
                    oPropertyMetaData = metaData[oPropertyBuilder.Name];

                    if (oPropertyMetaData != null)
                        CreateSMEAttributes(oPropertyBuilder, oPropertyMetaData);
                }

                MethodBuilder oGetMethodBuilder = typeBuilder.DefineMethod(
                    "get_" + strPropertyName, MethodAttributes.HideBySig | MethodAttributes.Public | MethodAttributes.SpecialName, oType, oSetParameterTypes);

                IILGenerator oGetIL = ILGeneratorFactory.GetIILGenerator(oGetMethodBuilder, oSetParameterTypes);

                // Without metadata, a Uri value is marked with the anyURI data type attribute.
                if (bUriValue && metaData == null)
                {
                    oPropertyBuilder.SetCustomAttribute(
                        new CustomAttributeBuilder(TypeInfoHelper.GetMetaDataConstructorFromXSDType("anyURI"), new object[] { }));
                }

                oGetIL.Emit(OpCodes.Ldarg_0);
                oGetIL.Emit(OpCodes.Ldfld, oFieldBuilder);
                oGetIL.Emit(OpCodes.Ret);

                oPropertyBuilder.SetGetMethod(oGetMethodBuilder);

                Type[] oSetParameterType = new Type[] { oType };
                string[] oSetParameterName = new string[] { "value" };
                MethodBuilder oSetMethodBuilder = typeBuilder.DefineMethod(
                    "set_" + strPropertyName, MethodAttributes.HideBySig | MethodAttributes.Public | MethodAttributes.SpecialName, typeof(void), oSetParameterType);

                IILGenerator oSetIL = ILGeneratorFactory.GetIILGenerator(
                    oSetMethodBuilder, oSetParameterType, oSetParameterName);

                oSetIL.Emit(OpCodes.Ldarg_0);
                oSetIL.Emit(OpCodes.Ldarg_1);
                oSetIL.Emit(OpCodes.Stfld, oFieldBuilder);
                oSetIL.Emit(OpCodes.Ret);

                oPropertyBuilder.SetSetMethod(oSetMethodBuilder);

                // Metadata marks identifiers and unique keys. Without metadata, a property whose
                // name equals one of InstanceManager.Identifiers, compared with ==, is marked as
                // identifier.
                if (oPropertyMetaData != null)
                {
                    if (oPropertyMetaData.IsIdentifier)
                        oPropertyBuilder.SetCustomAttribute(
                            new CustomAttributeBuilder(_oObjectIdentifierConstructor, new object[0]));

                    if (oPropertyMetaData.IsUniqueKey)
                        oPropertyBuilder.SetCustomAttribute(
                            new CustomAttributeBuilder(_oAlternativeObjectIdentifierConstructor, new object[0]));
                }
                else
                {
                    foreach (string identifierName in identifierNames)
                    {
                        if (strPropertyName == identifierName)
                        {
                            oPropertyBuilder.SetCustomAttribute(
                           new CustomAttributeBuilder(_oObjectIdentifierConstructor, new object[0]));
                            break;
                        }
                    }
                }
            }

            return typeBuilder.CreateType();
        }

        /// <summary>
        /// Adds the data-type attribute for the XSD type and, for object properties, the
        /// relationship and resource attributes, each filled from the metadata by CreateAttribute.
        /// With neither a data-type constructor nor object metadata, nothing is added.
        /// </summary>
        private void CreateSMEAttributes(PropertyBuilder property, ISMEProperty metaData)
        {
            ConstructorInfo oConstructor = TypeInfoHelper.GetMetaDataConstructorFromXSDType(metaData.DataType);

            ISMERuntimeObjectProperty oObjectProperty = metaData as ISMERuntimeObjectProperty;

            if (oConstructor == null)
            {
                if (oObjectProperty == null)
                    return;
            }

            if (oConstructor != null)
                CreateAttribute(property, oConstructor, metaData);

            if (oObjectProperty != null)
            {
                if (oObjectProperty.RelationshipInformation != null)
                    CreateAttribute(property, _oSMERelationshipPropertyAttribute_Constructor,
                        oObjectProperty.RelationshipInformation);

                if (oObjectProperty.ResourceInformation != null)
                    CreateAttribute(property, _oSMEResourceAttribute_Constructor,
                        oObjectProperty.ResourceInformation);
            }
        }

        /// <summary>
        /// Copies values into the attribute's named properties wherever the source object has a
        /// property of the same name, and calls the constructor with no arguments. DateTime and
        /// decimal properties are skipped because custom attribute arguments cannot hold those
        /// types; reference-typed ones are skipped as well.
        /// </summary>
        private void CreateAttribute(PropertyBuilder builder, ConstructorInfo constructor, object source)
        {
            List<PropertyInfo> namedProperties = new List<PropertyInfo>();
            List<object> namedPropertyValues = new List<object>();

            Dictionary<string, PropertyInfo> oNameToProperty =
                InstanceManager.GetPropertyMap(source.GetType());

            foreach (PropertyInfo oPropertyInfo in constructor.DeclaringType.GetProperties())
            {
                if (oPropertyInfo.PropertyType == typeof(DateTime)
                    || InstanceManager.IsReferenceType(oPropertyInfo.PropertyType)
                    || oPropertyInfo.PropertyType == typeof(decimal))
                {
                    continue;
                }

                if (!oNameToProperty.TryGetValue(
                    oPropertyInfo.Name, out PropertyInfo oSourceProperty))
                {
                    continue;
                }

                namedProperties.Add(oPropertyInfo);
                namedPropertyValues.Add(oSourceProperty.GetValue(source, null));
            }

            builder.SetCustomAttribute(new CustomAttributeBuilder(
                constructor, new object[0], namedProperties.ToArray(), namedPropertyValues.ToArray()));
        }

        /// <summary>
        /// Finds the resource metadata. A collection relationship is unwrapped to its first
        /// property, and only metadata with at least one property is returned. Any exception is
        /// swallowed and gives null.
        /// </summary>
        private ISMERuntimeObjectProperty FindSchema(XmlSchemaSet schemaSet, XmlQualifiedName name)
        {

            try
            {

                if (schemaSet != null && schemaSet.Count > 0)
                {
                    // A name with no namespace adopts the target namespaces of the schemas in
                    // order, skipping the Atom and SME namespaces and stopping at the first schema
                    // without a target namespace; the last namespace adopted wins.
                    if (string.IsNullOrEmpty(name.Namespace))
                    {
                        foreach (XmlSchema schema in schemaSet.Schemas())
                        {
                            if (string.IsNullOrEmpty(schema.TargetNamespace))
                                break;

                            if (string.Compare(schema.TargetNamespace,
                                "http://www.w3.org/2005/Atom", true) == 0
                                || string.Compare(schema.TargetNamespace,
                                "http://schemas.sage.com/sdata/sme/2007", true) == 0)
                                continue;

                            name = new XmlQualifiedName(name.Name, schema.TargetNamespace);
                        }
                    }

                    ISMERuntimeObjectProperty oObjectProperty = MetadataManager.GetMetadata(name, schemaSet);

                    if (oObjectProperty.RelationshipInformation != null
                        && oObjectProperty.RelationshipInformation.IsCollection)
                        oObjectProperty = oObjectProperty.Properties[0] as ISMERuntimeObjectProperty;

                    if (oObjectProperty != null
                        && oObjectProperty.Properties.Length > 0)
                        return oObjectProperty;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Builds the object-to-feed actions, clears the shared state, and then builds the
        /// feed-to-object actions. Both passes walk the entry type's properties and match object
        /// properties by name.
        /// </summary>
        private void CreateFeedEntryMappingActions()
        {
            List<Action> oObjectToFeedActions = new List<Action>();
            Dictionary<string, bool> oProcessedProperties = new Dictionary<string, bool>();
            CreateFeedEntryMappingActionsWorker(oObjectToFeedActions,
                oProcessedProperties, _oFeedEntryType, _oObjectType, string.Empty, true);

            _oObjectToFeedEntryMappingActions = oObjectToFeedActions.ToArray();

            // Clearing lets the second pass visit the same properties again.
            oProcessedProperties.Clear();
            oObjectToFeedActions.Clear();
            CreateFeedEntryMappingActionsWorker(oObjectToFeedActions,
                oProcessedProperties, _oFeedEntryType, _oObjectType, string.Empty, false);

            _oFeedEntryToObjectMappingActions = oObjectToFeedActions.ToArray();
        }

        /// <summary>
        /// For each writable entry property that has a readable object property of the same name, a
        /// Uri value or a non-reference type gets an AssignAction. A reference type marked
        /// SMEUriProperty gets a GetObjectUriAction in both directions. Other reference types get
        /// an action only in the feed-to-object pass: CopyFeedToObjectAction for collections,
        /// CopyFeedEntryToObjectAction otherwise.
        /// </summary>
        private void CreateFeedEntryMappingActionsWorker(List<Action> actions,
            Dictionary<string, bool> processedProperties, Type feedType, Type objectType, string prefix, bool isObjectToFeed)
        {
            Dictionary<string, PropertyInfo> oObjectProperties = InstanceManager.GetPropertyMap(objectType);

            foreach (PropertyInfo oFeedPropertyInfo in InstanceManager.GetPropertyList(feedType))
            {
                if (oFeedPropertyInfo.GetSetMethod() == null)
                    continue;

                // A key such as OrderFeedEntry->Total, so each declaring type and name pair is
                // handled once per pass.
                string strFullName = oFeedPropertyInfo.DeclaringType.Name + "->" + oFeedPropertyInfo.Name;

                if (processedProperties.ContainsKey(strFullName))
                    continue;

                processedProperties[strFullName] = true;

                if (!oObjectProperties.TryGetValue(oFeedPropertyInfo.Name, out PropertyInfo oObjectPropertyInfo)
                    || oObjectPropertyInfo.GetGetMethod() == null)
                    continue;

                bool bReferenceType = InstanceManager.IsReferenceType(oObjectPropertyInfo.PropertyType);
                bool bUriValue = oObjectPropertyInfo.PropertyType == typeof(Uri);

                // The prefix is empty in both calls made from CreateFeedEntryMappingActions.
                string strPropertyName = prefix + oFeedPropertyInfo.Name;

                if (!bUriValue && bReferenceType)
                {
                    if (oFeedPropertyInfo.GetCustomAttributes(
                        typeof(SMEUriPropertyAttribute), true).Length > 0)
                    {
                        GetObjectUriAction oGetObjectUriAction = new GetObjectUriAction();

                        oGetObjectUriAction.Source = strPropertyName;
                        oGetObjectUriAction.Target = strPropertyName;
                        // Only the object-to-feed pass asks the action to construct a URI.
                        oGetObjectUriAction.RequiresUriConstruction = isObjectToFeed;

                        actions.Add(oGetObjectUriAction);
                    }
                    else
                    {
                        if (!isObjectToFeed)
                        {
                            if (InstanceManager.IsCollectionType(oObjectPropertyInfo.PropertyType))
                            {
                                CopyFeedToObjectAction oCopyFeedToObjectAction = new CopyFeedToObjectAction();

                                oCopyFeedToObjectAction.Source = strPropertyName;
                                oCopyFeedToObjectAction.Target = strPropertyName;

                                actions.Add(oCopyFeedToObjectAction);
                            }
                            else
                            {
                                CopyFeedEntryToObjectAction oCopyFeedEntryToObjectAction = new CopyFeedEntryToObjectAction();

                                oCopyFeedEntryToObjectAction.Source = strPropertyName;
                                oCopyFeedEntryToObjectAction.Target = strPropertyName;

                                actions.Add(oCopyFeedEntryToObjectAction);
                            }
                        }
                    }
                }
                else
                {
                    AssignAction oAssignAction = new AssignAction();

                    oAssignAction.Source = strPropertyName;
                    oAssignAction.Target = strPropertyName;

                    actions.Add(oAssignAction);
                }
            }
        }

        /// <summary>
        /// Collects one detail per related resource. Without metadata, only reference-typed,
        /// non-Uri properties count; with metadata, only properties whose metadata is an object
        /// property count. Each one also needs a property of the same name on the entry type.
        /// </summary>
        private void CreateRelatedResourceDetails(ISMERuntimeObjectProperty metaData)
        {
            List<RelatedResourceDetails> oResourceDetails = new List<RelatedResourceDetails>();

            foreach (PropertyInfo oPropertyInfo in InstanceManager.GetPropertyList(_oObjectType))
            {
                bool bSkip = false;

                // Properties whose designer serialization visibility is Hidden never become
                // related resources.
                foreach (DesignerSerializationVisibilityAttribute oDesignerVisibility
                    in oPropertyInfo.GetCustomAttributes(typeof(DesignerSerializationVisibilityAttribute), true))
                {
                    if (oDesignerVisibility.Visibility
                        == DesignerSerializationVisibility.Hidden)
                    {
                        bSkip = true;
                        break;
                    }
                }

                if (bSkip)
                    continue;

                ISMERuntimeObjectProperty oProperty;

                if (metaData == null)
                {
                    if (oPropertyInfo.PropertyType == typeof(Uri)
                        || !InstanceManager.IsReferenceType(oPropertyInfo.PropertyType))
                        continue;

                    oProperty = null;
                }
                else
                {
                    oProperty = metaData[oPropertyInfo.Name] as ISMERuntimeObjectProperty;

                    if (oProperty == null)
                        continue;
                }

                RelatedResourceDetails oResourceDetail = new RelatedResourceDetails();

                oResourceDetail.Name = oPropertyInfo.Name;
                // Defaults to whether the type is IEnumerable; metadata relationship information
                // overrides it below.
                oResourceDetail.IsCollection = typeof(IEnumerable).IsAssignableFrom(oPropertyInfo.PropertyType);

                // GetProperty may throw for ambiguous names, and such properties are then skipped.
                try { oResourceDetail.Property = _oFeedEntryType.GetProperty(oPropertyInfo.Name); }
                catch { }

                if (oResourceDetail.Property == null)
                    continue;

                // The lookup path is empty for every detail built here.
                oResourceDetail.LookupPath = string.Empty;

                if (oProperty != null)
                {
                    oResourceDetail.Title = oProperty.Name;
                    // For example, metadata named order with a property lines gives the payload
                    // path order\lines, which GetIncludedResources uses to find the link.
                    oResourceDetail.PayloadPath = metaData.Name + "\\" + oProperty.Name;

                    if (oProperty.RelationshipInformation != null)
                        oResourceDetail.IncludeByDefault = oProperty.RelationshipInformation.IncludeByDefault;

                    if (oProperty.RelationshipInformation != null)
                        oResourceDetail.IsCollection = oProperty.RelationshipInformation.IsCollection;
                }
                else
                {
                    oResourceDetail.Title = oPropertyInfo.Name;
                    oResourceDetail.PayloadPath = oPropertyInfo.DeclaringType.Name + "\\" + oPropertyInfo.Name;
                }

                // Relies on IsSingleInstance, which CreateUpdateLinks has set by this point.
                if (IsSingleInstance)
                    oResourceDetail.Format =
                        "{0}/" + oPropertyInfo.Name;
                else
                    oResourceDetail.Format =
                        "{0}({1})/" + oPropertyInfo.Name;

                oResourceDetails.Add(oResourceDetail);
            }

            _oRelatedResourceDetails = oResourceDetails.ToArray();
        }

        /// <summary>
        /// Emits an IUpdateLinks whose UpdateLinks(component, strings) assigns strings[i] to the
        /// i-th qualifying entry property. A property qualifies if it is declared on the entry type
        /// itself, is writable, is marked SMEUriProperty, and is a Uri on neither side. The class
        /// and _oLinksToUpdate exist only if some property qualifies; otherwise
        /// UpdateFeedEntryLinks returns at once.
        /// </summary>
        private void CreateUpdateLinks()
        {
            List<string> oLinkNames = new List<string>();

            TypeBuilder typeBuilder = null;
            IILGenerator oIL = null;

            Dictionary<string, PropertyInfo> oObjectProperties = InstanceManager.GetPropertyMap(_oObjectType);

            // A key type that is not enumerable counts as a single instance, which changes the
            // link formats from {0}({1})/Name to {0}/Name.
            _bIsSingleInstance = !typeof(IEnumerable).IsAssignableFrom(_oType);

            foreach (PropertyInfo oFeedPropertyInfo in InstanceManager.GetPropertyList(_oFeedEntryType))
            {
                bool bIsUri = oFeedPropertyInfo.PropertyType == typeof(Uri);

                if (!bIsUri)
                {
                    if (oObjectProperties.TryGetValue(oFeedPropertyInfo.Name, out PropertyInfo oObjectPropertyInfo))
                        bIsUri = oObjectPropertyInfo.PropertyType == typeof(Uri);
                }

                if (oFeedPropertyInfo.DeclaringType != _oFeedEntryType
                    || oFeedPropertyInfo.GetSetMethod() == null
                    || oFeedPropertyInfo.GetCustomAttributes(typeof(SMEUriPropertyAttribute), true).Length == 0
                    || bIsUri)
                    continue;

                if (typeBuilder == null)
                {
                    typeBuilder = DynamicHelper.GetModuleBuilder(IsTransientType).DefineType(
                        "UpdateLinks" + Guid.NewGuid().ToString("N"), TypeAttributes.Public);
                    typeBuilder.AddInterfaceImplementation(typeof(IUpdateLinks));

                    typeBuilder.DefineDefaultConstructor(MethodAttributes.Public);

                    Type[] oParameterTypes = new Type[] { typeof(object), typeof(string[]) };
                    string[] oParameterNames = new string[] { "component", "strings" };

                    MethodBuilder oMethodBuilder = typeBuilder.DefineMethod(
                        "UpdateLinks", MethodAttributes.Virtual | MethodAttributes.Public, typeof(void), oParameterTypes);
                    oIL = ILGeneratorFactory.GetIILGenerator(oMethodBuilder, oParameterTypes, oParameterNames);
                }

                oIL.Emit(OpCodes.Ldarg_1); // Load component
                oIL.Emit(OpCodes.Ldarg_2); // Load strings
                // The index is taken before the name is added, so the first property reads
                // strings[0] and the second strings[1].
                oIL.Emit(OpCodes.Ldc_I4, oLinkNames.Count);
                oIL.Emit(OpCodes.Ldelem_Ref);
                oIL.Emit(OpCodes.Call, oFeedPropertyInfo.GetSetMethod());

                if (_bIsSingleInstance)
                    oLinkNames.Add(
                        "{0}/" + oFeedPropertyInfo.Name);
                else
                    oLinkNames.Add(
                        "{0}({1})/" + oFeedPropertyInfo.Name);
            }

            if (typeBuilder != null)
            {
                oIL.Emit(OpCodes.Ret);

                _oUpdateLinks = (IUpdateLinks)Activator.CreateInstance(typeBuilder.CreateType());
                _oLinksToUpdate = oLinkNames.ToArray();
            }
        }

        /// <summary>
        /// Looks for hand-written feed and entry types before anything is emitted. Stage 0 loads
        /// each candidate assembly by strong name, using the version, culture and public key of the
        /// key type's assembly; stage 1 retries by partial name. The search stops at the first
        /// assembly that yields either type, and anything still missing is emitted later in
        /// CreateTypes.
        /// </summary>
        private void FindExternalFeedTypes()
        {
            AssemblyName oAssemblyName = _oType.Assembly.GetName();

            string[] strAssemblyNames;
            AssemblyName oClone;
            Assembly oFeedsAssembly;

            for (int iStage = 0; iStage < 2; iStage++)
            {
                foreach (string strAssemblyName in GetFeedAssemblyNames())
                {
                    oFeedsAssembly = null;

                    if (iStage == 0)
                    {
                        try
                        {
                            oClone = new AssemblyName(strAssemblyName);
                            oClone.Version = oAssemblyName.Version;
                            oClone.CultureInfo = oAssemblyName.CultureInfo;
                            oClone.SetPublicKey(oAssemblyName.GetPublicKey());
                            oFeedsAssembly = AssemblyHelper.LoadAssemblyFromName(null, oClone);
                        }
                        catch
                        {
                            oFeedsAssembly = null;
                        }
                    }
                    else
                    {
                        oFeedsAssembly = AssemblyHelper.LoadAssemblyFromPartialName(null, strAssemblyName);
                    }
                    if (oFeedsAssembly != null)
                    {
                        if (_oFeedEntryType == null)
                        {

                            strAssemblyNames = GetFeedEntryNames();

                            foreach (Type oType in oFeedsAssembly.GetTypes())
                            {
                                foreach (string strName in strAssemblyNames)
                                {
                                    // An entry type must derive from FeedEntry, carry one of the
                                    // candidate names and have a constructor that
                                    // FindFeedEntryConstructor accepts.
                                    if (!typeof(FeedEntry).IsAssignableFrom(oType))
                                        continue;

                                    if (oType.Name != strName)
                                        continue;

                                    if (FindFeedEntryConstructor(oType))
                                    {
                                        _oFeedEntryType = oType;
                                        break;
                                    }
                                }

                                if (_oFeedEntryType != null)
                                    break;
                            }
                        }

                        if (_oFeedType == null)
                        {
                            strAssemblyNames = GetFeedNames();
                            foreach (Type oType in oFeedsAssembly.GetTypes())
                            {
                                if (_oFeedEntryType != null)
                                {
                                    if (oType.ContainsGenericParameters
                                        && typeof(Feed<>).IsAssignableFrom(oType))
                                    {
                                        foreach (Type genericType in oType.GetGenericArguments())
                                            if (genericType == _oFeedEntryType)
                                                if (FindFeedConstructor(genericType))
                                                {
                                                    _oFeedType = genericType;
                                                    break;
                                                }
                                    }
                                }

                                if (_oFeedType != null)
                                    break;

                                // A feed type must implement IFeed, match a candidate name and
                                // have a usable constructor.
                                foreach (string strName in strAssemblyNames)
                                {
                                    if (!typeof(IFeed).IsAssignableFrom(oType))
                                        continue;

                                    if (oType.Name != strName)
                                        continue;

                                    if (FindFeedConstructor(oType))
                                    {
                                        _oFeedType = oType;
                                        break;
                                    }
                                }

                                if (_oFeedType != null)
                                    break;
                            }
                        }

                        if (_oFeedType != null
                            || _oFeedEntryType != null)
                            break;
                    }
                }

                if (_oFeedType != null
                    || _oFeedEntryType != null)
                    break;
            }
        }

        /// <summary>
        /// Records the best constructor for the entry type, matched against the item type when
        /// there is one, and returns whether any was found.
        /// </summary>
        private bool FindFeedEntryConstructor(Type type)
        {
            ConstructorInfo oTypeConstructor = null;
            ConstructorType eType = ConstructorType.Empty;

            FindConstructorWorker(type,
                _oItemType == null ? _oInstanceType : _oItemType,
                out oTypeConstructor, out eType);

            // Overwritten on every call, so the last candidate checked decides which constructor
            // is used later; a failed candidate leaves the field null.
            _oFeedEntryConstructor = oTypeConstructor;
            _eFeedEntryConstructorType = eType;

            return _oFeedEntryConstructor != null;
        }

        private bool FindFeedConstructor(Type type)
        {
            ConstructorInfo oTypeConstructor = null;
            ConstructorType eType = ConstructorType.Empty;

            FindConstructorWorker(type,
                _oInstanceType, out oTypeConstructor, out eType);

            _oFeedConstructor = oTypeConstructor;
            _eFeedConstructorType = eType;

            return _oFeedConstructor != null;
        }

        /// <summary>
        /// Scans public instance constructors. A parameterless one is kept only while nothing else
        /// has been chosen. A one-argument constructor whose parameter is the instance type, or
        /// derives from it, replaces earlier choices. The first two-argument constructor pairing a
        /// parameter that accepts the instance type with an IRequestContext parameter, in either
        /// order, wins at once. For example, (), (Order) and (Order, IRequestContext) give
        /// InstanceContext.
        /// </summary>
        private void FindConstructorWorker(Type type,
            Type instanceType, out ConstructorInfo typeConstructor, out ConstructorType constructorType)
        {
            typeConstructor = null;
            constructorType = ConstructorType.Empty;

            // A null instance type falls back to the constructed type itself.
            if (instanceType == null)
                instanceType = type;

            foreach (ConstructorInfo oConstructorInfo in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public))
            {
                ParameterInfo[] oParameterInfos = oConstructorInfo.GetParameters();

                if (oParameterInfos.Length == 0
                    && typeConstructor == null)
                {
                    typeConstructor = oConstructorInfo;
                    constructorType = ConstructorType.Empty;
                }
                else if (oParameterInfos.Length == 1
                    && instanceType.IsAssignableFrom(oParameterInfos[0].ParameterType))
                {
                    typeConstructor = oConstructorInfo;
                    constructorType = ConstructorType.Instance;
                }
                else if (oParameterInfos.Length == 2)
                {
                    if (oParameterInfos[0].ParameterType.IsAssignableFrom(instanceType)
                        && typeof(IRequestContext).IsAssignableFrom(oParameterInfos[1].ParameterType))
                    {
                        typeConstructor = oConstructorInfo;
                        constructorType = ConstructorType.InstanceContext;
                        break;
                    }
                    else if (typeof(IRequestContext).IsAssignableFrom(oParameterInfos[0].ParameterType)
                        && oParameterInfos[1].ParameterType.IsAssignableFrom(instanceType))
                    {
                        typeConstructor = oConstructorInfo;
                        constructorType = ConstructorType.ContextInstance;
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// For example, a type Shop.Model.Order in the assembly Shop.Model gives Shop.Model.Feeds
        /// and Shop.Model, and then, from its namespace, Shop.Model.Feeds and Shop.Model again. A
        /// type without a namespace adds only the assembly-based names.
        /// </summary>
        private string[] GetFeedAssemblyNames()
        {
            List<string> oNames = new List<string>();

            string strAssemblyName = _oType.Assembly.FullName;

            // The simple assembly name is the full name up to the first comma.
            int iCommaIndex = strAssemblyName.IndexOf(',');

            if (iCommaIndex != -1)
                strAssemblyName = strAssemblyName.Substring(0, iCommaIndex);

            oNames.Add(strAssemblyName + ".Feeds");
            oNames.Add(strAssemblyName);

            string strNamespace = _oType.FullName;

            int iFullNameIndex = strNamespace.LastIndexOf('.');

            if (iFullNameIndex != -1)
            {
                strNamespace = strNamespace.Substring(0, iFullNameIndex);

                oNames.Add(strNamespace + ".Feeds");
                oNames.Add(strNamespace);
            }

            return oNames.ToArray();
        }

        /// <summary>
        /// For example, a type named Order gives Order and OrderFeedEntry, plus the item name and
        /// its FeedEntry form when InstanceManager.GetItemName returns a non-empty name.
        /// </summary>
        private string[] GetFeedEntryNames()
        {
            List<string> oNames = new List<string>();

            string strName = _oType.Name;
            string strItemName = InstanceManager.GetItemName(_oItemType);

            oNames.Add(strName);
            oNames.Add(strName + "FeedEntry");

            if (!string.IsNullOrEmpty(strItemName))
            {
                oNames.Add(strItemName);
                oNames.Add(strItemName + "FeedEntry");
            }

            return oNames.ToArray();
        }

        /// <summary>
        /// For example, Order gives OrderFeed and Orders, plus the same two forms of a non-empty
        /// item name.
        /// </summary>
        private string[] GetFeedNames()
        {
            List<string> oNames = new List<string>();

            string strName = _oType.Name;
            string strItemName = InstanceManager.GetItemName(_oItemType);

            oNames.Add(strName + "Feed");
            oNames.Add(strName + "s");

            if (!string.IsNullOrEmpty(strItemName))
            {
                oNames.Add(strItemName + "Feed");
                oNames.Add(strItemName + "s");
            }

            return oNames.ToArray();
        }

        #endregion // MetaData handling methods

        #region Support Classes

        /// <summary>
        /// Describes one related resource of the entry. Format takes the collection URI and, for
        /// non-single instances, the id. PayloadPath matches the link that GetIncludedResources
        /// fetches, and Property is the entry property that receives the included content.
        /// </summary>
        private class RelatedResourceDetails
        {
            public string Name;
            public string Format;
            public string PayloadPath;
            public string Title;
            public string LookupPath;
            public bool IsCollection;
            public PropertyInfo Property;
            public bool IncludeByDefault;
        }
        #endregion Support Classes

        #region Support Classes

        /// <summary>
        /// Emits IL that calls RequestContext.CopyFeed&lt;T&gt; with the context, the entry's feed
        /// property and the object's current collection, taken from arguments 3, 1 and 2. The
        /// result is stored through the target setter, or discarded when there is none.
        /// </summary>
        private class CopyFeedToObjectAction : AssignAction
        {
            protected override void OnProcess(ISourceObjectActionBuilder source, IObjectActionBuilder target)
            {
                SourceObjectActionBuilder oSource = source as SourceObjectActionBuilder;
                TargetObjectActionBuilder oTarget = target as TargetObjectActionBuilder;

                // Source and Target hold the same property name, as set by the mapping worker.
                PropertyInfo oTargetProperty = InstanceManager.GetPropertyMap(oTarget.Type)[Target];
                PropertyInfo oSourceProperty = InstanceManager.GetPropertyMap(oSource.Type)[Source];

                IILGenerator oIL = target.IL;

                oIL.Emit(OpCodes.Ldarg_3);
                oIL.Emit(OpCodes.Castclass, typeof(RequestContext));
                oIL.Emit(OpCodes.Ldarg_1);
                oIL.Emit(OpCodes.Call, oSourceProperty.GetGetMethod());
                oIL.Emit(OpCodes.Castclass, oSourceProperty.PropertyType);
                oIL.Emit(OpCodes.Ldarg_2);
                oIL.Emit(OpCodes.Call, oTargetProperty.GetGetMethod());
                oIL.Emit(OpCodes.Castclass, oTargetProperty.PropertyType);
                oIL.Emit(OpCodes.Call, typeof(RequestContext).GetMethod("CopyFeed").MakeGenericMethod(new Type[] { oTargetProperty.PropertyType }));

                if (oTargetProperty.GetSetMethod() != null)
                {
                    ((ITargetObjectActionBuilder)target).SetValue(this, oTargetProperty.PropertyType, Target);
                }
                else
                {
                    oIL.Emit(OpCodes.Pop);
                }
            }
        }

        /// <summary>
        /// Works like CopyFeedToObjectAction, but for one nested entry, through
        /// RequestContext.CopyFeedEntry&lt;T&gt;.
        /// </summary>
        private class CopyFeedEntryToObjectAction : AssignAction
        {
            protected override void OnProcess(ISourceObjectActionBuilder source, IObjectActionBuilder target)
            {
                SourceObjectActionBuilder oSource = source as SourceObjectActionBuilder;
                TargetObjectActionBuilder oTarget = target as TargetObjectActionBuilder;

                PropertyInfo oTargetProperty = InstanceManager.GetPropertyMap(oTarget.Type)[Target];
                PropertyInfo oSourceProperty = InstanceManager.GetPropertyMap(oSource.Type)[Source];

                IILGenerator oIL = target.IL;

                oIL.Emit(OpCodes.Ldarg_3);
                oIL.Emit(OpCodes.Castclass, typeof(RequestContext));
                oIL.Emit(OpCodes.Ldarg_1);
                oIL.Emit(OpCodes.Call, oSourceProperty.GetGetMethod());
                oIL.Emit(OpCodes.Castclass, oSourceProperty.PropertyType);
                oIL.Emit(OpCodes.Ldarg_2);
                oIL.Emit(OpCodes.Call, oTargetProperty.GetGetMethod());
                oIL.Emit(OpCodes.Castclass, oTargetProperty.PropertyType);
                oIL.Emit(OpCodes.Call, typeof(RequestContext).GetMethod("CopyFeedEntry").MakeGenericMethod(new Type[] { oTargetProperty.PropertyType }));

                if (oTargetProperty.GetSetMethod() != null)
                {
                    ((ITargetObjectActionBuilder)target).SetValue(this, oTargetProperty.PropertyType, Target);
                }
                else
                {
                    oIL.Emit(OpCodes.Pop);
                }
            }
        }

        /// <summary>
        /// Resolves the source property value into an object through
        /// RequestContext.GetObjectFromPath and assigns the result to the target. Targets without a
        /// setter get no IL at all.
        /// </summary>
        private class GetObjectUriAction : AssignAction
        {
            private bool _bRequiresUriConstruction;

            public bool RequiresUriConstruction
            {
                get { return _bRequiresUriConstruction; }
                set { _bRequiresUriConstruction = value; }
            }

            protected override void OnProcess(ISourceObjectActionBuilder source, IObjectActionBuilder target)
            {
                SourceObjectActionBuilder oSource = source as SourceObjectActionBuilder;
                TargetObjectActionBuilder oTarget = target as TargetObjectActionBuilder;

                PropertyInfo oTargetProperty = InstanceManager.GetPropertyMap(oTarget.Type)[Target];

                if (oTargetProperty.GetSetMethod() == null)
                    return;

                PropertyInfo oSourceProperty = InstanceManager.GetPropertyMap(oSource.Type)[Source];

                IILGenerator oIL = target.IL;

                oIL.Emit(OpCodes.Ldarg_3);
                oIL.Emit(OpCodes.Castclass, typeof(RequestContext));
                oIL.Emit(OpCodes.Ldarg_1);
                oIL.Emit(OpCodes.Call, oSourceProperty.GetGetMethod());
                oIL.Emit(OpCodes.Call, typeof(RequestContext).GetMethod("GetObjectFromPath"));

                ((ITargetObjectActionBuilder)target).SetValue(this, oTargetProperty.PropertyType, Target);
            }
        }

        /// <summary>
        /// Argument shapes of a matched constructor; Empty also stands for the case where no
        /// constructor was found.
        /// </summary>
        private enum ConstructorType
        {
            Empty,
            Instance,
            ContextInstance,
            InstanceContext
        }

        #endregion // Support Classes
    }
}
