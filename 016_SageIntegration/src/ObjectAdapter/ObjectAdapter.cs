/*
 * Exposes a registered object graph as REST resources. Each HTTP verb entry point passes through
 * its own overridable hook into one shared pipeline. That pipeline resolves the root object, then
 * the object named by the request URI, and either lets that object answer the request or hands it
 * to a feed manager. Roots are registered up front through the AddRootInstance overloads and kept
 * by a single instance manager that every request consults. Subclasses can replace root lookup,
 * path lookup, schema supply and exception handling. Failures reach callers as DiagnosesException,
 * either a not-found error or a wrapped warning.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.ComponentModel;
using System.Net;
using Sage.Common.Syndication;
using Sage.Common.Syndication.Model;
using Sage.Common.Syndication.IO;
using Sage.Integration.Adapter;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server.Properties;
using Sage.Integration.Server.Model;
using Sage.Integration.Diagnostics;
using Sage.Integration.Server;

namespace Sage.Integration.ObjectAdapter
{
	/// <summary>
	/// Represents an object model integration adapter that takes a object model and exposes the object model as a feed.
	/// </summary>
	public abstract class ObjectAdapter : Adapter.Adapter
	{
		#region Instance Fields
		/// <summary>
		/// Created once per adapter and shared by every request: it holds the registered roots, and
		/// each RequestContext built in OnProcessRequest receives it for path resolution.
		/// </summary>
		private InstanceManager _oInstanceManager;
		#endregion

		#region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="Sage.Integration.ObjectAdapter.ObjectAdapter"/> class.
        /// </summary>
		public ObjectAdapter()
		{
			// The manager gets this adapter at construction, so every AddRootInstance overload and
			// every request lookup work against the same store.
			_oInstanceManager = new InstanceManager(this);
		}
		#endregion

		#region RESTful API

		/// <summary>
		/// Processes GET requests against object models.
		/// </summary>
		/// <param name="request">The HTTP GET request.</param>
		/// <exception cref="DiagnosesException">DiagnosisCode.ResourceNotFound - The object model instance could not be located by the specified uri path.</exception>
		[GetRequestTarget("*"), Description("Processes GET requests against object models.")]
		public void GetRequest(IRequest request)
		{
			// Delegates to the virtual OnGetRequest, so subclasses intercept GETs there while this
			// attributed public entry point stays fixed.
			OnGetRequest(request);
		}

		/// <summary>
		/// Processes POST requests against object models.
		/// </summary>
		/// <param name="request">The HTTP POST request.</param>
		/// <exception cref="DiagnosesException">DiagnosisCode.ResourceNotFound - The object model instance could not be located by the specified uri path.</exception>
		[Description("Processes POST requests against object models."), PostRequestTarget("*")]
		public void PostRequest(IRequest request)
		{
			// Same pattern as GET: the override point is OnPostRequest.
			OnPostRequest(request);
		}

		/// <summary>
		/// Processes PUT requests against object models.
		/// </summary>
		/// <param name="request">The HTTP PUT request.</param>
		/// <exception cref="DiagnosesException">DiagnosisCode.ResourceNotFound - The object model instance could not be located by the specified uri path.</exception>
		[Description("Processes PUT requests against object models."), PutRequestTarget("*")]
		public void PutRequest(IRequest request)
		{
			// Same pattern as GET: the override point is OnPutRequest.
			OnPutRequest(request);
		}

		/// <summary>
		/// Processes DELETE requests against object models.
		/// </summary>
		/// <param name="request">The HTTP DELETE request.</param>
		/// <exception cref="DiagnosesException">DiagnosisCode.ResourceNotFound - The object model instance could not be located by the specified uri path.</exception>
		[DeleteRequestTarget("*"), Description("Processes DELETE requests against object models.")]
		public void DeleteRequest(IRequest request)
		{
			// Same pattern as GET: the override point is OnDeleteRequest.
			OnDeleteRequest(request);
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Registers the specified instance as the root object. The instance can have a path that consists of one path fragment 
		/// that corresponds to the type name and another path fragment to match the instance's hash code. The instance will then
		/// be uniquely identifiable by its type name and hash code.
		/// </summary>
		/// <param name="instance">The root object.</param>
		public void AddRootInstance(object instance)
		{
			// Forwards unchanged; this adapter does no checks of its own for null or repeated
			// registrations.
			_oInstanceManager.AddRootInstance(instance);
		}
		/// <summary>
		/// Registers the specified instance with the adapter and makes this object the root object.
		/// The instance can have a path that consists of one path fragment 
		/// that corresponds to the specified <i>instanceType</i>'s name and another path fragment to match the instance's hash code. 
		/// Registering an instance with a more general <i>instanceType</i> name will allow descendants of the object to be 
		/// uniquely addressed by their type name and hash code path fragments.
		/// </summary>
		/// <param name="instance">The root object instance.</param>
		/// <param name="instanceType">The root object's type.</param>
		public void AddRootInstance(object instance, Type instanceType)
		{
			_oInstanceManager.AddRootInstance(instance, instanceType);
		}
		/// <summary>
		/// Registers the specified instance with the adapter and makes this object the root object.
		/// The instance will be associated with the specified name, allowing it to be accessed by
		/// that name. Any descendant objects, however, will be accessible by their own object type names
		/// and hash code path fragments.
		/// </summary>
		/// <param name="name">The root object name.</param>
		/// <param name="instance">The root object instance.</param>
		public void AddRootInstance(string name, object instance)
		{
			_oInstanceManager.AddRootInstance(name, instance);
		}
		/// <summary>
		/// Registers the specified instance with the adapter and makes this object the root object.
		/// The instance will be associated with the specified name and type name, allowing it to be accessed by
		/// that name and type name. Any descendant objects, however, will be accessible by their own object type names
		/// and hash code path fragments.
		/// </summary>
		/// <param name="name">The root object name.</param>
		/// <param name="instance">The root object instance.</param>
		/// <param name="instanceType">The root object's type.</param>
		public void AddRootInstance(string name, object instance, Type instanceType)
		{
			_oInstanceManager.AddRootInstance(name, instance, instanceType);
		}
		/// <summary>
		/// Registers the specified instance with the adapter and makes this object the root object.
		/// The instance will be associated with the specified name, allowing it to be accessed by
		/// that name. Any descendant objects, however, will be accessible by their own object type names
		/// and hash code path fragments.
		/// </summary>
		/// <param name="name">The root object name.</param>
		/// <param name="instance">The root object details.</param>
		public void AddRootInstance(string name, ObjectDetails instance)
		{
			_oInstanceManager.AddRootInstance(name, instance);
		}
		#endregion

		#region Event Helpers
		/// <summary>
		/// Handles GET requests.
		/// </summary>
		/// <param name="request">The GET request.</param>
		protected virtual void OnGetRequest(IRequest request)
		{
			// All four verb hooks end in the same pipeline and pass the request through intact, so
			// later stages still have the request to tell verbs apart.
			OnProcessRequest(request);
		}
		/// <summary>
		/// Handles POST requests.
		/// </summary>
		/// <param name="request">The POST request.</param>
		protected virtual void OnPostRequest(IRequest request)
		{
			OnProcessRequest(request);
		}
		/// <summary>
		/// Handles PUT requests.
		/// </summary>
		/// <param name="request">The PUT request.</param>
		protected virtual void OnPutRequest(IRequest request)
		{
			OnProcessRequest(request);
		}
		/// <summary>
		/// Handles DELETE requests.
		/// </summary>
		/// <param name="request">The DELETE request.</param>
		protected virtual void OnDeleteRequest(IRequest request)
		{
			OnProcessRequest(request);
		}
		/// <summary>
		/// Handles getting the root object. This method is called before <see cref="OnGetInstance(IRequestContext)"/>
		/// is called, and is expected to return the root object, or loads the object if it is dynamically loaded.
		/// </summary>
		/// <param name="request">The contextual request.</param>
		/// <returns>The root object.</returns>
		protected virtual ObjectDetails OnGetRootInstance(IRequest request)
		{
			// A null return makes OnProcessRequest throw a not-found DiagnosesException with Error
			// severity. Overrides that load roots on demand should return null only when the
			// resource does not exist.
			return _oInstanceManager.GetRootInstance(request);
		}
		/// <summary>
		/// Handles getting an object based on the <see cref="IRequestContext.Uri">Uri</see> specified in the
		/// <paramref name="context"/>. This method is only called after <see cref="OnGetRootInstance(Sage.Integration.Messaging.Model.IRequest)"/>
		/// has returned a non-null value.
		/// </summary>
		/// <param name="context">The contextual request.</param>
		/// <returns>The instance with the specified path information.</returns>
		protected virtual ObjectDetails OnGetInstance(IRequestContext context)
		{
			// Runs after the RequestContext has been built around the root, so the manager
			// resolves the URI path with that root available. A null return becomes a
			// Warning-severity not-found error.
			return _oInstanceManager.GetObjectFromPath(context);
		}
		/// <summary>
		/// Internal bridge that lets other code in this assembly reach the protected virtual
		/// OnGetSchema. The name is passed by ref so an override can hand a qualified name back to
		/// the caller.
		/// </summary>
		internal XmlSchemaSet GetSchema(IRequestContext context, ref XmlQualifiedName name)
		{
			return OnGetSchema(context, ref name);
		}
		/// <summary>
		/// Handles getting the <see cref="XmlSchemaSet"/> that represents the specified <paramref name="context"/>.
		/// </summary>
		/// <param name="context">The contextual information.</param>
		/// <param name="name">A reference to the <see cref="XmlQualifiedName"/> type, which should return the name of the object model
		/// under reflection to format the content of the schema.</param>
		/// <returns>If <b>null</b>, a schema shall be dynamically generated based on the type shape of the instance or root instance.</returns>
		protected virtual XmlSchemaSet OnGetSchema(IRequestContext context, ref XmlQualifiedName name)
		{
			// The default null signals, per the returns contract, that the caller should build a
			// schema from the type shape of the instance.
			return null;
		}
		/// <summary>
		/// Handles an exception that occurs while an HTTP request is being processed.
		/// </summary>
		/// <param name="request">The HTTP request.</param>
		/// <param name="e">The instance defining the exception encountered.</param>
		/// <returns><b>true</b>if the exception was handled; <b>false</b> otherwise.</returns>
		protected virtual bool OnHandleException(IRequest request, Exception e)
		{
			// False means OnProcessRequest rethrows. True swallows the exception, and the request
			// ends normally with whatever the response already holds.
			return false;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Runs the full pipeline directly, so overrides of the verb hooks such as OnGetRequest are
		/// not involved.
		/// </summary>
		internal void ProcessRequest(IRequest request)
		{
			OnProcessRequest(request);
		}
		#endregion

		#region Search
		/// <summary>
		/// Handles processing an HTTP request.
		/// </summary>
		/// <param name="request"></param>
		protected void OnProcessRequest(IRequest request)
		{
			// One try block wraps every step, so root lookup, path lookup, handler and feed errors
			// all pass through OnHandleException.
			try
			{
				// Root lookup must come first: the context below is built around the root, and
				// OnGetInstance is only meant to run once this is non-null.
				ObjectDetails rootObject = OnGetRootInstance(request);
				// if we could not find the object specified in the URI then throw a custom exception
				if (rootObject == null)
					throw new DiagnosesException(Severity.Error, string.Format(Resources.ErrorResourceNotFound, request.Uri.ToString()), DiagnosisCode.ResourceNotFound, HttpStatusCode.NotFound);
				// The context bundles the instance manager, the request and the root, so path
				// resolution and feed generation can reach all three.
				RequestContext context = new RequestContext(_oInstanceManager, request, rootObject);
				ObjectDetails result = OnGetInstance(context);
				// if we could not find the object specified in the URI then throw a custom exception
				if (result == null)
					throw new DiagnosesException(Severity.Warning, string.Format(Resources.ErrorResourceNotFound, request.Uri.ToString()), DiagnosisCode.ResourceNotFound, HttpStatusCode.NotFound);
				// otherwise, set the last object found in the context
				// we need to check for left identity against the root in case what we're doing is a root object lookup.
				if (rootObject.Instance == result.Instance)
					context.ObjectDetails = rootObject;
				else
					context.ObjectDetails = result;
				// An object that implements IRequestHandler may answer the request itself. The
				// resolved instance is tried first and the root second, so a handler on the root
				// covers every resolved object that is not a handler of its own.
				IRequestHandler handler = context.Instance as IRequestHandler;
				if (handler == null)
					handler = context.RootInstance as IRequestHandler;
				if (handler != null)
				{
					// True means the handler fully answered and no feed is generated. False falls
					// through to the feed manager as if no handler existed.
					if (handler.Process(request))
						return;
				}
				// generate a feed from the object we located
				FeedManager manager = FeedManager.GetFeedManager(context);
				// Reached only when no handler claimed the request. The feed manager is obtained
				// for this context and writes the response from the resolved object.
				manager.ProcessRequest(context);
			}
			catch (Exception e)
			{
				// Subclasses get the first chance at every exception raised above; a true result
				// ends the request without rethrowing.
				if (!OnHandleException(request, e))
				{
					// An existing DiagnosesException is rethrown unchanged, keeping its severity
					// and 404 status. Any other exception is wrapped as a Warning, so callers only
					// ever see DiagnosesException.
					if (e is DiagnosesException)
						throw;
					throw new DiagnosesException(Severity.Warning, e);
				}
			}
		}
		#endregion
	}
}
