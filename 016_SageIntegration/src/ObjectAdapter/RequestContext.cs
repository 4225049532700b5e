#region Imports

using System;
using System.Collections.Generic;
using System.Collections;

using Sage.Integration.Diagnostics;
using Sage.Integration.Messaging;
using Sage.Integration.Messaging.Model;
using Sage.Integration.ObjectAdapter.Diagnostics;
using Sage.Integration.Client;

using Sage.Common.Syndication;

#endregion Imports

namespace Sage.Integration.ObjectAdapter
{
    /// <summary>
    /// Handles the context of a service request, normally derived from the service request's URI.
    /// Contains the normalised request URI, the root object and the current object.
    /// </summary>
    public class RequestContext : IRequestContext
    {
        #region Private Members

        private IInstanceManager _oInstanceManager;

        private IRequest _oRequest;

        private SDataSystemUri _oUri;
        private ObjectDetails _oRootInstance;
        private ObjectDetails _oInstance;


        private RequestContext _oParentContext;
        /// <summary>
        /// This field stays null until GetRequestContents swaps a dictionary in, so Processed can
        /// return null.
        /// </summary>
        private Dictionary<object, object> _oProcessed;
        
        #endregion

        #region Constructors

        /// <summary>
        /// Construct a new request context from an existing one. Useful for establishing a new processing path into a resource objects, such a list query on an existing application layer object instance.
        /// </summary>
        /// <param name="context">The context to base the new context on. For existing values, the new context will refer to the existing instances, rather than generating new instances.</param>
        /// <param name="uri">The URI relative to the current root object, thus normally beginning with "/".</param>
        public RequestContext(IRequestContext context, Uri uri)
            : this(context.InstanceManager, context.Request, null, uri, null)
        {
        }

        /// <summary>
        /// Construct a new request context from an existing one. Useful for establishing a new processing path into a resource objects, such a list query on an existing application layer object instance.
        /// This context will have no effect, but it will allow us to process the root feed.
        /// </summary>
        /// <param name="context">The context to base the new context on. For existing values, the new context will refer to the existing instances, rather than generating new instances.</param>
        public RequestContext(IRequestContext context)
            : this(context.InstanceManager, context.Request, new ObjectDetails(context.RootInstance))
        {
        }

        /// <summary>
        /// Construct a new request context complete with a root object and current object. Useful for establishing a new processing path into a resource objects, such a list query on an existing application layer object instance. The instance will become the new root instance on which the URI operates.
        /// This is usually created within an existing RequestContext.NextContext as part of the path resolution, so normally not used in user code.
        /// </summary>
        /// <param name="instanceManager">The instance manager for creating objects and modules.</param>
        /// <param name="request">The request initiating processing.</param>
        /// <param name="rootInstance">The root object to be used for resolving the specified path.</param>
        /// <param name="uri">The URI relative to the root object, thus normally beginning with "/".</param>
        /// <param name="instance">The current object to that operations are to be performed on, or in the context of, at the specified path.</param>
        public RequestContext(IInstanceManager instanceManager, IRequest request, ObjectDetails rootInstance, Uri uri, object instance) : this(instanceManager, request, rootInstance, uri, new ObjectDetails(instance))
        {
        }

        /// <summary>
        /// Construct a new request context from an existing one. Useful for establishing a new processing path into a resource objects, such a list query on an existing application layer object instance. The instance will become the new root instance on which the URI operates.
        /// This is usually created within an existing RequestContext.NextContext as part of the path resolution, so normally not used in user code.
        /// </summary>
        /// <param name="instanceManager">The instance manager for creating objects and modules.</param>
        /// <param name="request">The request initiating processing.</param>
        /// <param name="rootInstance">The root object to be used for resolving the specified path.</param>
        public RequestContext(IInstanceManager instanceManager, IRequest request, ObjectDetails rootInstance) : this(instanceManager, request, rootInstance, request.Uri.Uri, null)
        {
        }

