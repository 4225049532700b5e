/*
 * Defines abstract base classes for hosted services and adapters, plus generic wrappers that carry
 * a model payload through a small set of overridable hooks. A Service keeps its own registry of
 * child services and falls back to its Site when a type is not registered there. Its pause state
 * is guarded by one lock, so OnPause and OnContinue run at most once per state change. The model
 * classes route each explicit interface member to a protected virtual On* method whose default
 * does nothing, reports not handled, or returns null or false. Their payload setters fire
 * OnPayloadChanged only when the value actually changes.
 */
namespace Sage.Integration.Server
{
    using System;
    using Sage.Integration.Server.Model;

    public abstract class Service : MarshalByRefObject, IService, Model.IServiceProvider, IDisposable
    {
        /// <summary>
        /// Fallback provider that OnGetService asks when the local registry has no match for a
        /// type; it may be null.
        /// </summary>
        private IServiceSite _oSite;
        /// <summary>
        /// Created in the constructor, so it exists before any RegisterService, UnregisterService
        /// or GetService call on this instance.
        /// </summary>
        private ServiceProvider _oServices;
        private bool _bIsPaused;
        /// <summary>
        /// Guards both the read and the change of _bIsPaused, so a state check and the hook that
        /// changes the state happen as one step.
        /// </summary>
        private object _oPauseSyncRoot = new object();

        protected Service()
        {
            _oServices = new ServiceProvider();
        }

        public abstract Type ServiceType { get; }

        /// <summary>
        /// Returning null from this MarshalByRefObject override gives a remoted instance no lease
        /// expiry, so a remote proxy to it is not dropped for lease timeout.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public bool IsPaused
        {
            get
            {
                // Taking the lock makes a caller on another thread wait while OnPause or
                // OnContinue is running and then see the settled state; the lock is re-entrant, so
                // a hook that reads IsPaused on its own thread still sees the old value.
                lock (_oPauseSyncRoot)
                {
                    return _bIsPaused;
                }
            }
        }

        public IServiceSite Site
        {
            get { return _oSite; }
            set
            {
                // A hook only runs on a real reference change; assigning the same site again, or
                // null when it is already null, does nothing.
                if (!ReferenceEquals(_oSite, value))
                {
                    _oSite = value;
                    OnSiteChanged();
                }
            }
        }

        /// <summary>
        /// Start and Stop only forward to the hooks and do not read or reset the pause flag, so a
        /// service paused before Stop stays marked paused.
        /// </summary>
        public void Start(string[] args)
        {
            OnStart(args);
        }

        public void Stop()
        {
            OnStop();
        }

        public void Pause()
        {
            lock (_oPauseSyncRoot)
            {
                // The flag is set only after OnPause returns; if the hook throws, the service
                // stays unpaused and a later Pause runs OnPause again.
                if (!_bIsPaused)
                {
                    OnPause();
                    _bIsPaused = true;
                }
            }
        }

        public void Continue()
        {
            lock (_oPauseSyncRoot)
            {
                // Mirrors Pause: OnContinue runs only when currently paused, and the flag clears
                // only after the hook returns without throwing.
                if (_bIsPaused)
                {
                    OnContinue();
                    _bIsPaused = false;
                }
            }
        }

        public IService GetService(Type serviceType)
        {
            return OnGetService(serviceType);
        }

        public void RegisterService(IService service)
        {
            _oServices.RegisterService(service);
        }

        public void UnregisterService(Type serviceType)
        {
            _oServices.UnregisterService(serviceType);
        }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnSiteChanged()
        {
        }

