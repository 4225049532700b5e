/*
 * Serves GET, POST, PUT and DELETE requests against object models that are registered per
 * contract, turning navigated objects into feeds and feed entries. ModelAdapter maps contract
 * names to Model instances, and for each request it builds a ModelContext that classifies the last
 * URI segment as $syncDigest, $syncTarget, $syncSource, $schema or a plain resource; the verb
 * actions then dispatch on that type. For resource requests, GetObject starts from a root supplied
 * by the subclass and steps through each path segment after the fourth, applying predicates, and
 * verb handlers get the first chance to answer before the abstract persistence hooks run. Results
 * are finalised with self, edit and relationship links, and included relationships are populated
 * recursively. Model builds its entity, feed, feed-entry, root and singular/plural maps once, in
 * its constructor, by reflecting over the given assemblies and reading the XML schemas.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using Sage.Common;
using Sage.Common.Expressions;
using Sage.Common.Metadata;
using Sage.Common.Metadata.Model;
using Sage.Common.Syndication;
using Sage.Runtime;
using Sage.Utilities.Expressions;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server.Properties;

namespace Sage.Integration.Adapter.Model
{
	/// <summary>
	/// Abstract base for adapters: a subclass registers its models and implements the abstract
	/// hooks for roots, items, filters, persistence and sync, while this class does URI navigation,
	/// dispatch and response shaping.
	/// </summary>
	public abstract class ModelAdapter : Adapter
	{
        #region Fields

        /// <summary>
        /// Contract name to model; RegisterModel fills it and OnGetContext reads it on every
        /// request.
        /// </summary>
        private Dictionary<string, Model> _oContractToModel;

		#endregion

		#region Constructors

		protected ModelAdapter()
		{
			// Case-insensitive, so contracts "Sales" and "sales" resolve to the same model.
			_oContractToModel = new Dictionary<string, Model>(StringComparer.InvariantCultureIgnoreCase);
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// A second registration under the same contract replaces the first; a contract must be
		/// registered before its requests arrive, or OnGetContext throws ResourceNotFound.
		/// </summary>
		protected virtual void RegisterModel(Model model)
		{
			_oContractToModel[model.Contract] = model;
		}


		#endregion

		#region Public Methods

		/// <summary>
		/// Public entry point that forwards to the virtual OnGetContext, so any override of context
		/// creation also applies here.
		/// </summary>
		public ModelContext GetContext(IRequest request)
		{
			return OnGetContext(request);
		}

		#endregion

		#region Adapter specific

		/// <summary>
		/// Every verb action calls this first, so a request for an unregistered contract fails
		/// before any navigation.
		/// </summary>
		protected virtual ModelContext OnGetContext(IRequest request)
		{
			Model model;
			// Looks the model up by the contract part of the request URI.
			if (!_oContractToModel.TryGetValue(request.Uri.Contract, out model))
			{
				throw new DiagnosesException(
					Severity.Error,
					String.Format(Resources.ErrorResourceNotFound, request.Uri.Contract),
					DiagnosisCode.ResourceNotFound
				);
			}
			// The new context classifies the request and reads the resource kind in its
			// constructor.
			return new ModelContext(this, request, model);
		}

		#endregion

		#region ModelContext support

		/// <summary>
		/// Per-request bundle of adapter, request, model, request type, URI and resource kind,
		/// handed to every hook; its Model wrappers let code that only holds a context query the
		/// model.
		/// </summary>
		public class ModelContext
		{
			private ModelAdapter _oAdapter;
			private IRequest _oRequest;
            private Model _oModel;
            private RequestType _eRequestType;
            private SDataUri _oUri;
			private string _strResourceKind;

			/// <summary>
			/// The request type is classified from the untrimmed URI before the URI is trimmed.
			/// </summary>
			public ModelContext(ModelAdapter adapter, IRequest request, Model model)
			{
				_oAdapter = adapter;
				_oRequest = request;
				_oModel = model;
				// Reads the last path segment, so it must run before TrimEnd; for ".../$schema"
				// this gives schema, while any other text gives resource.
				_eRequestType = GetRequestType(request);

				_oUri = request.Uri;
				// Only special requests are trimmed, so ResourceKind is read after the $-segment
				// is dropped.
				if (ActualRequestType != RequestType.resource)
					_oUri.TrimEnd();

				// For a plain resource request this is the last segment as sent, for example
				// "orders".
				_strResourceKind = _oUri.LastPathSegment.Text;
			}


            #region Properties
            public virtual ModelAdapter Adapter
			{
				get { return _oAdapter; }
			}

			public virtual IRequest Request
			{
				get { return _oRequest; }
			}

            public virtual SDataUri Uri
            {
                get { return _oUri; }
            }

			public virtual IResponse Response
			{
				get { return _oRequest.Response; }
			}

			/// <summary>
			/// Reads and writes go straight to the response, so assigning Feed here sets the
			/// response body.
			/// </summary>
			public virtual IFeed Feed
			{
				get { return _oRequest.Response.Feed; }
				set { _oRequest.Response.Feed = value; }
			}

			/// <summary>
			/// Same pass-through as Feed, for a single entry.
			/// </summary>
			public virtual FeedEntry FeedEntry
			{
				get { return _oRequest.Response.FeedEntry; }
				set { _oRequest.Response.FeedEntry = value; }
			}

			public Model Model
			{
				get { return _oModel; }
			}

			public RequestType ActualRequestType
			{
				get { return _eRequestType; }
			}

			public string ResourceKind
			{
				get { return _strResourceKind; }
			}
			#endregion

			/// <summary>
			/// Creates an empty feed entry of the entity's feed-entry type and fills it from the
			/// request body.
			/// </summary>
			public IModelInstance Load(Model.Entity entity)
			{
				IModelInstance instance = (IModelInstance)CreateFeedEntryFromEntityType<FeedEntry>(entity.EntityType);

				return Load(instance, entity);
			}

			/// <summary>
			/// Uses reflection because the generic arguments are known only at runtime from the
			/// entity; the methods are found by name, so renaming LoadFeed or LoadFeedEntry breaks
			/// this, and exceptions thrown inside them arrive wrapped in TargetInvocationException.
			/// </summary>
			public IModelInstance Load(IModelInstance instance, Model.Entity entity)
			{
				// A feed is loaded with both its feed and entry types, and anything else is loaded
				// as a single entry.
				if (instance is IFeed)
				{
					typeof(ModelContext)
						.GetMethod("LoadFeed")
						.MakeGenericMethod(entity.FeedType, entity.FeedEntryType)
						.Invoke(this, new object[] { instance });
				}
				else
				{
					typeof(ModelContext)
						.GetMethod("LoadFeedEntry")
						.MakeGenericMethod(entity.FeedEntryType)
						.Invoke(this, new object[] { instance });
				}
				// The same object that came in is returned, now filled from the body.
				return instance;
			}

			/// <summary>
			/// Requires Request.Serializer to be an IFeedSerializer, otherwise the cast throws
			/// InvalidCastException; the body is read from Request.Stream.
			/// </summary>
			public void LoadFeedEntry<TEntry>(TEntry entry) where TEntry : FeedEntry, new()
			{
				((IFeedSerializer)Request.Serializer).LoadFromStream<TEntry>(entry, Request.Stream);
			}

			/// <summary>
			/// Same as LoadFeedEntry, but the body is read into a feed whose entries are TEntry.
			/// </summary>
			public void LoadFeed<TFeed, TEntry>(TFeed feed)
				where TFeed : Feed<TEntry>
				where TEntry : FeedEntry, new()
			{
				((IFeedSerializer)Request.Serializer).LoadFromStream<TEntry>(feed, Request.Stream);
			}

			#region Model wrappers

			/// <summary>
			/// The wrappers below forward to Model unchanged and have the same lookup and failure
			/// rules.
			/// </summary>
			public Type GetRootFeedType(string resource)
			{
				return Model.GetRootFeedType(resource);
			}

			public Model.Entity GetEntityFromEntityType(Type entityType)
			{
				return Model.GetEntityFromEntityType(entityType);
			}

			public Model.Entity GetEntityFromFeedType(Type feedType)
			{
				return Model.GetEntityFromFeedType(feedType);
			}

			public Model.Entity GetEntityFromFeedEntryType(Type feedEntryType)
			{
				return Model.GetEntityFromFeedEntryType(feedEntryType);
			}

			public Model.Entity GetEntityFromType(Type type)
			{
				return Model.GetEntityFromType(type);
			}


			public ISMERuntimeObjectProperty GetRootMetadata(string resource)
			{
				return Model.GetRootMetadata(resource);
			}

			public TFeed CreateFeedFromEntityType<TFeed>(Type entityType)
				where TFeed : IFeed
			{
				return Model.CreateFeedFromEntityType<TFeed>(entityType);
			}
			public TFeedEntry CreateFeedEntryFromEntityType<TFeedEntry>(Type entityType)
				where TFeedEntry : FeedEntry
			{
				return Model.CreateFeedEntryFromEntityType<TFeedEntry>(entityType);
			}

			public IModelInstance CreateModelInstance(IModelInstance parent, Type entityType, object value)
			{
				return Model.CreateModelInstance(parent, entityType, value);
			}

			public Model.Entity GetEntityFromInstance(IModelInstance instance)
			{
				return Model.GetEntityFromInstance(instance);
			}

			#endregion

			/// <summary>
			/// Matching ignores case, because the segment text is lowered first, so "$SyncDigest"
			/// and "$syncdigest" both give syncDigest; a URI with no path segments makes the index
			/// throw.
			/// </summary>
			private RequestType GetRequestType(IRequest request)
			{
				switch (request.Uri.PathSegments[request.Uri.PathSegments.Length - 1].Text.ToLower())
				{
					case "$syncdigest":
						return RequestType.syncDigest;
					case "$synctarget":
						return RequestType.syncTarget;
					case "$syncsource":
						return RequestType.syncSource;
					case "$schema":
						return RequestType.schema;
					default:
						return RequestType.resource;
				}
			}


            /// <summary>
            /// Names are matched in the verb switches; resource is the default for any unrecognised
            /// last segment.
            /// </summary>
            public enum RequestType
            {
                resource,
                syncDigest,
                syncTarget,
                syncSource,
                schema
            }
		}

		#endregion

		#region Actions

		/// <summary>
		/// GET dispatch: a digest request goes through a worker that wraps the digest into an
		/// entry, sync source and target go to subclass hooks, schema goes to the schema action,
		/// and everything else goes to OnGetRequest.
		/// </summary>
		[GetRequestTarget("*")]
		[System.ComponentModel.Description("Processes GET requests against object models.")]
		public void GetRequest(IRequest request)
		{
			ModelContext context = OnGetContext(request);

			switch (context.ActualRequestType)
			{
				case ModelContext.RequestType.syncDigest:
					OnGetSyncDigestRequestWorker(context);
					break;
				case ModelContext.RequestType.syncSource:
					OnGetSyncSourceRequest(context);
					break;
				case ModelContext.RequestType.syncTarget:
					OnGetSyncTargetRequest(context);
					break;
				case ModelContext.RequestType.schema:
					OnGetSchemaRequest(context);
					break;
				default:
					OnGetRequest(context);
					break;
			}
		}

		/// <summary>
		/// POST handles only syncSource and syncTarget specially; digest, schema and resource
		/// requests all fall through to the default resource POST.
		/// </summary>
		[PostRequestTarget("*")]
		[System.ComponentModel.Description("Processes POST requests against object models.")]
		public void PostRequest(IRequest request)
		{
			ModelContext context = OnGetContext(request);
			switch (context.ActualRequestType)
			{
				case ModelContext.RequestType.syncSource:
					OnPostSyncSourceRequest(context);
					break;
				case ModelContext.RequestType.syncTarget:
					OnPostSyncTargetRequestWorker(context);
					break;
				default:
					OnPostRequest(OnGetContext(request));
					break;
			}
		}

		/// <summary>
		/// PUT has no special request types; every PUT is treated as a resource update.
		/// </summary>
		[PutRequestTarget("*")]
		[System.ComponentModel.Description("Processes PUT requests against object models.")]
		public void PutRequest(IRequest request)
		{
			OnPutRequest(OnGetContext(request));
		}

		/// <summary>
		/// DELETE sends sync target and source requests to hooks that do nothing in the base class,
		/// and resources to OnDeleteRequest.
		/// </summary>
		[DeleteRequestTarget("*")]
		[System.ComponentModel.Description("Processes DELETE requests against object models.")]
		public void DeleteRequest(IRequest request)
		{
			ModelContext context = OnGetContext(request);
			switch (context.ActualRequestType)
			{
				case ModelContext.RequestType.syncTarget:
					OnDeleteSyncTargetRequest(context);
					break;
				case ModelContext.RequestType.syncSource:
					OnDeleteSyncSourceRequest(context);
					break;
				default:
					OnDeleteRequest(OnGetContext(request));
					break;
			}
		}

		#endregion

		#region Abstract Methods

		/// <summary>
		/// Persistence hooks: they run after navigation, body loading and relationship
		/// pre-processing, and the instance they return is what gets finalised and sent back.
		/// </summary>
		protected abstract IModelInstance OnPostRequest(ModelContext context, IModelInstance parent, IModelInstance instance);
        protected abstract IModelInstance OnPutRequest(ModelContext context, IModelInstance parent, IModelInstance instance);
        protected abstract void OnDeleteRequest(ModelContext context, IModelInstance parent, IModelInstance instance);
        /// <summary>
        /// May return null, in which case the GET digest response is left untouched.
        /// </summary>
        protected abstract Digest OnGetSyncDigestRequest(ModelContext context);
        protected abstract void OnGetSyncSourceRequest(ModelContext context);
		/// <summary>
		/// May return null; primary-key and UUID lookups then treat the provider path as unhandled
		/// and fall back.
		/// </summary>
		protected abstract ISyncProvider OnGetSyncProvider(ModelContext context);
		/// <summary>
		/// Supplies the starting instance for every GetObject walk.
		/// </summary>
		protected abstract IModelInstance OnGetRootObject(ModelContext context);
		/// <summary>
		/// Fallback item lookup by predicate when the instance is not an IModelCollectionNavigator
		/// or did not handle it; setting handled with a null result produces ItemNotFound.
		/// </summary>
		protected abstract IModelInstance OnGetItem(ModelContext context, IModelInstance instance, IExpression expression, out bool handled);

		#endregion

		#region Default Action Implementations

		/// <summary>
		/// Navigates to the object, finds its entity and returns the XML schema of the entity's
		/// type, rather than a feed.
		/// </summary>
		protected virtual void OnGetSchemaRequest(ModelContext context)
		{
			IModelInstance instance = GetObject(context);
			Model.Entity entity = context.GetEntityFromInstance(instance);
			context.Request.Response.Xml = MetadataManager.GetSchema(entity.EntityType);
		}

		/// <summary>
		/// Order matters: navigate, let verb handlers claim the request, then filter, then finalise
		/// with the request URI as the self link, then assign the result.
		/// </summary>
		protected virtual void OnGetRequest(ModelContext context)
		{
			IModelInstance instance = GetObject(context);
            // A handled verb returns at once, so filtering and finalisation are skipped and the
            // handler owns the response.
            if (OnTryVerbHandler(context, instance, RequestVerb.Get))
                return;

			// With no where expression the instance passes through; if neither the navigator nor
			// OnApplyFilter handles it, InvalidOperationException is thrown.
			instance = ApplyFilter(context, instance, context.Uri.WhereExpression);
			instance = FinalisePrimaryContent(context, context.Uri.ToString(), instance);

			IFeed feed = instance as IFeed;
			FeedEntry feedEntry = instance as FeedEntry;
			// An instance that is neither a feed nor an entry leaves the response FeedEntry set to
			// null.
			if (feed != null)
			{
				context.Response.Feed = feed;
			}
			else
			{
				context.Response.FeedEntry = feedEntry;
			}
		}

		/// <summary>
		/// Navigates to the target collection, lets handlers claim the request, creates and
		/// persists the new item, then finalises it under a URI that carries its key.
		/// </summary>
		protected virtual void OnPostRequest(ModelContext context)
		{
			IModelInstance instance = GetObject(context);
            if (OnTryVerbHandler(context, instance, RequestVerb.Post))
                return;

			instance = OnPostRequest(context, instance);
			SDataUri uri = new SDataUri(context.Uri);
			// Copies the request URI and sets the last segment's predicate to the new item's key,
			// for example key 'A1' on segment "orders"; a null key makes ToString throw.
			uri.PathSegments[uri.PathSegments.Length - 1].Predicate = GetPrimaryKey(context, instance).ToString();

			FinaliseContent(context, uri.ToString(), instance);

			IFeed feed = instance as IFeed;
			FeedEntry feedEntry = instance as FeedEntry;
			if (feed != null)
				context.Response.Feed = feed;
			else
				context.Response.FeedEntry = feedEntry;
		}

		/// <summary>
		/// The entity comes from the parent's runtime type (the feed map when the parent is a
		/// feed), and a fresh entry of that entity is loaded from the body.
		/// </summary>
		protected virtual IModelInstance OnPostRequest(ModelContext context, IModelInstance parent)
		{
			Model.Entity entity = context.GetEntityFromType(parent.GetType());
			IModelInstance instance = context.Load(entity);
            instance = OnPostRequestWorker(context, parent, instance);
			return instance;
		}

		//these statics are used to avoid doco worst-casing when an implemntation author attempts to override methods 
		//and forgets to invoke the base implemenation
		public static void PreProcessRelationshipsFromContext(ModelContext context, IModelInstance parent, IModelInstance instance)
		{
			// Uses the adapter that created the context, so that adapter's overrides run; a
			// context without an adapter throws ArgumentException.
			ModelAdapter adapter = context.Adapter;
			if (adapter == null)
				throw new ArgumentException();
			adapter.OnPreProcessRelationships(context, parent, instance);
		}

		/// <summary>
		/// For each relationship of the instance's entity, reads the related value from the
		/// feed-entry property and hands it to the per-relationship hook; values that are not
		/// IModelInstance arrive as null, and the instance itself is passed on as the parent.
		/// </summary>
		protected virtual void OnPreProcessRelationships(ModelContext context, IModelInstance parent, IModelInstance instance)
		{
			Model.Entity entity = context.GetEntityFromType(instance.GetType());
			IModelInstance feedEntryInstance;

			foreach (Model.Relationship relationship in entity.Relationships.Values)
			{
				// Builds a getter delegate for the relationship's feed-entry property and calls it
				// on the instance.
				feedEntryInstance = ((Emit.GetObjectDelegate)Emit.GetPropertyGetter(
					typeof(Emit.GetObjectDelegate),
					relationship.FeedEntryProperty
				))(instance) as IModelInstance;

				OnPreProcessRelationship(context, relationship, instance, feedEntryInstance);
			}
		}

		public static void PostProcessRelationshipsFromContext(ModelContext context, IModelInstance parent, IModelInstance instance)
		{
			// Same adapter routing and null rule as PreProcessRelationshipsFromContext.
			ModelAdapter adapter = context.Adapter;
			if (adapter == null)
				throw new ArgumentException();
			adapter.OnPostProcessRelationships(context, parent, instance);
		}

		/// <summary>
		/// Mirrors the pre-processing pass, but runs after persistence on the instance the persist
		/// hook returned.
		/// </summary>
		protected virtual void OnPostProcessRelationships(ModelContext context, IModelInstance parent, IModelInstance instance)
		{
			Model.Entity entity = context.GetEntityFromType(instance.GetType());
			IModelInstance feedEntryInstance;

			foreach (Model.Relationship relationship in entity.Relationships.Values)
			{
				feedEntryInstance = ((Emit.GetObjectDelegate)Emit.GetPropertyGetter(
					typeof(Emit.GetObjectDelegate),
					relationship.FeedEntryProperty
				))(instance) as IModelInstance;

				OnPostProcessRelationship(context, relationship, instance, feedEntryInstance);
			}
		}

        /// <summary>
        /// Extension point called once per relationship before persistence; the base does nothing.
        /// </summary>
        protected virtual void OnPreProcessRelationship(ModelContext context, Model.Relationship relationship, IModelInstance parent, IModelInstance instance)
        {
            
        }

        /// <summary>
        /// Extension point called once per relationship after persistence; the base does nothing.
        /// </summary>
        protected virtual void OnPostProcessRelationship(ModelContext context, Model.Relationship relationship, IModelInstance parent, IModelInstance instance)
        {
            
        }

        /// <summary>
        /// Fixed order: pre-process relationships, persist, then post-process the instance returned
        /// by persist, which may be a different object from the one loaded.
        /// </summary>
        protected virtual IModelInstance OnPostRequestWorker(ModelContext context, IModelInstance parent, IModelInstance instance)
        {
            OnPreProcessRelationships(context, parent, instance);
            instance = OnPostRequest(context, parent, instance);
            OnPostProcessRelationships(context, parent, instance);
            return instance;
        }

		/// <summary>
		/// Navigates to the existing item and lets handlers claim the request; otherwise updates it
		/// and finalises it under its own self link or URI, not the request URI.
		/// </summary>
		protected virtual void OnPutRequest(ModelContext context)
		{
			IModelInstance instance = GetObject(context);
			if (OnTryVerbHandler(context, instance, RequestVerb.Put))
				return;
			instance = OnPutRequest(context, instance);
			// GetUriToSelf throws ArgumentException if the instance is neither a feed nor an
			// entry.
			instance = FinaliseContent(context, GetUriToSelf(instance), instance);

			IFeed feed = instance as IFeed;
			FeedEntry feedEntry = instance as FeedEntry;

			if (feed != null)
				context.Response.Feed = feed;
			else
				context.Response.FeedEntry = feedEntry;
		}

		/// <summary>
		/// The body is loaded into the instance found by navigation rather than into a new one, and
		/// that instance's Parent becomes the parent.
		/// </summary>
		protected virtual IModelInstance OnPutRequest(ModelContext context, IModelInstance instance)
		{
			Model.Entity entity = context.GetEntityFromType(instance.GetType());
			instance = context.Load(instance, entity);
			return OnPutRequestWorker(context, instance.Parent, instance);
		}

        /// <summary>
        /// Reads instance.Parent at each step, so post-processing uses the parent of whatever
        /// instance the persist hook returned.
        /// </summary>
        protected virtual IModelInstance OnPutRequestWorker(ModelContext context, IModelInstance parent, IModelInstance instance)
        {
            OnPreProcessRelationships(context, instance.Parent, instance);
            instance = OnPutRequest(context, instance.Parent, instance);
            OnPostProcessRelationships(context, instance.Parent, instance);
            return instance;
        }

		/// <summary>
		/// Navigates, lets handlers claim the request, then calls the abstract delete with the
		/// item's parent; no response body is set here.
		/// </summary>
		protected virtual void OnDeleteRequest(ModelContext context)
		{
			IModelInstance instance = GetObject(context);
			if (OnTryVerbHandler(context, instance, RequestVerb.Delete))
				return;
            OnDeleteRequest(context, instance.Parent, instance);
		}

        /// <summary>
        /// Wraps a non-null digest in a ModelFeedEntry&lt;Digest&gt; as the response entry; a null
        /// digest leaves the response unchanged.
        /// </summary>
        protected void OnGetSyncDigestRequestWorker(ModelContext context)
        {
            Digest digest = OnGetSyncDigestRequest(context);
            if (digest != null)
                context.Response.FeedEntry = new ModelFeedEntry<Digest>(digest);
        }

		/// <summary>
		/// Answers with 202 Accepted, tracking at zero progress, and a Location header that points
		/// at the $syncSource segment for the tracking id, which the client then polls.
		/// </summary>
		protected virtual void OnPostSyncSourceRequest(ModelContext context)
		{
            // Built from the full path so that the appended segment follows the resource path.
            SDataUri uri = new SDataUri(context.Uri.FullPath);
			string trackingID = context.Uri.TrackingID;
			IResponse response = context.Request.Response;

            if (context.Request.Serializer is IFeedSerializer)
            {
                try
                {
                    ModelFeedEntry<Digest> entry = new ModelFeedEntry<Digest>();
                    ((IFeedSerializer)context.Request.Serializer).LoadFromStream(entry, context.Request.Stream);
                }
                catch
                {

                }
            }

			// Tracking ids are sent single-quoted: abc becomes 'abc', while 'abc' stays as it is;
			// a null tracking id makes StartsWith throw.
			if (!trackingID.StartsWith("'"))
				trackingID = String.Format("'{0}'", trackingID);

			// For tracking id 'abc' the new last segment is $syncSource with predicate 'abc'.
			uri.AppendPath(new UriPathSegment("$syncSource", trackingID));

			// Fresh tracking state: nothing done yet, with clients told to poll every 500
			// milliseconds.
			response.Tracking = new Tracking
			{
				Progress = 0,
				ElapsedSeconds = 0,
				PollingMillis = 500
			};
            response.Protocol.SendKnownResponseHeader(System.Net.HttpResponseHeader.Location, uri.ToString());
			response.StatusCode = System.Net.HttpStatusCode.Accepted;
		}

		/// <summary>
		/// The navigated object must be a feed, otherwise BadRequest is thrown; the body is loaded
		/// into it and handed to OnPostSyncTargetRequest, then the reply mirrors the sync-source
		/// POST with a $syncTarget Location.
		/// </summary>
		protected void OnPostSyncTargetRequestWorker(ModelContext context)
		{
			IModelInstance instance = GetObject(context);

            IFeed feed = GetObject(context) as IFeed;
			if (feed == null)
				throw new DiagnosesException(Severity.Error, Resources.ErrorUnexpectedType, DiagnosisCode.BadRequest);

            // The entity is looked up from the feed's runtime type through the feed map.
            Model.Entity entity = context.GetEntityFromInstance(instance);
			context.Load(instance, entity);
            OnPostSyncTargetRequest(context, instance as IFeed);
            // Clears any feed the hook put on the response, so the 202 reply carries only tracking
            // information.
            context.Request.Response.Feed = null;
			SDataUri uri = new SDataUri(context.Uri.FullPath);
			string trackingID = context.Uri.TrackingID;
			IResponse response = context.Request.Response;

			// Same quoting rule as the sync-source POST: abc becomes 'abc'.
			if (!trackingID.StartsWith("'"))
				trackingID = String.Format("'{0}'", trackingID);

			uri.AppendPath(new UriPathSegment("$syncTarget", trackingID));

			// Same initial tracking values and 500 millisecond polling interval as the sync-source
			// POST.
			response.Tracking = new Tracking
			{
				Progress = 0,
				ElapsedSeconds = 0,
				PollingMillis = 500
			};
			response.Protocol.SendKnownResponseHeader(System.Net.HttpResponseHeader.Location, uri.ToString());
			response.StatusCode = System.Net.HttpStatusCode.Accepted;
		}

		/// <summary>
		/// GET on $syncTarget; the base does nothing, so the response keeps its defaults unless a
		/// subclass writes to it.
		/// </summary>
		protected virtual void OnGetSyncTargetRequest(ModelContext context)
		{

		}

		/// <summary>
		/// Receives the feed loaded from the request body; the base ignores it.
		/// </summary>
		protected virtual void OnPostSyncTargetRequest(ModelContext context, IFeed feed)
		{

		}

		/// <summary>
		/// DELETE on $syncSource; no-op in the base.
		/// </summary>
		protected virtual void OnDeleteSyncSourceRequest(ModelContext context)
		{

		}

		/// <summary>
		/// DELETE on $syncTarget; no-op in the base.
		/// </summary>
		protected virtual void OnDeleteSyncTargetRequest(ModelContext context)
		{

		}

		#region SyncProvider

		/// <summary>
		/// Public forwarder to the subclass's provider; key and UUID lookups go through it and
		/// treat null as no provider.
		/// </summary>
		public ISyncProvider GetSyncProvider(ModelContext context)
		{
			return OnGetSyncProvider(context);
		}

		#endregion

		/// <summary>
		/// Prefers an explicit Self link and otherwise falls back to the feed's Url or the entry's
		/// Uri.
		/// </summary>
		private string GetUriToSelf(IModelInstance instance)
		{
			IFeed feed = instance as IFeed;
			FeedLink link;

			if (feed != null)
			{
				link = feed.Links.Find(LinkType.Self);
				if (link != null)
					return link.Uri;
				else
					return feed.Url;
			}
			else
			{
				FeedEntry feedEntry = instance as FeedEntry;
				if(feedEntry != null)
				{
					link = feedEntry.Links.Find(LinkType.Self);
					if (link != null)
						return link.Uri;
					else
						return feedEntry.Uri;
				}
			}
			throw new ArgumentException();
		}

		/// <summary>
		/// Two stages: first the instance itself, if it is an IVerbHandler, then its ancestors that
		/// implement IModelInstanceVerbHandler, each given the instance and the path below it. The
		/// first true stops processing; false lets the normal action continue.
		/// </summary>
		protected virtual bool OnTryVerbHandler(ModelContext context, IModelInstance instance, RequestVerb verb)
		{
			IVerbHandler handler = instance as IVerbHandler;

			if (handler != null)
			{
				switch (verb)
				{
					case RequestVerb.Post:
						if (handler.Post())
							return true;
						break;
					case RequestVerb.Get:
						if (handler.Get())
							return true;
						break;
					case RequestVerb.Put:
						if (handler.Put())
							return true;
						break;
					case RequestVerb.Delete:
						if (handler.Delete())
							return true;
						break;
				}
			}
            UriPathSegment[] paths = context.Uri.PathSegments;
            string currentPath = paths[paths.Length - 1].Text;
            IModelInstance currentParent = instance.Parent;
            // Walks up at most Length-3 ancestors and stops early at a null parent. For segments
            // s0,s1,s2,accounts,A,orders (length 6), the parent sees "orders", the grandparent
            // "A/orders", and the next one "accounts/A/orders".
            for (int i = paths.Length - 1; i >= 3 && currentParent != null; i--)
            {
                if (currentParent is IModelInstanceVerbHandler)
                {
                    switch (verb)
                    {
                        case RequestVerb.Post:
                            if (((IModelInstanceVerbHandler)currentParent).Post(instance, currentPath))
                                return true;
                            break;
                        case RequestVerb.Get:
                            if (((IModelInstanceVerbHandler)currentParent).Get(instance, currentPath))
                                return true;
                            break;
                        case RequestVerb.Put:
                            if (((IModelInstanceVerbHandler)currentParent).Put(instance, currentPath))
                                return true;
                            break;
                        case RequestVerb.Delete:
                            if (((IModelInstanceVerbHandler)currentParent).Delete(instance, currentPath))
                                return true;
                            break;
                    }
                }
                // Prepends the previous segment before moving up, so each ancestor sees the path
                // starting just below itself.
                currentPath = paths[i - 1].Text + "/" + currentPath;
                currentParent = currentParent.Parent;
            }
			return false;
		}

		#endregion

		#region Convenience Methods

		/// <summary>
		/// Hook for the top-level GET result only; nested items and relationships go through
		/// FinaliseContent directly.
		/// </summary>
		protected virtual IModelInstance FinalisePrimaryContent(ModelContext context, string uri, IModelInstance instance)
		{
			return FinaliseContent(context, uri, instance);
		}

		/// <summary>
		/// If the instance finalises itself (returns true), nothing else is done. A feed gets a
		/// self link and Url, and each item of its payload is wrapped, finalised and added as an
		/// entry; an entry gets self and edit links, Uri, Title, UUID, one alternative link per
		/// relationship, and its included relationships populated.
		/// </summary>
		protected virtual IModelInstance FinaliseContent(ModelContext context, string uri, IModelInstance instance)
		{
			if (instance.FinaliseContent())
				return instance;

			IFeed feed = instance as IFeed;
			FeedEntry feedEntry = instance as FeedEntry;

			FeedLink origin;

			if (feed != null)
			{
				origin = feed.Links.Find(LinkType.Self);
				if (origin == null)
				{
					origin = new FeedLink(uri, LinkType.Self);
					feed.Links.Add(origin);
				}
				// An existing self link wins over the uri argument.
				feed.Url = origin.Uri.ToString();

				// A null enumerable leaves the feed without entries.
				IEnumerable enumerable = FindEnumerable(instance);
				if (enumerable != null)
				{
					int count = 0;
					// One working copy of the request's full path; only the last predicate changes
					// per item.
					SDataUri path = new SDataUri(context.Uri.FullPath);
					foreach (object item in enumerable)
					{
						// An item that is itself enumerable becomes a feed, not an entry, so it is
						// finalised but not added to the feed's entries.
						IModelInstance entryInstance = context.CreateModelInstance(instance, item.GetType(), item);
						FeedEntry entry = entryInstance as FeedEntry;
						object entryKey = GetPrimaryKey(context, entryInstance);
						// Falls back to the item's zero-based position: a null key on the third
						// item gives predicate 2; count advances for every item, added or not.
						if (entryKey == null)
							entryKey = count;
						path.LastPathSegment.Predicate = entryKey.ToString();
						entryInstance = FinaliseContent(context, path.ToString(), entryInstance);

						if (entry != null)
						{
							// Each entry added to the feed links back to the request URI as
							// Related.
							entry.Links.Add(new FeedLink(context.Uri.ToString(), LinkType.Related));
							feed.Entries.Add(entry);
						}

						count += 1;
					}
				}

			}
			else if(feedEntry != null)
			{
				// An existing self link is kept, and only a missing one is created from uri.
				origin = feedEntry.Links.Find(LinkType.Self);
				if (origin == null)
				{
					origin = new FeedLink(uri, LinkType.Self);
					feedEntry.Links.Add(origin);
				}

				FeedLink edit = feedEntry.Links.Find(LinkType.Edit);
				if (edit == null)
				{
					// The edit link is the same URI with its format set to Xml.
					SDataUri editUri = new SDataUri(uri);
					editUri.Format = MediaType.Xml;
					edit = new FeedLink(editUri.ToString(), LinkType.Edit);
					feedEntry.Links.Add(edit);
				}

				feedEntry.Uri = origin.Uri.ToString();
                // The title is the formatted primary key, so string and Guid keys appear quoted;
                // this needs a non-null key.
                feedEntry.Title = GetPrimaryKey(context, instance).ToString();

				bool handled; 
                // Guid.Empty when neither the instance, nor an existing UUID, nor the sync
                // provider supplies one.
                feedEntry.UUID = GetUniqueIdentifier(context, instance, out handled);

				// The entity comes from the entry's runtime type; an unregistered type throws
				// ArgumentException.
				Model.Entity entity = context.Model.GetEntityFromFeedEntryType(feedEntry.GetType());
				// May be null, in which case only relationships marked IncludeByDefault are
				// populated.
				InclusionNode root = context.Uri.InclusionTree;

				foreach (Model.Relationship relationship in entity.Relationships.Values)
				{
					// Relationship URI is the entry URI plus the property name; to-many
					// relationships use the XmlPayload format, and single ones AtomEntry.
					SDataUri relationshipUri = new SDataUri(uri);
					relationshipUri.AppendPath(relationship.FeedEntryProperty.Name);
					relationshipUri.Format = relationship.OneToMany ? MediaType.XmlPayload : MediaType.AtomEntry;

					feedEntry.Links.Add(new FeedLink(relationshipUri.ToString(), LinkType.Alternative));
					bool includeRelationship = relationship.IncludeByDefault;

					// Without the default flag, a relationship is included only when the inclusion
					// tree has a child of that name at Complete level; nested finalisation
					// consults this same top-level tree.
					if (!includeRelationship && root != null)
					{
						InclusionNode node = root.GetChild(relationship.Name);
						if (node != null && node.Level == InclusionNode.InclusionLevel.Complete)
							includeRelationship = true;
					}

					// this has not yet been modified to process interemediate relationships , where relationship.Entity.Resourc
					// is not included in inclusionnodes, but the client claims to need it, so we basically populate all intermediates
					// anyway - this will actually work out ok, but is kind of expensive
					if (includeRelationship)
						PopulateRelationship(context, instance, relationshipUri.ToString(), relationship);
				}
			}

			return instance;
		}
		//need to get the feedEntry to create the relationshipUri, means that its legal to make a subclass that ignores that value
		//which i presume it should be perfectly fine to do
		protected virtual void PopulateRelationship(ModelContext context, IModelInstance instance, string uri, Model.Relationship relationship)
		{
			// An instance that populates the relationship itself (returns true) skips the default
			// handling and finalisation.
			if (instance.PopulateRelationship(relationship.Name))
				return;
			// Reads the related value from the payload through the entity-side property, not the
			// feed-entry property.
			object value = ((Emit.GetObjectDelegate)Emit.GetPropertyGetter(typeof(Emit.GetObjectDelegate), relationship.EntityProperty))(instance.Payload);

			IModelInstance relatedFeedEntryInstance = null;

			// Turns a collection of link rows into a collection of their right-side entities.
			if (relationship.HasIntermediateTable && value is IEnumerable)
			{
				value = new IntermediateValueAdapter(value as IEnumerable, relationship);
			}
			//if the property has no set accessor on the feedEntry, we're parked
			if (relationship.FeedEntryProperty.GetSetMethod() == null)
			{
				//so we get the related model instance from the existing property, presuming there is one
				relatedFeedEntryInstance = relationship.FeedEntryProperty.GetValue(instance, null) as IModelInstance;

				//and we push the payload into that instance
				if (relatedFeedEntryInstance != null)
					relatedFeedEntryInstance.Payload = value;
			}
			else
			{
				//otherwise, we're free to create a new instance
				relatedFeedEntryInstance = context.CreateModelInstance(instance, relationship.Entity.EntityType, value);

				//and assign that into the present feedEntry
				relationship.FeedEntryProperty.SetValue(instance, relatedFeedEntryInstance, null);
			}

			FinaliseRelationshipPopulation(context, instance, relatedFeedEntryInstance, uri, relationship);
		}

		/// <summary>
		/// Finalises a related instance when there is one; a read-only property with no existing
		/// instance arrives here as null and is skipped.
		/// </summary>
		protected virtual void FinaliseRelationshipPopulation(ModelContext context, IModelInstance parent, IModelInstance instance, string uri, Model.Relationship relationship)
		{
			if (instance != null)
				FinaliseContent(context, uri, instance);
		}

		//these statics are used to avoid doco worst-casing when an implemntation author attempts to override methods with different 
		//return types, partly because its impossible to say for sure if an instance method will be called in the context of the same 
		//adapter which was used to obtain the context
		public static object GetPrimaryKeyFromContext(ModelContext context, IModelInstance instance)
		{
			// Routes to the context's adapter; a missing adapter throws ArgumentException.
			ModelAdapter adapter = context.Adapter;
			if (adapter == null)
				throw new ArgumentException();
			return adapter.GetPrimaryKey(context, instance);
		}

		public static ISyncProvider GetSyncProviderFromContext(ModelContext context)
		{
			// Same routing as the other FromContext statics, ending at the subclass's sync
			// provider.
			ModelAdapter adapter = context.Adapter;
			if (adapter == null)
				throw new ArgumentException();
			return adapter.OnGetSyncProvider(context);
		}

        #region Primary Key

        /// <summary>
        /// Tries, in order, the instance, OnGetPrimaryKey, then Payload.ToString(), so some key is
        /// always produced, though a null payload makes the last step throw. Strings and Guids are
        /// then single-quoted: ABC becomes 'ABC', an already quoted 'ABC' is kept, an empty string
        /// stays empty, and a number such as 42 stays unquoted.
        /// </summary>
        private object GetPrimaryKey(ModelContext context, IModelInstance instance)
        {
            bool handled;

            object key = instance.GetPrimaryKey(out handled);

            if (!handled)
                key = OnGetPrimaryKey(context, instance, out handled);

            if (!handled)
            {
                key = instance.Payload.ToString();
                handled = true;
            }

            //final formatting
            if (handled)
            {
                string strKey = key as string;

                // A Guid key is turned into a string so that the quoting step applies to it.
                if (key is Guid)
                    strKey = key.ToString();

                // sdata : single quote any string
                if (strKey != null)
                    if (strKey.Length > 0 && strKey[0] != '\'')
                        key = '\'' + strKey + '\'';
            }

            return handled
                ? key
                : null;
        }

        /// <summary>
        /// A stable identifier clients can use to reference an object.
        /// </summary>
        /// <param name="instance">The instance for which we need a key.</param>
        /// <param name="handled">True - a trapped implementation has determined a value. False - the call should be passed down.</param>
        /// <returns></returns>
        protected virtual object OnGetPrimaryKey(ModelContext context, IModelInstance instance, out bool handled)
        {
            // Without a sync provider the key is left unhandled so the caller falls back;
            // otherwise it is the resource Id that the provider's resource provider returns for
            // this instance.
            ISyncProvider provider = GetSyncProvider(context);
            if (provider == null)
            {
                handled = false;
                return Guid.Empty;
            }

            handled = true;
            return provider.GetResourceProvider().GetResource(instance).Id;
        }

        #endregion

        #region Unique Identifier

        /// <summary>
        /// A Unique identifier (uuid) for an instance. This is different to the primary key.
        /// </summary>
        /// <param name="context">The context for processing the instance.</param>
        /// <param name="instance">The instance for which we need a uuid.</param>
        /// <returns>A uuid, or empty guid if there is no meaningful value.</returns>
        private Guid GetUniqueIdentifier(ModelContext context, IModelInstance instance, out bool handled)
        {
			// Order: the instance, then, for an instance with no payload, a non-empty UUID the
			// entry already carries (for example one read from the request body), then
			// OnGetUniqueIdentifier; if none handles it, Guid.Empty.
			Guid date = instance.GetUniqueIdentifier(out handled);

			if (!handled && instance.Payload == null)
			{
				FeedEntry feedEntry = instance as FeedEntry;
				if (feedEntry != null && feedEntry.UUID != Guid.Empty)
				{
					handled = true;
					date = feedEntry.UUID;
				}
			}
			
			if (!handled)
                date = OnGetUniqueIdentifier(context, instance, out handled);

			return (handled)
				? date
				: Guid.Empty;

        }

        protected virtual Guid OnGetUniqueIdentifier(ModelContext context, IModelInstance instance, out bool handled)
        {
            // Same provider rule as OnGetPrimaryKey, returning the resource's UUID instead of its
            // Id.
            ISyncProvider provider = GetSyncProvider(context);
            if (provider == null)
            {
                handled = false;
                return Guid.Empty;
            }

            handled = true;
            return provider.GetResourceProvider().GetResource(instance).UUID;
        }

		public static Guid GetUniqueIdentifierFromContext(ModelContext context, IModelInstance instance, out bool handled)
		{
			// Routes to the context's adapter; a missing adapter throws ArgumentException.
			ModelAdapter adapter = context.Adapter;
			if (adapter == null)
				throw new ArgumentException();
			return adapter.GetUniqueIdentifier(context, instance, out handled);
		}


		#endregion

		//these statics are iused to avoid doco worst-casing when an implemntation author attempts to override methods with different
		//return types, partly because its impossible to say for sure if an instance method will be called in the context of the same
		//adapter which was used to obtain the context
		public static IModelInstance GetObjectFromContext(ModelContext context)
		{
			// Lets code outside the adapter run the same navigation as the verb actions.
			ModelAdapter adapter = context.Adapter;
			if (adapter == null)
				throw new ArgumentException();
			return adapter.GetObject(context);
		}

        public static IModelInstance CreateItemFromContext(ModelContext context, IModelInstance parent, string parentUri, object instance)
        {
			// Routes to the adapter's OnCreateItem; a missing adapter throws ArgumentException.
			ModelAdapter adapter = context.Adapter;
			if (adapter == null)
				throw new ArgumentException();
			return adapter.OnCreateItem(context, parent, parentUri, instance);
        }

		/// <summary>
		/// Wraps a raw item, gives it parentUri with its key as the last predicate, and finalises
		/// it with links.
		/// </summary>
		protected virtual IModelInstance OnCreateItem(ModelContext context, IModelInstance parent, string parentUri, object item)
		{
            IModelInstance instance = context.Model.CreateModelInstance(parent, item.GetType(), item);
            SDataUri uri = new SDataUri(parentUri);
            uri.LastPathSegment.Predicate = GetPrimaryKey(context, instance).ToString();
            FinaliseContent(context, uri.ToString(), instance);
            return instance;
		}

		public static IModelInstance GetItemFromContext(ModelContext context, IModelInstance instance, IExpression expression, out bool handled)
		{
			// Routes to the adapter's abstract OnGetItem; a missing adapter throws
			// ArgumentException.
			ModelAdapter adapter = context.Adapter;
			if (adapter == null)
				throw new ArgumentException();
			return adapter.OnGetItem(context, instance, expression, out handled);
		}


		#region GetObject

		/// <summary>
		/// Starts at the root and takes one GetRelatedObject step per path segment after the
		/// fourth; with exactly four segments the root itself is returned, and any missing step
		/// throws ResourceNotFound.
		/// </summary>
		protected virtual IModelInstance GetObject(ModelContext context)
		{
			IModelInstance root = GetRootObject(context);
			IModelInstance parent = root;
			string[] path = GetPath(context.Uri);
			// Both arrays start at segment four, so predicate[index] belongs to path[index], and a
			// null entry means no selection at that step.
			IExpression[] predicate = GetPredicateExpressions(context.Uri);

			for (int index = 0; index < path.Length; index++)
			{
				parent = GetRelatedObject(context, parent, path[index], predicate[index]);
				if (parent == null)
					throw new DiagnosesException(Severity.Warning, String.Format(Resources.ErrorResourceNotFound, path[index]), DiagnosisCode.ResourceNotFound);
			}

			return parent;
		}

		#region ApplyFilter
		/// <summary>
		/// The collection navigator is tried first and OnApplyFilter second; a null expression
		/// returns the instance unchanged.
		/// </summary>
		protected IModelInstance ApplyFilter(ModelContext context, IModelInstance instance, IExpression expression)
		{
			if (expression == null)
				return instance;

			bool handled = false;

			IModelCollectionNavigator navigator = instance as IModelCollectionNavigator;
			if (navigator != null)
			{
				IModelInstance filtered = navigator.ApplyFilter(expression, out handled);
				if (handled)
					instance = filtered;
			}
			if (!handled)
			{
                IModelInstance filtered = OnApplyFilter(context, instance, context.Uri.WhereExpression, out handled);
				if (handled)
					instance = filtered;
			}
			// An unhandled filter is an error rather than a silent no-op.
			if (!handled)
				throw new InvalidOperationException();
			return instance;
		}

		/// <summary>
		/// Subclass filtering used when the instance cannot filter itself; set handled to claim the
		/// filter.
		/// </summary>
		protected abstract IModelInstance OnApplyFilter(ModelContext context, IModelInstance instance, IExpression expression, out bool handled);

		#endregion

		/// <summary>
		/// One navigation step: an IModelNavigator parent is tried first, then OnGetObjectFromPath;
		/// an optional predicate then selects an item, and a null or unhandled result throws
		/// ResourceNotFound with Warning severity.
		/// </summary>
		protected virtual IModelInstance GetRelatedObject(ModelContext context, IModelInstance parent, string path, IExpression predicate)
		{
			bool handled = false;
			IModelNavigator navigator = parent as IModelNavigator;
			IModelInstance o = null;

			if (navigator != null)
				o = navigator.GetObjectFromPath(parent, path, out handled);

            if (!handled)
                o = OnGetObjectFromPath(context, parent, path, out handled);
			
			if (o != null && predicate != null)
				o = GetObjectFromPredicate(context, o, predicate);

			if (o == null || !handled)
				throw new DiagnosesException(Severity.Warning, String.Format(Resources.ErrorResourceNotFound, path), DiagnosisCode.ResourceNotFound);
			return o;
		}

        /// <summary>
        /// An empty collection type in the URI is a BadRequest; the subclass supplies the root,
        /// which the collection predicate may narrow to a single item.
        /// </summary>
        protected virtual IModelInstance GetRootObject(ModelContext context)
		{
            string resource = context.Uri.CollectionType;
			if (String.IsNullOrEmpty(resource))
				throw new DiagnosesException(Severity.Error, Resources.ErrorUrlSyntax, DiagnosisCode.BadRequest);

            IExpression predicate = context.Uri.CollectionPredicateExpression;

			IModelInstance instance = OnGetRootObject(context);
			if(predicate != null)
				instance = GetObjectFromPredicate(context, instance, predicate);
			return instance;
		}

        /// <summary>
        /// Returns null only when nothing handled the predicate; a handled lookup that finds
        /// nothing throws ItemNotFound.
        /// </summary>
        protected IModelInstance GetObjectFromPredicate(ModelContext context, IModelInstance instance, IExpression predicate)
		{
			IModelCollectionNavigator navigator = instance as IModelCollectionNavigator;
			IModelInstance o = null;
			bool handled = false;

			if (navigator != null)
				o = navigator.GetItem(instance, predicate, out handled);

			if (!handled)
				o = OnGetItem(context, instance, predicate, out handled);

			if (handled && o == null)
                throw new DiagnosesException(Severity.Warning, String.Format(Resources.ErrorResourceNotFound, predicate), DiagnosisCode.ItemNotFound); 

			return (handled) ? o : null; 
		}

        /// <summary>
        /// Default step: looks up the relationship named by the segment on the payload's entity
        /// (case-insensitively), reads its value from the payload, and wraps it; an unknown name
        /// throws ResourceNotFound.
        /// </summary>
        protected virtual IModelInstance OnGetObjectFromPath(ModelContext context, IModelInstance parent, string path, out bool handled)
        {
            handled = true;
            Model.Entity entity = context.GetEntityFromEntityType(parent.Payload.GetType());
            Model.Relationship relationship;
            if (!entity.Relationships.TryGetValue(path, out relationship))
                throw new DiagnosesException(Severity.Error, String.Format(Resources.ErrorResourceNotFound, context.Uri.ToString()), DiagnosisCode.ResourceNotFound);

            object value = ((Emit.GetObjectDelegate)Emit.GetPropertyGetter(typeof(Emit.GetObjectDelegate), relationship.EntityProperty))(parent.Payload);
            Type childType;

            // For a many-to-many relationship, link rows are projected to their right-side
            // entities, so that property's type must be a registered entity type.
            if (value is IEnumerable && relationship.HasIntermediateTable)
            {
                value = new IntermediateValueAdapter(value as IEnumerable, relationship);
                childType = relationship.IntermediateProperties.RightEntityProperty.PropertyType;
            }
            else
            {
                childType = relationship.Entity.EntityType;
            }

            // An enumerable value becomes a feed and anything else an entry, both parented to the
            // previous step.
            return context.CreateModelInstance(parent, childType, value);
        }

        /// <summary>
        /// The first four segments are skipped: with six segments the path is the texts of segments
        /// four and five; fewer than four segments gives a negative array size, which throws
        /// OverflowException.
        /// </summary>
        protected string[] GetPath(SDataUri uri)
		{
			UriPathSegment[] segments = uri.PathSegments;
                int length = 4;
			string[] path = new string[segments.Length - length];

			for (int index = 0; index < path.Length; index++)
				path[index] = segments[index + length].Text;
			return path;
		}

		/// <summary>
		/// Same offset as GetPath, so predicates line up with path names; segments without a
		/// predicate give null or empty entries.
		/// </summary>
		protected string[] GetPredicates(SDataUri uri)
		{
            UriPathSegment[] segments = uri.PathSegments;
                int length = 4;
			string[] predicate = new string[segments.Length - length];

			for (int index = 0; index < predicate.Length; index++)
				predicate[index] = segments[index + length].Predicate;
			return predicate;
		}

		protected IExpression[] GetPredicateExpressions(SDataUri uri)
		{
			string[] predicates = GetPredicates(uri);
			IExpression[] result = new IExpression[predicates.Length];
			for (int index = 0; index < predicates.Length; index++)
			{
				// Null or empty predicates give a null expression, meaning no item selection at
				// that step.
				if (String.IsNullOrEmpty(predicates[index]))
					result[index] = null;
				else
					result[index] = UriPathSegment.ParseExpression(predicates[index]);
			}

			return result;
		}

		/// <summary>
		/// Exposes the URI predicate parser for subclasses and hooks.
		/// </summary>
		public static IExpression ParseExpression(string text)
		{
			return UriPathSegment.ParseExpression(text);
		}

		#endregion

		#endregion

		#region Helper methods

		/// <summary>
		/// An IListSource payload (such as a DataTable) contributes its list; otherwise the payload
		/// is used if it is IEnumerable, which includes strings, and null is returned otherwise.
		/// </summary>
		public static IEnumerable FindEnumerable(IModelInstance instance)
		{
			System.ComponentModel.IListSource listSource = instance.Payload as System.ComponentModel.IListSource;
			return (listSource != null) ? listSource.GetList() : instance.Payload as IEnumerable;
		}

		// helper method for subclasses to load their schemas into an XmlSchemaSet

		public static XmlSchemaSet LoadSchemas(System.Reflection.Assembly assembly, string[] resources)
		{
			// Resource names are prefixed with the assembly's simple name and a dot: assembly
			// Acme.Model with resource a.xsd reads Acme.Model.a.xsd; a missing resource yields a
			// null stream, which makes XmlReader.Create throw ArgumentNullException.
			XmlSchemaSet schemas = new XmlSchemaSet();
			string prefix = assembly.GetName().Name + ".";

			foreach (string resource in resources)
			{
				using (Stream stream = assembly.GetManifestResourceStream(prefix + resource))
				{
					XmlReader reader = XmlReader.Create(stream);
					// A null target namespace makes the set take the namespace declared in the
					// schema.
					schemas.Add(null, reader);
					reader.Close();
				}
			}

			return schemas;
		}

		#endregion Helper methods

		#region Model

		/// <summary>
		/// Lazy projection from link rows to the right-hand entity of each row; every enumeration
		/// re-enumerates the source.
		/// </summary>
		private class IntermediateValueAdapter : IEnumerable
		{
			#region Fields

			private IEnumerable _oSource;
			private Model.Relationship _oRelationship;

			#endregion

			public IntermediateValueAdapter(IEnumerable source, Model.Relationship relationship)
			{
				_oSource = source;
				_oRelationship = relationship;
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				// The getter is built at the first element, so an empty source builds none.
				Emit.GetObjectDelegate getMethod = null;
				foreach (object obj in _oSource)
				{
					if (getMethod == null)
						getMethod = (Emit.GetObjectDelegate)Emit.GetPropertyGetter(typeof(Emit.GetObjectDelegate), _oRelationship.IntermediateProperties.RightEntityProperty);
					yield return getMethod(obj);
				}
			}


		}



		/// <summary>
		/// Describes one contract's object model, built entirely in the constructor from reflection
		/// over its assemblies and from its schemas; the adapter and contexts only read it, apart
		/// from the root lookups.
		/// </summary>
		public class Model
		{
			#region fields

			private string _strContract;
			private Assembly[] _oAssemblies;
			private XmlSchemaSet _oSchemas;
            private string[] _strSchemaNamespaces;
			/// <summary>
			/// Three indexes point at the same Entity, one per type role, so any of the entity,
			/// feed or feed-entry type finds it.
			/// </summary>
			private Dictionary<Type, Entity> _oEntityTypeToEntity;
			private Dictionary<Type, Entity> _oFeedTypeToEntity;
			private Dictionary<Type, Entity> _oFeedEntryTypeToEntity;
			/// <summary>
			/// Root schema type name to feed type, filled by BuildResourceMap and matched
			/// case-insensitively.
			/// </summary>
			private Dictionary<string, Type> _oRootToFeedType;
			private Dictionary<string, ISMERuntimeObjectProperty> _oRootToMetadata;
			/// <summary>
			/// Filled from schema elements that declare a plural name; names without one are absent
			/// and map to themselves.
			/// </summary>
			private Dictionary<string, string> _oSingleToPlural;
			private Dictionary<string, string> _oPluralToSingle;

			#endregion

			#region constructor

			public Model(string contract, Assembly[] assemblies, XmlSchemaSet schemas, string[] schemaNamespaces)
			{
				_strContract = contract;
				_oAssemblies = assemblies;
				_oSchemas = schemas;
                _strSchemaNamespaces = schemaNamespaces;

				_oSingleToPlural = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
				_oPluralToSingle = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

				_oEntityTypeToEntity = new Dictionary<Type, Entity>();
				_oFeedEntryTypeToEntity = new Dictionary<Type, Entity>();
				_oFeedTypeToEntity = new Dictionary<Type, Entity>();
				
                _oRootToFeedType = new Dictionary<string, Type>(StringComparer.InvariantCultureIgnoreCase);
                _oRootToMetadata = new Dictionary<string, ISMERuntimeObjectProperty>(StringComparer.InvariantCultureIgnoreCase);


				// Order matters: resource kinds need the plural map, and relationships need the
				// entity maps. These calls are virtual, so overrides run before a subclass's own
				// constructor body.
				BuildSinglePluralMaps();
				BuildResourceMap();
				BuildRelationships();
			}

			#endregion

			#region syntatic sugar

			public string Contract
			{
				get { return _strContract; }
			}

			public Assembly[] Assemblies
			{
				get { return _oAssemblies; }
			}

			public XmlSchemaSet Schemas
			{
				get { return _oSchemas; }
			}

			#endregion

			#region create stuff

			/// <summary>
			/// An IEnumerable value becomes a feed of the entity's feed type and anything else an
			/// entry; an unregistered entity type throws ArgumentException.
			/// </summary>
			public IModelInstance CreateModelInstance(IModelInstance parent, Type entityType, object value)
			{
				IModelInstance instance;
				if (value is IEnumerable)
					instance = CreateFeedFromEntityType<IFeed>(entityType) as IModelInstance;
				else
					instance = CreateFeedEntryFromEntityType<FeedEntry>(entityType) as IModelInstance;

				instance.Parent = parent;
				instance.Payload = value;

				return instance;
			}

			#endregion

            #region FeedEntryType queries

            /// <summary>
            /// Tries the name as given, then its plural, then its singular: "account" finds an
            /// "accounts" root when the schema maps account to accounts.
            /// </summary>
            public Type GetRootFeedType(string resource)
            {
                Type feedType;
                if (_oRootToFeedType.TryGetValue(resource, out feedType))
                    return feedType;

                if (_oRootToFeedType.TryGetValue(GetPluralFromSingle(resource), out feedType))
                {
                    _oRootToFeedType[GetPluralFromSingle(resource)] = feedType;
                    return feedType;
                }

                if (_oRootToFeedType.TryGetValue(GetSingleFromPlural(resource), out feedType))
                {
                    _oRootToFeedType[GetSingleFromPlural(resource)] = feedType;
                    return feedType;
                }

                throw new DiagnosesException(Severity.Error, String.Format(Resources.ErrorResourceNotFound, resource), DiagnosisCode.ResourceNotFound);
            }

			/// <summary>
			/// Same three-step name lookup as GetRootFeedType, for root metadata.
			/// </summary>
			public ISMERuntimeObjectProperty GetRootMetadata(string resource)
			{
				ISMERuntimeObjectProperty feedType;
				if (_oRootToMetadata.TryGetValue(resource, out feedType))
					return feedType;

				if (_oRootToMetadata.TryGetValue(GetPluralFromSingle(resource), out feedType))
				{
					_oRootToMetadata[GetPluralFromSingle(resource)] = feedType;
					return feedType;
				}

				if (_oRootToMetadata.TryGetValue(GetSingleFromPlural(resource), out feedType))
				{
					_oRootToMetadata[GetSingleFromPlural(resource)] = feedType;
					return feedType;
				}
				throw new DiagnosesException(Severity.Error, String.Format(Resources.ErrorResourceNotFound, resource), DiagnosisCode.ResourceNotFound);
			}

			/// <summary>
			/// Unregistered types throw ArgumentException rather than returning null.
			/// </summary>
			public Entity GetEntityFromEntityType(Type entityType)
			{
				Entity entity;
				if (_oEntityTypeToEntity.TryGetValue(entityType, out entity))
                    return entity;
				else
					throw new ArgumentException();
			}

			public Entity GetEntityFromFeedType(Type feedType)
			{
				Entity entity;
				if (_oFeedTypeToEntity.TryGetValue(feedType, out entity))
					return entity;
				else
					throw new ArgumentException();
			}

			public Entity GetEntityFromFeedEntryType(Type feedEntryType)
			{
				Entity entity;
				if (_oFeedEntryTypeToEntity.TryGetValue(feedEntryType, out entity))
					return entity;
				else
					throw new ArgumentException();
			}

			public Entity GetEntityFromInstance(IModelInstance instance)
			{
				return GetEntityFromType(instance.GetType());
			}

			/// <summary>
			/// Feed types are resolved through the feed map, and every other type through the
			/// feed-entry map.
			/// </summary>
			public Entity GetEntityFromType(Type type)
			{
				if (typeof(IFeed).IsAssignableFrom(type))
					return GetEntityFromFeedType(type);
				else
					return GetEntityFromFeedEntryType(type);
			}

			public TFeed CreateFeedFromEntityType<TFeed>(Type entityType)
				where TFeed : IFeed
			{
                // Needs a public parameterless constructor on the feed type, and the cast fails if
                // that type is not a TFeed.
                return (TFeed)Activator.CreateInstance(GetEntityFromEntityType(entityType).FeedType);
			}

			public TFeedEntry CreateFeedEntryFromEntityType<TFeedEntry>(Type entityType)
				where TFeedEntry : FeedEntry
			{
				// Same requirements as CreateFeedFromEntityType, for the feed-entry type.
				return (TFeedEntry)Activator.CreateInstance(GetEntityFromEntityType(entityType).FeedEntryType);
			}

			/// <summary>
			/// Unmapped names come back unchanged, so callers can always retry a lookup with the
			/// result.
			/// </summary>
			public string GetSingleFromPlural(string name)
			{
				string singular;
				if (!_oPluralToSingle.TryGetValue(name, out singular))
					return name;
				else
					return singular;
			}

			public string GetPluralFromSingle(string name)
			{
				string plural;
				if (!_oSingleToPlural.TryGetValue(name, out plural))
					return name;
				else
					return plural;
			}

			#endregion

			#region Building

			/// <summary>
			/// For each entity, scans the public properties declared on its feed-entry type and its
			/// bases below ModelFeedEntry&lt;&gt;; a property whose type is a registered feed
			/// (to-many) or feed entry (single) becomes a relationship if a matching property is
			/// found on the entity type.
			/// </summary>
			protected virtual void BuildRelationships()
			{
				Type genericModelFeedEntryType = typeof(ModelFeedEntry<>);
				foreach (KeyValuePair<Type, Entity> pair in _oEntityTypeToEntity)
				{
					Dictionary<string, Relationship> relationships = new Dictionary<string,Relationship>(StringComparer.InvariantCultureIgnoreCase);

					// loop up through target's type hierarchy, but no further than ModelFeedEntry<>
					foreach (Type t in FindTypes(pair.Value.FeedEntryType, genericModelFeedEntryType, typeof(FeedEntry)))
					{
						foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
						{
							if (p.DeclaringType != t)
								continue;

							// get our source and destination entities, skip if we dont have a canonical feedentry for the source
							// or model feedentry to hold the payload of the target
							Entity source = null;
							Entity target = null;
							bool oneToMany = false;
							// Feed types are checked first, so a type registered in both maps
							// counts as to-many.
							if (_oFeedTypeToEntity.TryGetValue(p.PropertyType, out source))
								oneToMany = true;
							else if (_oFeedEntryTypeToEntity.TryGetValue(p.PropertyType, out source))
								oneToMany = false;

							if (source == null)
								continue;

							// target, or we have an intermediate table ...
							PropertyInfo targetProperty = pair.Value.EntityType.GetProperty(p.Name);
							Model.IntermediateProperties intermediateProperties = null;
							if (targetProperty == null)
							{
								// conventions suggest that to->many relationships between entities can be modelled either with 
								// an intermediate table, or with a many by means of a resource-name_relationship-name convention

								// resource.entity.relationship
								targetProperty = pair.Value.EntityType.GetProperty(pair.Value.ResourceKind + '_' + p.Name);

								// resource.entity.entity.relationship
								if (targetProperty == null)
								{
									targetProperty = pair.Value.EntityType.GetProperty(GetSingleFromPlural(pair.Value.ResourceKind) + '_' + p.Name);
									if (targetProperty == null)
										continue;
									Type intermediateType = targetProperty.PropertyType;
									intermediateProperties = FindIntermediateProperties(pair.Value, source, intermediateType);
									if (intermediateProperties == null)
										continue;
								}
							}
							// Without runtime relationship metadata for the property,
							// IncludeByDefault is false and the type is Undefined.
							ISMERuntimeObjectProperty relationshipMetadata = MetadataManager.GetMetadata(pair.Value.EntityType)[p.Name] as ISMERuntimeObjectProperty;

							// Keyed by feed-entry property name, case-insensitively; base types
							// are scanned first, so a same-named property on a derived type
							// overwrites.
							relationships[p.Name] = new Relationship(
								p, 
								targetProperty, 
								oneToMany,
								relationshipMetadata != null && relationshipMetadata.RelationshipInformation != null && relationshipMetadata.RelationshipInformation.IncludeByDefault, 
								source, 
								relationshipMetadata != null && relationshipMetadata.RelationshipInformation != null ? relationshipMetadata.RelationshipInformation.Relationship : RelationshipType.Undefined,
								intermediateProperties
							);
						}
					}

					// Each entity gets a dictionary, even an empty one, so Relationships is
					// non-null once the model is built.
					pair.Value.Relationships = relationships;
				}
			}

			/// <summary>
			/// Returns null here, so intermediate-table relationships are skipped unless a subclass
			/// supplies the link-row properties.
			/// </summary>
			protected virtual IntermediateProperties FindIntermediateProperties(Entity left, Entity right, Type property)
			{
				return null;
			}

			// helper function to simplify stepping back up the object model and compute the FeedEntry types 
			// still required to materialise our feed entries and relationship instances
			private Type[] FindTypes(Type fromType, Type genericType, Type lastRestoreType)
			{
				// Walks base types until lastRestoreType or any instantiation of genericType; for
				// C : B : ModelFeedEntry<T> it returns [B, C], base-most first. A chain that
				// reaches neither ends in a null base type and throws.
				List<Type> types = new List<Type>();
				while (!fromType.Equals(lastRestoreType))
				{
					if (fromType.IsGenericType)
						if (fromType.GetGenericTypeDefinition().Equals(genericType))
						{
							break;
						}
					types.Add(fromType);
					fromType = fromType.BaseType;
				}
				types.Reverse();
				return types.ToArray();
			}


			/// <summary>
			/// Registers each type that derives from a ModelFeed&lt;,,&gt; instantiation, reading
			/// its entity and feed-entry types from the generic arguments, and its roots where a
			/// RootTypeAttribute namespace is among the schema namespaces.
			/// </summary>
			private void BuildResourceMap()
			{
				Type genericFeedType = typeof(ModelFeed<,,>);

				// 1. loop through our assemblies ...
				foreach (Assembly assembly in _oAssemblies)
				{
					// 	... and their types
					foreach (Type feedType in assembly.GetTypes())
					{
						// Is this a feed type?
						bool isFeedType = false;
						Type t;
						// On a match, t stays on the generic base, which later supplies the
						// generic arguments.
						for (t = feedType; t != null; t = t.BaseType)
						{
							if (t.IsGenericType)
							{
								if (t.GetGenericTypeDefinition().Equals(genericFeedType))
								{
									isFeedType = true;
									break;
								}
							}
						}
						if (!isFeedType)
							continue;

						// Who are we?
						foreach (RootTypeAttribute root in feedType.GetCustomAttributes(typeof(RootTypeAttribute), true))
						{
							// Are we declared in a namespace and resource we're intereted in?
							bool found = false;
							// The namespace must match one of the schema namespaces exactly, with
							// case counting.
							foreach (string schemaNamespace in _strSchemaNamespaces)
							{
                                if (root.Namespace == schemaNamespace)
								{
									found = true;
								}
                            }

							if (!found)
								continue;

							// Ok, we've been through the assembly types, and these ones are the one we're after

							// register the type <-> root relationship
							_oRootToFeedType[root.SchemaType] = feedType;
							// Root metadata comes from the schema type under the root's namespace.
							_oRootToMetadata[root.SchemaType] =  MetadataManager.GetMetadata(new XmlQualifiedName(root.SchemaType, root.Namespace), _oSchemas);
						}

						//find us plus the types we'll need to mess with
						Type[] arguments = t.GetGenericArguments();
						// Index 1 is the entity type and index 2 the feed-entry type.
						Type entityType = arguments[1];
						Type feedEntryType = arguments[2];
						// Entity type Account gives the resource kind "accounts" if the schemas
						// map it, else "Account".
						string resourceKind = GetPluralFromSingle(entityType.Name);

						Entity entity = new Entity(entityType, feedEntryType, feedType, resourceKind);

						// A later type registering the same entity, feed or entry type overwrites
						// the earlier one.
						_oEntityTypeToEntity[entityType] = entity;
						_oFeedTypeToEntity[feedType] = entity;
						_oFeedEntryTypeToEntity[feedEntryType] = entity;

						// now go map up the metadata for our entity
						foreach (XmlTypeAttribute type in feedEntryType.GetCustomAttributes(typeof(XmlTypeAttribute), true))
                        {
							// Each XmlType on the feed-entry type attaches schema metadata to the
							// entity type.
							ISMERuntimeObjectProperty instance = MetadataManager.GetMetadata(new XmlQualifiedName(type.TypeName, type.Namespace), _oSchemas);
                            MetadataManager.SetMetadata(entityType, instance);
                        }


					}
				}
			}

			/// <summary>
			/// Reads every top-level element of every schema and records both directions for those
			/// that declare a plural name; a repeated name overwrites the earlier mapping.
			/// </summary>
			private void BuildSinglePluralMaps()
			{
				foreach (XmlSchema schema in _oSchemas.Schemas())
				{
					foreach (XmlSchemaElement element in schema.Elements.Values)
					{
                        ISMERuntimeObjectProperty property = MetadataManager.GetMetadata(element.QualifiedName, _oSchemas);
						if(property.ResourceInformation == null || string.IsNullOrEmpty(property.ResourceInformation.PluralName))
							continue;

						_oSingleToPlural[((ISMEProperty)property).Name] = property.ResourceInformation.PluralName;
						_oPluralToSingle[property.ResourceInformation.PluralName] = ((ISMEProperty)property).Name;
					}
				}
			}

			#endregion

			#region Relationship

			/// <summary>
			/// Immutable description of one navigable link from an entity to a related entity.
			/// </summary>
			public class Relationship
			{
				#region Fields

				private PropertyInfo _oFeedEntryProperty;
				private PropertyInfo _oEntityProperty;
				private bool _bOneToMany;
				private Entity _oEntity;
				private bool _bIncludeByDefault;
				private RelationshipType _eRelationshipType;
				private IntermediateProperties _oIntermediateProperties;

				#endregion

				#region Constructor

				public Relationship(PropertyInfo feedEntryProperty, PropertyInfo entityProperty, bool oneToMany, bool includeByDefault, Entity entity, RelationshipType relationshipType, IntermediateProperties intermediateProperties)
				{
					_oFeedEntryProperty = feedEntryProperty;
					_oEntityProperty = entityProperty;
					_bOneToMany = oneToMany;
					_bIncludeByDefault = includeByDefault;
					_oEntity = entity;
					_eRelationshipType = relationshipType;
					_oIntermediateProperties = intermediateProperties;
				}

				#endregion

				#region Syntatic Sugar

				/// <summary>
				/// Property on the feed-entry type that holds the related feed or entry.
				/// </summary>
				public PropertyInfo FeedEntryProperty
				{
					get { return _oFeedEntryProperty; }
				}

				/// <summary>
				/// Property on the entity (payload) type that holds the related data.
				/// </summary>
				public PropertyInfo EntityProperty
				{
					get { return _oEntityProperty; }
				}

				public bool OneToMany
				{
					get { return _bOneToMany; }
				}

				public bool IncludeByDefault
				{
					get { return _bIncludeByDefault; }
				}

				public Entity Entity
				{
					get { return _oEntity; }
				}

				/// <summary>
				/// Also the key under which the relationship is stored in Entity.Relationships.
				/// </summary>
				public string Name
				{
					get { return _oFeedEntryProperty.Name; }
				}

				public RelationshipType RelationshipType
				{
					get { return _eRelationshipType; }
				}

				public IntermediateProperties IntermediateProperties
				{
					get { return _oIntermediateProperties; }
				}

				/// <summary>
				/// True exactly when intermediate properties were supplied while the model was
				/// built.
				/// </summary>
				public bool HasIntermediateTable
				{
					get { return !(_oIntermediateProperties == null); }
				}
				#endregion
			}

			#endregion
			#region IntermediateTable Properties
			/// <summary>
			/// Describes the link row of a many-to-many relationship; RightEntityProperty is what
			/// navigation and IntermediateValueAdapter use to reach the related entity.
			/// </summary>
			public class IntermediateProperties
			{
				#region Fields

				private PropertyInfo _oLeftEntityKeyProperty;
				private PropertyInfo _oRightEntityKeyProperty;

				private PropertyInfo _oLeftEntityProperty;
				private PropertyInfo _oRightEntityProperty;

				#endregion
				#region Constructors
				public IntermediateProperties()
				{
				}
				public IntermediateProperties(PropertyInfo leftEntityProperty, PropertyInfo rightEntityProperty, PropertyInfo leftEntityKeyProperty, PropertyInfo rightEntityKeyProperty)
				{
					_oLeftEntityProperty = leftEntityProperty;
					_oRightEntityProperty = rightEntityProperty;
					_oLeftEntityKeyProperty = leftEntityKeyProperty;
					_oRightEntityKeyProperty = rightEntityKeyProperty;
				}
				#endregion
				#region

				public PropertyInfo LeftEntityProperty
				{
					get { return _oLeftEntityProperty; }
					set { _oLeftEntityProperty = value;  }
				}
				public PropertyInfo RightEntityProperty
				{
					get { return _oRightEntityProperty; }
					set { _oRightEntityProperty = value; }
				}

				public PropertyInfo LeftEntityKeyProperty
				{
					get { return _oLeftEntityKeyProperty; }
					set { _oLeftEntityKeyProperty = value; }
				}
				public PropertyInfo RightEntityKeyProperty
				{
					get { return _oRightEntityKeyProperty; }
					set { _oRightEntityKeyProperty = value; }
				}

				#endregion
			}


			#endregion

			#region Entity

			/// <summary>
			/// Groups an entity type with its feed, feed-entry type and resource kind;
			/// Relationships stays null until BuildRelationships assigns it.
			/// </summary>
			public class Entity
			{
				#region Fields

				private Type _oEntityType;
				private Type _oFeedEntryType;
				private Type _oFeedType;
                private IDictionary<string, Relationship> _oRelationships;
				private string _strResourceKind;

				#endregion

				#region Constructors

				public Entity(Type entityType, Type feedEntryType, Type feedType, string resourceKind)
				{
					_oEntityType = entityType;
					_oFeedEntryType = feedEntryType;
					_oFeedType = feedType;
					_strResourceKind = resourceKind;
				}

				#endregion

				#region Syntatic Sugar

				public Type EntityType
				{
					get { return _oEntityType; }
				}

				public Type FeedEntryType
				{
					get { return _oFeedEntryType; }
				}

				public Type FeedType
				{
					get { return _oFeedType; }
				}

				public string ResourceKind
				{
					get { return _strResourceKind; }
				}

                public IDictionary<string, Relationship> Relationships
				{
					get { return _oRelationships; }
					set { _oRelationships = value; }
				}
				#endregion

			}

			#endregion
		}

		#endregion
	}
}