        /// <summary>
        /// Construct a new request context complete with a root object and current object. Useful for establishing a new processing path into a resource objects, such a list query on an existing application layer object instance. The "CURRENT objects" instance will serve as the new root instance on which the URI operates.
        /// This is usually created within an existing RequestContext.NextContext as part of the path resolution, so normally not used in user code.
        /// </summary>
        /// <param name="instanceManager">The instance manager for creating objects and modules.</param>
        /// <param name="request">The request initiating processing.</param>
        /// <param name="rootInstance">The root object to be used for resolving the specified path.</param>
        /// <param name="uri">The URI relative to the root object, thus normally beginning with "/".</param>
        /// <param name="instance">The current object to that operations are to be performed on, or in the context of, at the specified path. Provided as an object detail, encapsulating the instance, itstype and name.</param>
        public RequestContext(IInstanceManager instanceManager, IRequest request, ObjectDetails rootInstance, Uri uri, ObjectDetails instance)
        {
            _oInstanceManager = instanceManager;
            _oRequest = request;
            _oRootInstance = rootInstance;
            // The URI is wrapped in a new SDataSystemUri, so later changes to the context's Uri do
            // not alter the caller's object.
            _oUri = new SDataSystemUri(uri);
            _oInstance = instance;
        }
        
        #endregion Constructors

        #region Processed Collection

        public IDictionary<object, object> Processed
        {
            get
            {
                return _oProcessed;
            }
        }

        #endregion


        #region Core Infrastructure Endpoints

        /// <summary>
        /// Return the instance manager, which is the root object for the instance tree.
        /// </summary>
        public IInstanceManager InstanceManager
        {
            get { return _oInstanceManager; }
        }


        /// <summary>
        /// Return the request instance, which drove the creation of the tree of contexts.
        /// </summary>
        public IRequest Request
        {
            get { return _oRequest; }
        }

        #endregion

        #region Root Object

        /// <summary>
        /// Return the details of the rooted object as an object detail class instance. This encapsulates the root object instance, its object type and its item type.
        /// </summary>
        public ObjectDetails RootObjectDetails
        {
            get { return _oRootInstance; }
            set { _oRootInstance = value; }
        }

        #endregion

        #region Current Object

        /// <summary>
        /// Retrieve the details of the current object as an object detail class instance, encapsulating the current object instance, its object type and its item type.
        /// </summary>
        public ObjectDetails ObjectDetails
        {
            get { return _oInstance; }
            set { _oInstance = value; }
        }

        #endregion

        #region Instances

        /// <summary>
        /// Retrieve the instance of root object of this context. The root object is a virtual class instance, whose Instance is typically (in practice always) an object instance.
        /// </summary>
        public object RootInstance
        {
            get { return (_oRootInstance == null) ? null : _oRootInstance.Instance; }
        }

        /// <summary>
        /// The normalised URI for the object within the context of the current object, independent of the root object. May be an empty URI of the current object is the root object.
        /// </summary>
        public SDataSystemUri Uri
        {
            get { return _oUri; }
            set { _oUri = value; }
        }


        /// <summary>
        /// Retrieve the application layer object instance for the current object within the context
        /// </summary>
        public object Instance
        {
            get { return (_oInstance == null) ? null : _oInstance.Instance; }
            set
            {
                // An ObjectDetails that is passed in is stored as it is rather than wrapped a
                // second time. Any other value, null included, is wrapped.
                if (value is ObjectDetails)
                    _oInstance = value as ObjectDetails;
                else
                    _oInstance = new ObjectDetails(value);
            }
        }

        #endregion

        #region Context Tree

        /// <summary>
        /// Retrieve the context it its parent context. The parent context is the result of slicing off the last element in the URI path. For example, the the URI "Context/Alpha/Beta/Gamma", this context would be the Gamma request context and the parent context would be of the request context Bete, with URI "Context/Alpha/Beta".
        /// </summary>
        public IRequestContext ParentContext
        {
            get
            {
                // The parent is worked out once and then cached. A context with two path segments
                // or fewer keeps null and recomputes it on every read.
                if (_oParentContext == null)
                {
                    var parentUri = new SDataSystemUri(_oUri);
                    var segments = parentUri.PathSegments;

                    // Segments 0 and 1 are the service and the root, so with two or fewer segments
                    // there is no parent.
                    if (segments.Length > 2) // i.e. not us
                    {
                        // If we have a predicate, just remove it as we really wish to send in the base object type as the parent context.

                        if (segments[segments.Length - 1].HasPredicate)
                        {
                            segments[segments.Length - 1].Predicate = null;
                        }
                        else
                        {
                            var parentSegments = new UriPathSegment[segments.Length - 1];

                            Array.Copy(segments, 0, parentSegments, 0, segments.Length - 1);

                            parentUri.PathSegments = parentSegments;
                        }

                        _oParentContext = new RequestContext(_oInstanceManager, _oRequest, _oRootInstance, parentUri.Uri, null);
                        // The parent's instance is found through the shared processor cache. This
                        // assumes GetObjectFromPath returns a value here, which may be null.
                        _oParentContext.Instance = _oInstanceManager.GetObjectFromPath(_oParentContext);
                    }
                }

                return _oParentContext;
            }
        }