        protected virtual IService OnGetService(Type serviceType)
        {
            // Lookup order is local registry first, then the site. For example, if a type is
            // registered here and also at the site, the local instance wins. A type found in
            // neither place yields null.
            IService service = _oServices.GetService(serviceType);
            if (service == null && Site != null)
                service = Site.GetService(serviceType);
            return service;
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnContinue()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Passes true so an override of Dispose(bool) can tell this explicit call apart; the base
        /// Dispose(bool) releases nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}

namespace Sage.Integration.Adapter
{
    using System;
    using Sage.Integration.Adapter.Model;
    using Sage.Integration.Messaging.Model;

    public abstract class Adapter : Sage.Integration.Server.Service, IAdapter
    {
        protected Adapter()
        {
        }

        public override Type ServiceType
        {
            // Uses the runtime type, so every concrete adapter reports its own class and not
            // Adapter.
            get { return this.GetType(); }
        }

        public AdapterCapabilities Capabilities
        {
            // Not cached; each read calls the virtual hook again, so an override can return values
            // that change over time.
            get { return OnGetCapabilities(); }
        }

        /// <summary>
        /// Lets code in this assembly ask the adapter to supply a handler type and its arguments
        /// for a request that has no handler. The result comes from the overridable hook.
        /// </summary>
        internal bool HandleMissingRequestHandler(IRequest request, out Type type, out object[] args)
        {
            return OnHandleMissingRequestHandler(request, out type, out args);
        }

        protected virtual AdapterCapabilities OnGetCapabilities()
        {
            return default(AdapterCapabilities);
        }

        protected virtual bool OnHandleMissingRequestHandler(IRequest request, out Type type, out object[] args)
        {
            // By default both outputs are null and false is returned, meaning the adapter supplies
            // no fallback handler.
            type = null;
            args = null;
            return false;
        }
    }
}

namespace Sage.Integration.Adapter.Model
{
    using System;
    using System.Xml.Serialization;
    using Sage.Common.Expressions;
    using Sage.Common.Syndication;

    /// <summary>
    /// Only stores the two strings given to the constructor. With no AttributeUsage declared, it
    /// can be applied to any target, at most once per target, and is inherited.
    /// </summary>
    public class RootTypeAttribute : Attribute
    {
        private string _strSchemaType;
        private string _strNamespace;

        public RootTypeAttribute(string schemaType, string ns)
        {
            _strSchemaType = schemaType;
            _strNamespace = ns;
        }

        public string SchemaType
        {
            get { return _strSchemaType; }
        }

        public string Namespace
        {
            get { return _strNamespace; }
        }
    }

    [XmlDetachedPayload("Payload")]
    public class ModelInstance<TEntity> : IModelInstance
    {
        private TEntity _oPayload;

        public ModelInstance()
        {
        }

        public ModelInstance(TEntity payload)
        {
            // Goes through the interface setter, so a non-null payload calls the virtual
            // OnPayloadChanged while constructing, before the body of a derived constructor has
            // run.
            Payload = payload;
        }

        [XmlIgnore]
        public TEntity Payload
        {
            get { return _oPayload; }
            set { ((IModelInstance)this).Payload = (object)value; }
        }

        [XmlIgnore]
        public IModelInstance Parent
        {
            // This wrapper never has a parent: the getter always returns null and the setter
            // throws the value away.
            get { return null; }
            set { }
        }

        object IModelInstance.Payload
        {
            get { return _oPayload; }
            set
            {
                // The cast throws InvalidCastException for a value of another type. For a
                // non-nullable value type TEntity, a null value throws NullReferenceException.
                TEntity payload = (TEntity)value;
                if (payload != null || _oPayload != null)
                {
                    // Both sides are compared so a change to or from null counts. For example,
                    // going from null to "a" assigns and notifies. Going from "a" to an equal "a"
                    // does neither. When both are null, the outer check already skips the call.
                    if ((payload != null && !payload.Equals(_oPayload)) || (_oPayload != null && !_oPayload.Equals(payload)))
                    {
                        _oPayload = payload;
                        OnPayloadChanged();
                    }
                }
            }
        }

        protected virtual void OnPayloadChanged()
        {
        }

        bool IModelInstance.FinaliseContent()
        {
            return OnFinaliseContent();
        }

        protected virtual bool OnFinaliseContent()
        {
            return false;
        }

        /// <summary>
        /// These three members are explicit and not virtual here, so a subclass cannot supply a
        /// key, identifier or relationship; they always report not handled.
        /// </summary>
        object IModelInstance.GetPrimaryKey(out bool handled)
        {
            handled = false;
            return null;
        }

        Guid IModelInstance.GetUniqueIdentifier(out bool handled)
        {
            handled = false;
            return Guid.Empty;
        }

        bool IModelInstance.PopulateRelationship(string name)
        {
            return false;
        }
    }

    /// <summary>
    /// Holds a collection payload and an optional parent while inheriting feed behaviour from Feed
    /// of TFeedEntry. Each explicit interface member forwards to a protected virtual hook, so a
    /// subclass overrides only the verbs and lookups it supports.
    /// </summary>
    public class ModelFeed<TCollection, TEntity, TFeedEntry> : Feed<TFeedEntry>, IVerbHandler, IModelInstanceVerbHandler, IModelInstance, IModelCollectionNavigator, IModelNavigator
        where TFeedEntry : ModelFeedEntry<TEntity>, new()
    {
        private TCollection _oPayload;
        private IModelInstance _oParent;

        public ModelFeed()
        {
        }

        public ModelFeed(TCollection payload)
        {
            // Assigns the field directly, unlike the setter, so no OnPayloadChanged call happens
            // while constructing.
            _oPayload = payload;
        }

        [XmlIgnore]
        public TCollection Payload
        {
            get { return _oPayload; }
            set { ((IModelInstance)this).Payload = (object)value; }
        }

        [XmlIgnore]
        public IModelInstance Parent
        {
            get { return _oParent; }
            set
            {
                // Compares references, so assigning an instance that is equal but separate still
                // counts as a change and runs OnParentChanged.
                if (!ReferenceEquals(value, _oParent))
                {
                    _oParent = value;
                    OnParentChanged();
                }
            }
        }

        protected virtual void OnParentChanged()
        {
        }

        object IModelInstance.Payload
        {
            get { return _oPayload; }
            set
            {
                TCollection payload = (TCollection)value;
                if (payload != null || _oPayload != null)
                {
                    // Same change test as the entity wrappers, applied to the collection: it uses
                    // the collection's own Equals, which for most collection types is reference
                    // equality.
                    if ((payload != null && !payload.Equals(_oPayload)) || (_oPayload != null && !_oPayload.Equals(payload)))
                    {
                        _oPayload = payload;
                        OnPayloadChanged();
                    }
                }
            }
        }

        protected virtual void OnPayloadChanged()
        {
        }

        bool IModelInstance.FinaliseContent()
        {
            return OnFinaliseContent();
        }

        protected virtual bool OnFinaliseContent()
        {
            return false;
        }

        object IModelInstance.GetPrimaryKey(out bool handled)
        {
            // The key and identifier hooks must set handled; the default sets it to false with a
            // null key or Guid.Empty, so callers should check handled before using the value.
            return OnGetPrimaryKey(out handled);
        }

        protected virtual object OnGetPrimaryKey(out bool handled)
        {
            handled = false;
            return null;
        }

        Guid IModelInstance.GetUniqueIdentifier(out bool handled)
        {
            return OnGetUniqueIdentifier(out handled);
        }

        protected virtual Guid OnGetUniqueIdentifier(out bool handled)
        {
            handled = false;
            return Guid.Empty;
        }

        bool IModelInstance.PopulateRelationship(string name)
        {
            return OnPopulateRelationship(name);
        }

        protected virtual bool OnPopulateRelationship(string name)
        {
            return false;
        }

        bool IVerbHandler.Post()
        {
            // These parameterless verbs act on the feed itself; each default returns false.
            return OnPost();
        }

        bool IVerbHandler.Get()
        {
            return OnGet();
        }

        bool IVerbHandler.Put()
        {
            return OnPut();
        }

        bool IVerbHandler.Delete()
        {
            return OnDelete();
        }

        protected virtual bool OnPost()
        {
            return false;
        }

        protected virtual bool OnGet()
        {
            return false;
        }

        protected virtual bool OnPut()
        {
            return false;
        }

        protected virtual bool OnDelete()
        {
            return false;
        }

        bool IModelInstanceVerbHandler.Post(IModelInstance instance, string path)
        {
            // The instance-and-path variants receive a target instance and a path string and pass
            // both through unchanged to the matching hook.
            return OnPostInstance(instance, path);
        }

        bool IModelInstanceVerbHandler.Get(IModelInstance instance, string path)
        {
            return OnGetInstance(instance, path);
        }

        bool IModelInstanceVerbHandler.Put(IModelInstance instance, string path)
        {
            return OnPutInstance(instance, path);
        }

        bool IModelInstanceVerbHandler.Delete(IModelInstance instance, string path)
        {
            return OnDeleteInstance(instance, path);
        }

        protected virtual bool OnPostInstance(IModelInstance instance, string path)
        {
            return false;
        }

        protected virtual bool OnGetInstance(IModelInstance instance, string path)
        {
            return false;
        }

        protected virtual bool OnPutInstance(IModelInstance instance, string path)
        {
            return false;
        }

        protected virtual bool OnDeleteInstance(IModelInstance instance, string path)
        {
            return false;
        }

        IModelInstance IModelNavigator.GetObjectFromPath(IModelInstance instance, string path, out bool handled)
        {
            // The default sets handled to false and returns null, so the feed resolves no path
            // itself.
            return OnGetObjectFromPath(instance, path, out handled);
        }

        protected virtual IModelInstance OnGetObjectFromPath(IModelInstance instance, string path, out bool handled)
        {
            handled = false;
            return null;
        }

        IModelInstance IModelCollectionNavigator.GetItem(IModelInstance instance, IExpression expression, out bool handled)
        {
            // Item lookup and filtering take an IExpression. By default neither is handled and
            // both return null.
            return OnGetItem(instance, expression, out handled);
        }

        protected virtual IModelInstance OnGetItem(IModelInstance instance, IExpression expression, out bool handled)
        {
            handled = false;
            return null;
        }

        IModelInstance IModelCollectionNavigator.ApplyFilter(IExpression expression, out bool handled)
        {
            return OnApplyFilter(expression, out handled);
        }

        protected virtual IModelInstance OnApplyFilter(IExpression expression, out bool handled)
        {
            handled = false;
            return null;
        }
    }

    /// <summary>
    /// Entry wrapper for a single TEntity, with the same payload, parent, verb and path hooks as
    /// the feed. It has no collection item or filter hooks.
    /// </summary>
    [XmlDetachedPayload("Payload")]
    public class ModelFeedEntry<TEntity> : FeedEntry, IVerbHandler, IModelInstanceVerbHandler, IModelInstance, IModelNavigator
    {
        private IModelInstance _oParent;
        private TEntity _oPayload;

        public ModelFeedEntry()
        {
        }

        public ModelFeedEntry(TEntity payload)
        {
            // Like ModelInstance, this constructor uses the change-aware setter, so a non-null
            // payload fires OnPayloadChanged during construction.
            Payload = payload;
        }

        [XmlIgnore]
        public TEntity Payload
        {
            get { return _oPayload; }
            set { ((IModelInstance)this).Payload = (object)value; }
        }

        [XmlIgnore]
        public IModelInstance Parent
        {
            get { return _oParent; }
            set
            {
                // The parent is compared by reference, as in ModelFeed, and OnParentChanged runs
                // only when a different instance is assigned.
                if (!ReferenceEquals(value, _oParent))
                {
                    _oParent = value;
                    OnParentChanged();
                }
            }
        }

        protected virtual void OnParentChanged()
        {
        }

        object IModelInstance.Payload
        {
            get { return _oPayload; }
            set
            {
                TEntity payload = (TEntity)value;
                if (payload != null || _oPayload != null)
                {
                    // The same two-sided equality test as the other wrappers decides whether the
                    // entry payload is stored and OnPayloadChanged is called.
                    if ((payload != null && !payload.Equals(_oPayload)) || (_oPayload != null && !_oPayload.Equals(payload)))
                    {
                        _oPayload = payload;
                        OnPayloadChanged();
                    }
                }
            }
        }

        protected virtual void OnPayloadChanged()
        {
        }

        bool IModelInstance.FinaliseContent()
        {
            return OnFinaliseContent();
        }

        protected virtual bool OnFinaliseContent()
        {
            return false;
        }

        object IModelInstance.GetPrimaryKey(out bool handled)
        {
            // Unlike ModelInstance, the entry sends key, identifier and relationship requests to
            // virtual hooks a subclass can override.
            return OnGetPrimaryKey(out handled);
        }

        protected virtual object OnGetPrimaryKey(out bool handled)
        {
            handled = false;
            return null;
        }

        Guid IModelInstance.GetUniqueIdentifier(out bool handled)
        {
            return OnGetUniqueIdentifier(out handled);
        }

        protected virtual Guid OnGetUniqueIdentifier(out bool handled)
        {
            handled = false;
            return Guid.Empty;
        }

        bool IModelInstance.PopulateRelationship(string name)
        {
            return OnPopulateRelationship(name);
        }

        protected virtual bool OnPopulateRelationship(string name)
        {
            return false;
        }

        bool IVerbHandler.Post()
        {
            return OnPost();
        }

        bool IVerbHandler.Get()
        {
            return OnGet();
        }

        bool IVerbHandler.Put()
        {
            return OnPut();
        }

        bool IVerbHandler.Delete()
        {
            return OnDelete();
        }

        protected virtual bool OnPost()
        {
            return false;
        }

        protected virtual bool OnGet()
        {
            return false;
        }

        protected virtual bool OnPut()
        {
            return false;
        }

        protected virtual bool OnDelete()
        {
            return false;
        }

        bool IModelInstanceVerbHandler.Post(IModelInstance instance, string path)
        {
            // Each instance verb passes its instance and path unchanged to an overridable hook
            // that returns false by default.
            return OnPostInstance(instance, path);
        }

        bool IModelInstanceVerbHandler.Get(IModelInstance instance, string path)
        {
            return OnGetInstance(instance, path);
        }

        bool IModelInstanceVerbHandler.Put(IModelInstance instance, string path)
        {
            return OnPutInstance(instance, path);
        }

        bool IModelInstanceVerbHandler.Delete(IModelInstance instance, string path)
        {
            return OnDeleteInstance(instance, path);
        }

        protected virtual bool OnPostInstance(IModelInstance instance, string path)
        {
            return false;
        }

        protected virtual bool OnGetInstance(IModelInstance instance, string path)
        {
            return false;
        }

        protected virtual bool OnPutInstance(IModelInstance instance, string path)
        {
            return false;
        }

        protected virtual bool OnDeleteInstance(IModelInstance instance, string path)
        {
            return false;
        }

        IModelInstance IModelNavigator.GetObjectFromPath(IModelInstance instance, string path, out bool handled)
        {
            // Path resolution defaults to not handled with a null result.
            return OnGetObjectFromPath(instance, path, out handled);
        }

        protected virtual IModelInstance OnGetObjectFromPath(IModelInstance instance, string path, out bool handled)
        {
            handled = false;
            return null;
        }
    }
}