        #endregion

        #region Utility Methods

        /// <summary>
        /// Get an object identified by the specified path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The object, or null of none exists at that path</returns>
        public object GetObjectFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            LocalRequest request = LocalRequest.CreateRequest(new SDataUri(path), this.Request, null, null);
            ObjectDetails rootInstance = this.InstanceManager.GetRootInstance(request);
            RequestContext context = new RequestContext(this.InstanceManager, request, rootInstance);

            // This throws if the path cannot be resolved, because .Instance is read from a result
            // that may be null.
            return this.InstanceManager.GetObjectFromPath(context).Instance;
        }

        /// <summary>
        /// Narrow the request to a feed entry belonging to our root feed. This method assumes that the requests are of the form:
        ///    /Feed/[Entry]/[Property]
        /// </summary>
        /// <param name="instance">Instance object to base the URI upon</param>
        /// <param name="feedEntry">Feed Entry object to find the object's URI</param>
        /// <param name="property">Property of the Feed Entry object to request for</param>
        /// <returns>URI</returns>
        public string GetPropertyPath(object instance, FeedEntry feedEntry, string property)
        {
            var feedManager = FeedManager.GetFeedManager(this);

            if (feedManager.IsSingleInstance)
                return string.Format("{0}{1}{2}", ((object)_oUri).ToString(), "/", property);

            // Otherwise the identifier is placed in parentheses after the context URI, for example
            // "/Root/Orders(42)". The property then follows after a slash.
            return string.Format("{0}{1}{2}{3}{4}{5}", ((object)_oUri).ToString(), "(", feedManager.GetObjectIdentifier(this, instance, feedEntry).ToString(), ")", "/", property);
        }

        /// <summary>
        /// Return the value of the specified argument from the request.
        /// </summary>
        /// <param name="name">Name of the argument</param>
        /// <returns>Argument</returns>
        public string GetArgument(string name)
        {
            string value;

            // A missing argument gives null rather than an exception. Whether the lookup ignores
            // case depends on how QueryArgs is built.
            if (!_oRequest.Uri.QueryArgs.TryGetValue(name, out value))
                value = null;

            return value;
        }

        /// <summary>
        /// Retrieve an instance of the appropriate feed type for obtaining the contents of a request.
        /// </summary>
        /// <param name="type">Type of the application-layer object.</param>
        /// <returns>Instance of the specified type.</returns>
        public object GetRequestContents(Type type)
        {
            var processed = _oProcessed;

            // A fresh dictionary is used while the request body is loaded, so objects recorded
            // during loading start empty. The earlier dictionary is put back afterwards.
            _oProcessed = new Dictionary<object, object>();

            object entries;
            try
            {
                var feedManager = FeedManager.GetFeedManager(type, this);
                entries = feedManager.LoadRequest(this);
            }
            finally
            {
                // The earlier dictionary is put back even if LoadRequest throws.
                _oProcessed = processed;
            }
            
            return entries;
        }

        /// <summary>
        /// Retrieve a feed entry encapsulating the application-layer object.
        /// </summary>
        /// <typeparam name="T">Type of the application-layer object.</typeparam>
        /// <param name="instance">Application-layer object</param>
        /// <returns>Feed entry</returns>
        public T CopyFeedEntry<T>(FeedEntry feedEntry, T instance)
        {
            var feedManager = FeedManager.GetFeedManager(typeof (T), this);

            return (T)feedManager.CopyFeedEntryToInstance(this, feedEntry, instance);
        }

        /// <summary>
        /// Retrieve a feed encapsulating the application-layer object.
        /// </summary>
        /// <typeparam name="T">Type of the application-layer object.</typeparam>
        /// <param name="instance">Application-layer object</param>
        /// <returns>Feed</returns>
        public T CopyFeed<T>(IFeed feed, T instance)
        {
            var feedManager = FeedManager.GetFeedManager(typeof (T), this);

            return (T)feedManager.CopyFeedToInstance(this, feed, instance);
        }

        #endregion Utility Methods
    }
}
