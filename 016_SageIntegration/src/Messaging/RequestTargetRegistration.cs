/*
 * Keeps a process-wide routing table that maps a request's verb, URL and optional user agent to a
 * handler method, and runs that method against the request. Registration scans an assembly's types
 * and their RequestTarget-attributed methods, or takes a single delegate, and builds a
 * RequestTargetMethod for each route under a RequestTargetKey. Find checks user-agent-specific
 * routes before plain ones, and falls back to wildcard patterns when no exact key matches.
 * RequestTargetMethod.GetInvoker lazily creates one RequestTargetInvoker per method. That invoker
 * emits IL on its first call which binds request data to the method's parameters and stores the
 * return value on the response. Both route dictionaries are guarded by locking the dictionaries
 * themselves; when both are held, the plain dictionary is always locked first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

using Sage.Integration.Server.Properties;
using Sage.Integration.Adapter;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server.Feeds;

using Sage.Common.Syndication;
using Sage.Common.Syndication.Discovery;
using Sage.Common.Metadata;
using Sage.Common.Expressions;

using Sage.Utilities.DynamicCode;
using Sage.Utilities;

namespace Sage.Integration.Messaging
{
	public class RequestTargetRegistration
	{
		/// <summary>
		/// The shared registry instance; the constructor is private, so every registration and
		/// lookup goes through this field.
		/// </summary>
		public static RequestTargetRegistration Current = new RequestTargetRegistration();

		/// <summary>
		/// Dictionary key made of verb, URL and user agent, all compared case-insensitively; an
		/// empty user agent marks a route that is not tied to any agent.
		/// </summary>
		internal class RequestTargetKey
		{
			public RequestTargetKey(IRequest request)
			{
				_eVerb = request.Verb;

				// System requests are rebuilt from their path segments, with any service method
				// appended as "$service/<method>", so they match keys registered with that same
				// shape.
				if (request.Uri.DirectPath.StartsWith("$system"))
				{
					_strUrl = String.Empty;
					foreach (UriPathSegment segment in request.Uri.PathSegments)
						_strUrl = UriPathSegment.AppendPath(_strUrl, segment.Segment);
					
					if (!String.IsNullOrEmpty(request.Uri.ServiceMethod))
					{
						_strUrl = UriPathSegment.AppendPath(_strUrl, "$service");
						_strUrl = UriPathSegment.AppendPath(_strUrl, request.Uri.ServiceMethod);
					}
				}
				else
				{
					// DirectPath is stored without lowercasing, which still matches lowercased
					// registered keys because Equals and GetHashCode both ignore case.
					_strUrl = request.Uri.DirectPath;
				}
				UserAgent = String.Empty; // leave empty as a unique cache key for this request for the common case (ignoring idstentity stuff)
			}

			public RequestTargetKey(RequestVerb verb, string url)
			{
				_eVerb = verb;
				Url = url;
				UserAgent = String.Empty; // leave empty as a unique cache key for this request for the common case (ignoring idstentity stuff)
			}

			/// <summary>
			/// The ToUpper is overridden by the Url setter, so the stored URL is lowercase like
			/// that of the other constructors.
			/// </summary>
			public RequestTargetKey(string userAgent, RequestVerb verb, string url)
			{
				_eVerb = verb;
				Url = url.ToUpper();
				UserAgent = userAgent;
			}

			/// <summary>
			/// Find assigns wildcard patterns through this setter many times per lookup and
			/// restores the original afterwards.
			/// </summary>
			public string Url
			{
				get { return _strUrl; }
				set { _strUrl = value.ToLower(); }
			}

			public RequestVerb Verb
			{
				get { return _eVerb; }
				set { _eVerb = value; }
			}

			public string UserAgent
			{
				get { return _strUserAgent; }
				// Null becomes empty, which is the value plain keys carry, so setting null turns a
				// user-agent key back into a plain one.
				set { _strUserAgent = value == null ? String.Empty : value.ToLower(); }
			}

			public override bool Equals(object obj)
			{
				RequestTargetKey rhs = obj as RequestTargetKey;

				if (rhs == null)
					return false;

				// Verb must be equal, while URL and user agent are compared case-insensitively, so
				// "Accounts" and "accounts" hit the same route.
				return rhs._eVerb == this._eVerb && String.Compare(rhs._strUrl, this._strUrl, true) == 0 && String.Compare(rhs._strUserAgent, this._strUserAgent, true) == 0;
			}

			public override int GetHashCode()
			{
				// Both strings are uppercased before hashing so that keys which Equals treats as
				// equal also hash alike, as the Dictionary requires.
				return _eVerb.GetHashCode() ^ _strUrl.ToUpper().GetHashCode() ^ _strUserAgent.ToUpper().GetHashCode();
			}

			private RequestVerb _eVerb;
			private string _strUrl;
			private string _strUserAgent;
		}

		/// <summary>
		/// Data shared by every method found on one registered type: its path, address template,
		/// schema type, construction arguments, or a ready-made instance when it was built from a
		/// delegate.
		/// </summary>
		public class RequestTargetType
		{
			public RequestTargetType(string path, string template, Type schemaType, Type type, object[] args)
			{
				_strPath = path;
				_strTemplate = template;
				_oSchemaType = schemaType;
				_oType = type;
				_oArgs = args;

				// Any Adapter passed among the construction arguments is handed to InstanceManager
				// as a singleton, so later instance lookups for the type can resolve to that
				// object.
				if (_oArgs != null)
				{
					// see if a singleton Adapter has been provided -- use this singleton
					foreach (object arg in _oArgs)
					{
						if (arg == null)
							continue;

						if (arg is Sage.Integration.Adapter.Adapter)
							InstanceManager.SetInstance(arg);
					}
				}
			}

			/// <summary>
			/// For delegate registration the delegate's target becomes the instance, and path,
			/// template and args stay null.
			/// </summary>
			public RequestTargetType(RequestTargetDelegate handler)
			{
				_oInstance = handler.Target;
				_oType = _oInstance.GetType();
			}

			public string Path
			{
				get { return _strPath; }
			}

			public string Template
			{
				get { return _strTemplate; }
			}

			public Type Type
			{
				get { return _oType; }
			}

			public Type SchemaType
			{
				get { return _oSchemaType; }
			}

			public object[] Args
			{
				get { return _oArgs; }
			}

			public object Instance
			{
				get { return _oInstance; }
			}

			private string _strPath;
			private string _strTemplate;
			private Type _oSchemaType;
			private Type _oType;
			private object[] _oArgs;
			private object _oInstance;
		}

		/// <summary>
		/// One routable handler method together with its endpoint description and its lookup sets
		/// for request media types, response media types and user agents.
		/// </summary>
		public class RequestTargetMethod
		{
			public RequestTargetMethod(RequestVerb verb, RequestTargetType type, string url, string version, string template, MethodInfo method)
			{
				_oType = type;
				_strTemplate = template;
				_oMethod = method;

				_oEndPoint = new EndPointDetails();
				_oEndPoint.Title = AdapterInstallation.FindTitle(method.DeclaringType);

				// Each DescriptionAttribute overwrites the previous one, so the last attribute
				// returned wins.
				foreach (System.ComponentModel.DescriptionAttribute attribute in (System.ComponentModel.DescriptionAttribute[])method.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true))
					_oEndPoint.Description = attribute.Description;
				
				// Without a title from the declaring type, the description is used in its place.
				if (String.IsNullOrEmpty(_oEndPoint.Title))
					_oEndPoint.Title = _oEndPoint.Description;

				// Methods carrying ServiceRequestTargetAttribute are published as service
				// handlers, and all others as plain handlers.
				_oEndPoint.EndPointType = method.GetCustomAttributes(typeof(ServiceRequestTargetAttribute), true).Length > 0 ? EndPointType.HandlerService : EndPointType.Handler;
				_oEndPoint.Version = version;
				_oEndPoint.Url = url;
				_oEndPoint.Verb = verb;
				_oEndPoint.Categories = AdapterInstallation.GetCategories(method);
				_oEndPoint.UserAgents = AdapterInstallation.GetUserAgents(method);
				_oEndPoint.ContentType = AdapterInstallation.GetContentTypes(method);
				MediaType defaultAccept;
				// GetAcceptable returns the acceptable types and, through the out parameter, the
				// one used when the client states none.
				_oEndPoint.Accept = AdapterInstallation.GetAcceptable(method, out defaultAccept);
				_oEndPoint.DefaultAccept = defaultAccept;
				// Must run last, because it reads the ContentType, Accept and UserAgents values
				// set above.
				Initialise();
			}

			public RequestTargetMethod(EndPointDetails endPoint, MethodInfo method, RequestTargetType type)
			{
				_oEndPoint = endPoint;
				_oMethod = method;
				_oType = type;
				// The supplied endpoint is used as given, so its lists decide which media types
				// and user agents are accepted.
				Initialise();
			}

			public EndPointDetails EndPoint
			{
				get { return _oEndPoint; }
				set { _oEndPoint = value; }
			}

			public Type Type
			{
				get { return _oType.Type; }
			}

			public MethodInfo Method
			{
				get { return _oMethod; }
			}

			public Type SchemaType
			{
				get { return _oType.SchemaType; }
			}

			internal IDictionary<MediaType, bool> MediaTypes
			{
				get { return _oMediaType; }
			}

			internal IDictionary<MediaType, bool> Accepts
			{
				get { return _oAccept; }
			}
			internal object Instance
			{
				get { return _oType.Instance; }
			}

			internal object[] Args
			{
				get { return _oType.Args; }
			}

			internal string Template
			{
				get { return _strTemplate; }
			}

			internal MediaType DefaultAccept
			{
				get { return _oEndPoint.DefaultAccept; }
			}

			/// <summary>
			/// Builds the invoker on first use under a lock on this method object, so concurrent
			/// requests share one invoker and one target instance.
			/// </summary>
			public RequestTargetInvoker GetInvoker()
			{
				lock (this)
				{
					if (_oInvoker == null)
					{
						// InstanceManager resolves the target object from the type and its
						// construction arguments, which may yield an adapter singleton registered
						// in RequestTargetType.
						object instance = InstanceManager.GetInstance(Type, Args);
						_oInvoker = new RequestTargetInvoker(this, instance);
					}
					return _oInvoker;
				}
			}

			/// <summary>
			/// A null set means the endpoint declared no content types, so every media type is
			/// accepted; an empty set would reject all of them.
			/// </summary>
			public bool IsRequestAcceptable(MediaType mediaType)
			{
				return _oMediaType == null || _oMediaType.ContainsKey(mediaType);
			}

			public bool IsResponseAcceptable(MediaType mediaType)
			{
				return _oAccept == null || _oAccept.ContainsKey(mediaType);
			}

			public bool IsSupportedUserAgent(string userAgent)
			{
				return _oUserAgents == null || _oUserAgents.ContainsKey(userAgent);
			}

			// assume initialised EndPoint (once set) is cached above this level
			private void Initialise()
			{
				// Converts the endpoint's lists into sets for the O(1) checks above; a null list
				// leaves its set null, meaning unrestricted.
				if (_oEndPoint.ContentType != null)
				{
					_oMediaType = new Dictionary<MediaType, bool>();
					foreach (MediaType mediaType in _oEndPoint.ContentType)
						_oMediaType[mediaType] = true;
				}

				if (_oEndPoint.Accept != null)
				{
					_oAccept = new Dictionary<MediaType, bool>();
					foreach (MediaType mediaType in _oEndPoint.Accept)
						_oAccept[mediaType] = true;
				}

				if (_oEndPoint.UserAgents != null)
				{
					// User agents are matched ignoring case, so "Client" and "client" are the same
					// entry.
					_oUserAgents = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
					foreach (string userAgent in _oEndPoint.UserAgents)
						_oUserAgents[userAgent] = true;
				}
			}

			EndPointDetails _oEndPoint;

			IDictionary<MediaType, bool> _oMediaType;
			IDictionary<MediaType, bool> _oAccept;
			IDictionary<string, bool> _oUserAgents;

			RequestTargetType _oType;
			MethodInfo _oMethod;
			string _strTemplate;

			/// <summary>
			/// Created once by GetInvoker and reused for every later request to this method.
			/// </summary>
			RequestTargetInvoker _oInvoker;
		}

		/// <summary>
		/// Calls one handler method for a request, through IL emitted on first use when the method
		/// is public, otherwise through reflection.
		/// </summary>
		public class RequestTargetInvoker
		{
			/// <summary>
			/// Looks up the reflection handles that emitted IL calls: the parameter-binding helpers
			/// on RequestTargetRuntimeInvoker, the IRequest.Response getter and the IResponse
			/// setters. A missing property here would throw during type initialisation.
			/// </summary>
			static RequestTargetInvoker()
			{
				BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
				Type type = typeof(RequestTargetRuntimeInvoker);
				foreach (MethodInfo method in type.GetMethods(flags))
				{
					switch (method.Name)
					{
						case "GetPathTemplateText":
							_oGetPathTemplateText = method;
							break;
						case "GetPathTemplatePredicate":
							_oGetPathTemplatePredicate = method;
							break;
						case "GetPathTemplatePredicateExpression":
							_oGetPathTemplatePredicateExpression = method;
							break;
						case "GetRequestFeed":
							_oGetRequestFeed = method;
							break;
						case "GetRequestFeedEntry":
							_oGetRequestFeedEntry = method;
							break;
						case "GetTrackingId":
							_oGetTrackingId = method;
							break;
					}
				}

				type = typeof(IRequest);
				_oGetResponse = type.GetProperty("Response").GetGetMethod();

				type = typeof(IResponse);
				_oSetResponseFeed = type.GetProperty("Feed").GetSetMethod();
				_oSetResponseFeedEntry = type.GetProperty("FeedEntry").GetSetMethod();
				_oSetResponseXml = type.GetProperty("Xml").GetSetMethod();
				_oSetResponseTracking = type.GetProperty("Tracking").GetSetMethod();
			}

			public RequestTargetInvoker()
			{
			}

			public RequestTargetInvoker(RequestTargetMethod method, object instance)
			{
				Initialise(method, instance);
			}

			/// <summary>
			/// Takes private copies of the method's media-type sets, so later changes to the
			/// method's dictionaries do not affect this invoker.
			/// </summary>
			internal void Initialise(RequestTargetMethod method, object instance)
			{
				IDictionary<MediaType, bool> mediaTypes = method.MediaTypes;
				MediaType mediaType;
				if (mediaTypes != null)
				{
					_oMediaType = new Dictionary<MediaType, bool>();
					foreach (MediaType mt in mediaTypes.Keys)
					{
						mediaType = mt;
						_oMediaType[mediaType] = true;
					}
				}

				IDictionary<MediaType, bool> accepts = method.Accepts;
				if (accepts != null)
				{
					_oAccept = new Dictionary<MediaType, bool>();
					foreach (MediaType accept in accepts.Keys)
					{
						mediaType = accept;
						_oAccept[mediaType] = true;
					}
				}

				_eDefaultAccept = method.DefaultAccept;

				_oMethod = method.Method;
				_strTemplate = method.Template;

				// The instance is chosen in this order: the delegate target stored on the method,
				// then the supplied instance, and only then a newly created object.
				_oInstance = method.Instance;
				_oTargetMethod = method;
				if (_oInstance == null)
					_oInstance = instance;
				if (_oInstance == null)
					_oInstance = InstanceManager.CreateInstance(method.Type, method.Args);
			}

			public MediaType DefaultAccept
			{
				get { return _eDefaultAccept; }
			}

			public RequestTargetMethod TargetMethod
			{
				get { return _oTargetMethod; }
			}

			public bool IsRequestAcceptable(MediaType mediaType)
			{
				return _oMediaType == null || _oMediaType.ContainsKey(mediaType);
			}

			public bool IsResponseAcceptable(MediaType mediaType)
			{
				return _oAccept == null || _oAccept.ContainsKey(mediaType);
			}

			/// <summary>
			/// Double-checked build: the flag is set even when no fast invoker is built, so
			/// non-public methods are not rechecked on every call and fall back to reflection. The
			/// flag is not volatile, so the inner check under the lock is what prevents the invoker
			/// from being built twice. The lock is one for all invokers: they are emitted into one
			/// dynamic module, which Mono's ModuleBuilder does not guard against concurrent definitions.
			/// </summary>
			public void Invoke(IRequest request)
			{
				if (!_bFastMethodInvokerCreated)
				{
					lock (typeof(RequestTargetInvoker))
					{
						if (!_bFastMethodInvokerCreated)
						{
							if (_oMethod.IsPublic) // cannot use Attribute.IsDefined(_oMethod...) because need ot find the most concrete definition in a derived-type
								_oInvoker = BuildFastMethodInvoker(_oMethod);
							_bFastMethodInvokerCreated = true;
						}
					}
				}

				// The reflection fallback passes the request as the only argument, and any
				// exception the handler throws arrives wrapped in a TargetInvocationException.
				if (_oInvoker != null)
					_oInvoker.Invoke(_oInstance, request);
				else
					_oMethod.Invoke(_oInstance, new object[] { request });
			}

			private IFastMethodInvoker BuildFastMethodInvoker(MethodInfo method)
			{
				// create an implementation of the IFastMethodInvoker interface and emit the IL
				// that calls the given target method
				string strInvoker = "Invoke" + Guid.NewGuid().ToString("N");

				// Each invoker gets its own uniquely named type in the shared dynamic module. It
				// derives from RequestTargetRuntimeInvoker so that the IL can call that class's
				// helper methods on argument 0.
				TypeBuilder type = DynamicHelper.GetModuleBuilder((Type)null).DefineType(strInvoker, TypeAttributes.NotPublic, typeof(RequestTargetRuntimeInvoker));
				type.AddInterfaceImplementation(typeof(IFastMethodInvoker));

				type.DefineDefaultConstructor(MethodAttributes.Public);

				Type[] aParameterTypes = new Type[] { typeof(object), typeof(IRequest) };
				string[] aParameterNames = new string[] { "component", "request" };
				// FamANDAssem and Family combine to the same bits as Public, which is the access
				// the interface implementation requires.
				MethodBuilder invokeMethod = type.DefineMethod("Invoke",
				  MethodAttributes.FamANDAssem | MethodAttributes.Family |
				  MethodAttributes.Virtual, typeof(void), aParameterTypes);

				// In the emitted Invoke, argument 0 is the generated invoker, argument 1 the
				// handler instance and argument 2 the request.
				IILGenerator il = ILGeneratorFactory.GetIILGenerator(invokeMethod, aParameterTypes, aParameterNames);

				bool bReturnResponse = false;
				if (method.ReturnType != typeof(void))
				{
					// Only feeds, feed entries, services, tracking objects and strings are written
					// back to the response.
					if (typeof(IFeed).IsAssignableFrom(method.ReturnType) || typeof(FeedEntry).IsAssignableFrom(method.ReturnType) || typeof(Service).IsAssignableFrom(method.ReturnType) || typeof(ITracking).IsAssignableFrom(method.ReturnType) || method.ReturnType == typeof(string))
					{
						bReturnResponse = true;
					}

					if (bReturnResponse)
					{
						// Response is pushed before the call, so after the call it sits under the
						// return value and serves as the receiver of the setter.
						il.Emit(OpCodes.Ldarg_2);
						il.Emit(OpCodes.Callvirt, _oGetResponse);
					}
				}

				il.Emit(OpCodes.Ldarg_1);
				// The handler instance arrives as object and is cast to the method's declaring
				// type before the virtual call.
				il.Emit(OpCodes.Castclass, method.DeclaringType);

				PushArguments(il);
				il.Emit(OpCodes.Callvirt, method);

				if (bReturnResponse)
				{
					// The tests run in this order, so a return type matching more than one type
					// takes the first match; Service and string results both go to the Xml
					// property.
					if (typeof(IFeed).IsAssignableFrom(method.ReturnType))
					{
						il.Emit(OpCodes.Castclass, typeof(IFeed));
						il.Emit(OpCodes.Callvirt, _oSetResponseFeed);
					}
					else if (typeof(FeedEntry).IsAssignableFrom(method.ReturnType))
					{
						il.Emit(OpCodes.Castclass, typeof(FeedEntry));
						il.Emit(OpCodes.Callvirt, _oSetResponseFeedEntry);
					}
					else if (typeof(Service).IsAssignableFrom(method.ReturnType))
					{
						il.Emit(OpCodes.Castclass, typeof(Service));
						il.Emit(OpCodes.Callvirt, _oSetResponseXml);
					}
					else if (typeof(ITracking).IsAssignableFrom(method.ReturnType))
					{
						il.Emit(OpCodes.Castclass, typeof(ITracking));
						il.Emit(OpCodes.Callvirt, _oSetResponseTracking);
					}
					else if (typeof(string).IsAssignableFrom(method.ReturnType))
					{
						il.Emit(OpCodes.Castclass, typeof(string));
						il.Emit(OpCodes.Callvirt, _oSetResponseXml);
					}
					else
					{
						il.Emit(OpCodes.Pop); // not necessary but throws away items on the stack if left
					}
				}

				il.Emit(OpCodes.Ret);

				// Finishes the emitted type and creates an instance through the default
				// constructor defined above.
				return (IFastMethodInvoker)Activator.CreateInstance(type.CreateType());
			}

			private void PushArguments(IILGenerator il)
			{
				// Pushes one value per handler parameter, in declared order, each taken from the
				// request, a feed built from the request, or the parsed route template.
				UriPathSegment[] segments = UriPathParser.Parse(_strTemplate);
				// Set only for service methods that return ITracking; their Guid parameters that
				// do not appear in the template receive the request's tracking id.
				bool bTrackingQuery = _oMethod.GetCustomAttributes(typeof(ServiceRequestTargetAttribute), true).Length > 0 && typeof(ITracking).IsAssignableFrom(_oMethod.ReturnType);

				foreach (ParameterInfo parameter in _oMethod.GetParameters())
				{
					// special cases first
					if (typeof(IRequest).IsAssignableFrom(parameter.ParameterType))
					{
						// A parameter of type IRequest receives the request itself.
						il.Emit(OpCodes.Ldarg_2);
						il.Emit(OpCodes.Castclass, typeof(IRequest));
					}
					else if (typeof(IFeed).IsAssignableFrom(parameter.ParameterType))
					{
						// A feed parameter gets a new instance of its own type from its
						// parameterless constructor, and GetRequestFeed then fills it from the
						// request.
						il.Emit(OpCodes.Ldarg_0);
						il.Emit(OpCodes.Newobj, parameter.ParameterType.GetConstructor(new Type[0]));

						il.Emit(OpCodes.Ldarg_2);

						// check for a generic instance of the form ParentClass<TargetClass>
						Type parameterParent = parameter.ParameterType, genericType = null;
						// Walks up the base types to the first one with exactly one generic
						// argument; for a feed deriving from ParentClass<Account>, Account becomes
						// the type argument of GetRequestFeed.
						while (!TypeInfoHelper.IsEndBaseType(parameterParent))
						{
							if (parameterParent.GetGenericArguments().Length == 1)
							{
								genericType = parameterParent.GetGenericArguments()[0];
								break;
							}
							parameterParent = parameterParent.BaseType;
						}
						il.Emit(OpCodes.Call, _oGetRequestFeed.MakeGenericMethod(genericType));
					}
					else if (typeof(FeedEntry).IsAssignableFrom(parameter.ParameterType))
					{
						// A feed entry parameter is read from the request by GetRequestFeedEntry,
						// instantiated with the parameter's own type.
						il.Emit(OpCodes.Ldarg_0);
						il.Emit(OpCodes.Ldarg_2);
						il.Emit(OpCodes.Call, _oGetRequestFeedEntry.MakeGenericMethod(parameter.ParameterType));
					}
					else
					{
						// continue with authentic path template parameters
						string text = "<" + parameter.Name + ">";
						// Other parameters are matched by name against the template: parameter id
						// matches a segment whose text or predicate is "<id>", and that segment's
						// index is passed to the helper, for example GetPathTemplateText<T>(1) for
						// segment 1.
						int i;
						for (i = 0; i < segments.Length; i++)
						{
							UriPathSegment segment = segments[i];
							if (segment.Text == text) // parameter is a uri path segment of the form "...<id>..." with no "{...}"
							{
								il.Emit(OpCodes.Ldarg_0);
								il.Emit(OpCodes.Ldc_I4, i);
								il.Emit(OpCodes.Call, _oGetPathTemplateText.MakeGenericMethod(parameter.ParameterType));
								break;
							}

							if (segment.Predicate == text) // parameter is a uri path segment of the form "...x eq <query>..."
							{
								il.Emit(OpCodes.Ldarg_0);
								il.Emit(OpCodes.Ldc_I4, i);
								// An IExpression parameter receives the parsed predicate
								// expression rather than a value converted to the parameter's
								// type.
								if (parameter.ParameterType == typeof(IExpression))
								{
									il.Emit(OpCodes.Call, _oGetPathTemplatePredicateExpression);
								}
								else
								{
									il.Emit(OpCodes.Call, _oGetPathTemplatePredicate.MakeGenericMethod(parameter.ParameterType));
								}
								break;
							}
						}

						// i reaching the end means no segment named the parameter, so it gets a
						// tracking id or null.
						if (i == segments.Length)
						{
							if (bTrackingQuery && typeof(System.Guid).IsAssignableFrom(parameter.ParameterType))
							{
								il.Emit(OpCodes.Ldarg_0);
								il.Emit(OpCodes.Ldarg_2);
								il.Emit(OpCodes.Call, _oGetTrackingId);
							}
							else
							{
								il.Emit(OpCodes.Ldnull);
							}
						}
					}
				}
			}

			/// <summary>
			/// Filled once by the static constructor and shared by every emitted invoker.
			/// </summary>
			private static MethodInfo _oGetPathTemplateText;
			private static MethodInfo _oGetPathTemplatePredicate, _oGetPathTemplatePredicateExpression;
			private static MethodInfo _oGetRequestFeed;
			private static MethodInfo _oGetRequestFeedEntry;

			private static MethodInfo _oGetResponse;
			private static MethodInfo _oSetResponseFeed;
			private static MethodInfo _oSetResponseFeedEntry;
			private static MethodInfo _oSetResponseXml;
			private static MethodInfo _oSetResponseTracking;

			private static MethodInfo _oGetTrackingId;

			private IFastMethodInvoker _oInvoker;

			private IDictionary<MediaType, bool> _oMediaType;
			private IDictionary<MediaType, bool> _oAccept;
			private MediaType _eDefaultAccept;

			private MethodInfo _oMethod;
			private object _oInstance;
			private string _strTemplate;

			/// <summary>
			/// Set after the first attempt even when no fast invoker was built, so the attempt
			/// happens only once per invoker.
			/// </summary>
			private bool _bFastMethodInvokerCreated;
			private RequestTargetMethod _oTargetMethod;
		}

		public void Register(string assembly)
		{
			Register(String.Empty, String.Empty, assembly);
		}

		public void Register(string rootPath, string rootTemplate, string assembly)
		{
			Register(rootPath, rootTemplate, assembly, null, null, null);
		}

		public void Register(string rootPath, string rootTemplate, string assembly, object[] args, EndPointDetails[] endPoints)
		{
			Register(rootPath, rootTemplate, assembly, null, args, endPoints);
		}


		/// <summary>
		/// Trailing slashes are trimmed, so "api/" and "api" register the same routes. A null
		/// template defaults to the root path, as does an empty one (adapters pass
		/// String.Empty). Each concrete, non-ignored type registers once per
		/// RequestPath attribute, or once at the root if it has none.
		/// </summary>
		public void Register(string rootPath, string rootTemplate, string assembly, Type type, object[] args, EndPointDetails[] endPoints)
		{
			// The plain dictionary's lock also serialises whole registration passes, so a type's
			// routes are added without interleaving with another registration.
			lock (_oRequestTargetToRequestMethod)
			{
				if (rootPath == null)
					rootPath = String.Empty;
				if (rootPath.EndsWith("/"))
					rootPath = rootPath.Substring(0, rootPath.Length - 1);

				if (String.IsNullOrEmpty(rootTemplate))
					rootTemplate = rootPath;
				if (rootTemplate.EndsWith("/"))
					rootTemplate = rootTemplate.Substring(0, rootTemplate.Length - 1);

				// An assembly that cannot be loaded fails the whole call before any route is
				// added.
				Assembly vassembly = AssemblyHelper.LoadAssemblyFromPartialName(null, assembly);
				if (vassembly == null)
					throw new System.IO.FileNotFoundException(String.Format(Resources.ErrorAssemblyNotFound, assembly));

				// A non-null type restricts the scan to that one type; otherwise every type in the
				// assembly is examined.
				foreach (Type vtype in type == null ? vassembly.GetTypes() : new Type[] { type })
				{
					if (vtype.IsAbstract)
						continue;

					if (Attribute.IsDefined(vtype, typeof(IgnoreRequestAttribute), false))
						continue;

					RequestPathAttribute[] vattributes = (RequestPathAttribute[])vtype.GetCustomAttributes(typeof(RequestPathAttribute), true);
					string[] vpaths, vtemplates;
					Type[] vschemaTypes;
					if (vattributes.Length > 0)
					{
						vpaths = new string[vattributes.Length];
						vtemplates = new string[vattributes.Length];
						vschemaTypes = new Type[vattributes.Length];
						for (int i = 0; i < vattributes.Length; i++)
						{
							// An attribute path equal to the root is used as is, so the root is
							// not appended to itself.
							if (vattributes[i].Path == rootPath)
								vpaths[i] = rootPath;
							else
								vpaths[i] = UriPathSegment.AppendPath(rootPath, vattributes[i].Path);

							if (String.IsNullOrEmpty(vattributes[i].Template))
								vtemplates[i] = vpaths[i];
							else
								vtemplates[i] = UriPathSegment.AppendPath(rootTemplate, vattributes[i].Template);

							vschemaTypes[i] = vattributes[i].SchemaType;
						}
					}
					else
					{
						vpaths = new string[] { rootPath };
						vtemplates = new string[] { rootTemplate };
						vschemaTypes = new Type[] { null };
					}

					// Each path, template and schema triple registers all request target methods
					// of the type once more.
					for (int i = 0; i < vpaths.Length; i++)
					{
						Register(vpaths[i], vtemplates[i], vschemaTypes[i], vtype, args, endPoints);
					}
				}
			}
		}

		public void Unregister(string assembly)
		{
			Unregister(assembly, String.Empty);
		}

		/// <summary>
		/// An empty type name removes every route whose handler type belongs to the assembly; a
		/// named type that is not found throws before anything is removed.
		/// </summary>
		public void Unregister(string assembly, string type)
		{
			lock (_oRequestTargetToRequestMethod)
			{
				Assembly vassembly = AssemblyHelper.LoadAssemblyFromPartialName(null, assembly);
				if (vassembly == null)
					throw new System.IO.FileNotFoundException(String.Format(Resources.ErrorAssemblyNotFound, assembly));

				Type vtype;
				if (!String.IsNullOrEmpty(type))
				{
					vtype = TypeHelper.GetType(vassembly, type);
					if (vtype == null)
						throw new ArgumentException(String.Format(Resources.ErrorTypeNotFound, type, assembly, vassembly.Location));
				}
				else
				{
					vtype = null;
				}


				// The plain dictionary is locked before the user-agent dictionary, the same order
				// GetMethods and the other registration paths use.
				Unregister(_oRequestTargetToRequestMethod, vassembly, vtype);
				lock (_oRequestTargetToUserAgentRequestMethod)
					Unregister(_oRequestTargetToUserAgentRequestMethod, vassembly, vtype);
			}
		}

		private void Unregister(IDictionary<RequestTargetKey, RequestTargetMethod> targetsToMethods, Assembly assembly, Type type)
		{
			// Keys are collected first and removed afterwards, because removing entries while
			// enumerating a Dictionary throws.
			List<RequestTargetKey> removed = new List<RequestTargetKey>();

			foreach (KeyValuePair<RequestTargetKey, RequestTargetMethod> entry in targetsToMethods)
			{
				if (type != null)
				{
					if (entry.Value.Type == type)
						removed.Add(entry.Key);
				}
				else if (entry.Value.Type.Assembly == assembly)
				{
					removed.Add(entry.Key);
				}
			}

			foreach (RequestTargetKey key in removed)
				targetsToMethods.Remove(key);
		}

		private IDictionary<RequestTargetKey, RequestTargetMethod> _oRequestTargetToRequestMethod;
		private IDictionary<RequestTargetKey, RequestTargetMethod> _oRequestTargetToUserAgentRequestMethod;

		private RequestTargetRegistration()
		{
			_oRequestTargetToRequestMethod = new Dictionary<RequestTargetKey, RequestTargetMethod>();
			_oRequestTargetToUserAgentRequestMethod = new Dictionary<RequestTargetKey, RequestTargetMethod>();
		}

		/// <summary>
		/// Returns a snapshot array of both dictionaries' values; a method registered under several
		/// keys or user agents appears once per key.
		/// </summary>
		internal ICollection<RequestTargetMethod> GetMethods()
		{
			lock (_oRequestTargetToRequestMethod)
			lock (_oRequestTargetToUserAgentRequestMethod)
			{
				RequestTargetMethod[] methods = new RequestTargetMethod[_oRequestTargetToRequestMethod.Count + _oRequestTargetToUserAgentRequestMethod.Count];
				_oRequestTargetToRequestMethod.Values.CopyTo(methods, 0);
				_oRequestTargetToUserAgentRequestMethod.Values.CopyTo(methods, _oRequestTargetToRequestMethod.Values.Count);
				return methods;
			}
		}

		/// <summary>
		/// Each key is tried against user-agent routes first and then plain routes before falling
		/// back to the second key.
		/// </summary>
		internal RequestTargetMethod Find(IRequest request)
		{
			// first try to create the plain request key
			// then create a uri-only key without the host and port info appended
			RequestTargetKey requestKey = new RequestTargetKey(request);
			RequestTargetMethod method = Find(request, requestKey);

			if (method == null)
			{
				requestKey = new RequestTargetKey(request.Verb, request.Uri.Path);
				method = Find(request, requestKey);
			}

			return method;
		}

		/// <summary>
		/// The request's user agents are tried in order and the first that matches wins; the shared
		/// key object is mutated in place and reset afterwards.
		/// </summary>
		private RequestTargetMethod Find(IRequest request, RequestTargetKey key)
		{
			lock (_oRequestTargetToUserAgentRequestMethod)
			{
				if (_oRequestTargetToUserAgentRequestMethod.Count > 0)
				{
					string[] userAgents = request.UserAgents;
					if (userAgents != null && userAgents.Length > 0)
					{
						foreach (string userAgent in userAgents)
						{
							key.UserAgent = userAgent;
							RequestTargetMethod method = Find(key, _oRequestTargetToUserAgentRequestMethod);
							if (method != null)
								return method;
						}
						// After all agents miss, the key is reset to empty so that the plain
						// lookup below does not carry the last agent.
						key.UserAgent = null; // revert to default user agent matching
					}
				}
			}

			lock (_oRequestTargetToRequestMethod)
				return Find(key, _oRequestTargetToRequestMethod);
		}

		/// <summary>
		/// The key's current user agent is used as is for the user-agent dictionary before the
		/// plain one is tried.
		/// </summary>
		internal RequestTargetMethod Find(RequestTargetKey key)
		{
			lock (_oRequestTargetToUserAgentRequestMethod)
			{
				RequestTargetMethod method;
				method = Find(key, _oRequestTargetToUserAgentRequestMethod);
				if (method != null)
					return method;
			}

			lock (_oRequestTargetToRequestMethod)
				return Find(key, _oRequestTargetToRequestMethod);
		}

		private RequestTargetMethod Find(RequestTargetKey key, IDictionary<RequestTargetKey, RequestTargetMethod> targetsToMethods)
		{
			RequestTargetMethod method;
			string save = key.Url;

			// this is the  "remove-fixed-segments algorithm" for route to target resolution of service requests
			if (!targetsToMethods.TryGetValue(key, out method))
			{
				string[] segments = UriPathSegment.GetPathSegments(key.Url);

				StringBuilder url = new StringBuilder();
				string path = String.Empty;
				for (int i = segments.Length - 1; i >= 0; i--)
				{
					string reset = segments[i];

					// replace this segment with a wildcard -- in our own pattern no fixed parent segments allowed
					segments[i] = "*";

					// create a key to try and find a parameteried request
					url.Length = 0;
					// path records the URL only up to and including the wildcard segment, which
					// yields the shortened candidate tried second.
					for (int j = 0; j < segments.Length; j++)
					{
						string segment = segments[j];

						if (url.Length > 0)
							url.Append("/");
						url.Append(segment);

						if (j == i)
							path = url.ToString();
					}

					key.Url = url.ToString();
					if (targetsToMethods.TryGetValue(key, out method))
						break;

					// lookup against shortened path
					key.Url = path;
					if (targetsToMethods.TryGetValue(key, out method))
						break;

					// Restoring the segment keeps exactly one wildcard in each candidate, and
					// leaves the segments intact for the trailing-wildcard attempt.
					segments[i] = reset;
				}

				if (method == null)
				{
					// try the full wilcard header
					url.Length = 0;
					for (int i = 0; i < segments.Length; i++)
					{
						string segment = segments[i];
						if (url.Length > 0)
							url.Append("/");
						url.Append(segment);
					}
					url.Append("/");
					url.Append("*");
					key.Url = url.ToString();

					targetsToMethods.TryGetValue(key, out method);
				}
			}

			// Every candidate was written into the caller's key, so its URL is put back before
			// returning, whether or not a match was found.
			key.Url = save; // restore the real url to the original url
			return method;
		}

		/// <summary>
		/// Registers a delegate as a handler at the endpoint's URL, with the delegate's target as
		/// the instance.
		/// </summary>
		public void Register(EndPointDetails endPoint, RequestTargetDelegate handler)
		{
			lock (_oRequestTargetToRequestMethod)
			{
				RequestTargetRegistration.RequestTargetType type = new RequestTargetType(handler);
				RequestTargetMethod method = new RequestTargetMethod(endPoint, handler.Method, type);

				// Only the path part of the endpoint URL is used as the route, so host and port do
				// not take part in matching.
				string url = new Sage.Common.Syndication.SDataUri(endPoint.Url).Path;

				if (endPoint.UserAgents == null)
				{
					_oRequestTargetToRequestMethod[new RequestTargetKey(endPoint.Verb, url)] = method;
				}
				else
				{
					foreach (string userAgent in endPoint.UserAgents)
					{
						// An empty user agent in the list adds a plain route next to any
						// agent-specific ones.
						if (String.IsNullOrEmpty(userAgent))
							_oRequestTargetToRequestMethod[new RequestTargetKey(endPoint.Verb, url)] = method;
						else
							lock (_oRequestTargetToUserAgentRequestMethod)
								_oRequestTargetToUserAgentRequestMethod[new RequestTargetKey(userAgent, endPoint.Verb, url)] = method;
					}
				}
			}
		}

		public void Unregister(RequestTargetDelegate handler)
		{
			lock (_oRequestTargetToRequestMethod)
			{
				Unregister(_oRequestTargetToRequestMethod, handler);
				lock (_oRequestTargetToUserAgentRequestMethod)
					Unregister(_oRequestTargetToUserAgentRequestMethod, handler);
			}
		}

		/// <summary>
		/// Removes every key, in the given dictionary, whose method is the delegate's method,
		/// whichever instance registered it.
		/// </summary>
		private void Unregister(IDictionary<RequestTargetKey, RequestTargetMethod> targetsToMethods, RequestTargetDelegate handler)
		{
			MethodInfo method = handler.Method;

			List<RequestTargetKey> removed = new List<RequestTargetKey>();
			foreach (KeyValuePair<RequestTargetKey, RequestTargetMethod> entry in targetsToMethods)
			{
				if (entry.Value.Method == method)
					removed.Add(entry.Key);
			}

			foreach (RequestTargetKey key in removed)
				targetsToMethods.Remove(key);
		}

		/// <summary>
		/// Registers every instance method of the type that carries RequestTarget attributes, one
		/// route per attribute.
		/// </summary>
		private void Register(string path, string template, Type schemaType, Type type, object[] args, EndPointDetails[] endPoints)
		{
			RequestTargetRegistration.RequestTargetType vtype = new RequestTargetType(path, template, schemaType, type, args);
			// Always empty here, so every endpoint built through this path has an empty version.
			string version = String.Empty;

			// Non-public methods are included; they are later invoked through reflection instead
			// of emitted IL.
			foreach (MethodInfo vmethod in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				RequestTargetAttribute[] requests = (RequestTargetAttribute[])vmethod.GetCustomAttributes(typeof(RequestTargetAttribute), true);
				if (requests.Length == 0)
					continue;

				foreach (RequestTargetAttribute request in requests)
				{
					string resource = request.Path;
					if (request is ServiceRequestTargetAttribute && String.IsNullOrEmpty(resource))
						resource = UriPathSegment.AppendPath("$service", vmethod.Name); // e.g. $service/Send
					Register(vtype, request.Verb, resource, version, request.Template, vmethod, endPoints);
				}
			}
		}

		private void Register(RequestTargetRegistration.RequestTargetType type, RequestVerb verb, string resource, string version, string template, MethodInfo method, EndPointDetails[] endPoints)
		{
			// A resource starting with "/" is taken as absolute and its slash stripped; any other
			// resource is appended to the type path, and an empty one uses the type path itself.
			string route = resource;
			if (!String.IsNullOrEmpty(route))
			{
				if (!route.StartsWith("/"))
					route = UriPathSegment.AppendPath(type.Path, resource);
				else
					route = route.Substring("/".Length);
			}
			else
			{
				route = type.Path;
			}

			string addressTo;
			// An empty method template falls back to the type template; otherwise the method
			// template is appended to the type template.
			if (String.IsNullOrEmpty(template))
			{
				addressTo = type.Template;
			}
			else
			{
				addressTo = template;
				if (!String.IsNullOrEmpty(addressTo))
				{
					if (!route.StartsWith("/"))
						addressTo = UriPathSegment.AppendPath(type.Template, addressTo);
				}
				else
				{
					addressTo = type.Template;
				}
			}

			// With no template at any level, the route itself serves as the template that
			// parameters are matched against.
			if (String.IsNullOrEmpty(addressTo))
				addressTo = route;

			RequestTargetMethod newmethod = new RequestTargetMethod(verb, type, route, version, addressTo, method);

			// User agents are read from the method's attributes before a supplied endpoint can
			// replace EndPoint, so the keys follow the attributes while the published details
			// follow the replacement.
			ICollection<string> supportedUserAgents = newmethod.EndPoint.UserAgents;

			if (endPoints != null)
			{
				foreach (EndPointDetails endPoint in endPoints)
				{
					// A supplied endpoint that Compare matches replaces the generated one, and
					// only the first such match is used.
					if (endPoint.Compare(newmethod.EndPoint))
					{
						newmethod.EndPoint = endPoint;
						break;
					}
				}
			}

			// Without user agents the method gets one plain key; otherwise it gets one key per
			// agent, and a later registration with the same key overwrites the earlier one.
			if (supportedUserAgents == null || supportedUserAgents.Count == 0)
			{
				_oRequestTargetToRequestMethod[new RequestTargetKey(verb, route)] = newmethod;
			}
			else
			{
				foreach (string userAgent in supportedUserAgents)
				{
					if (String.IsNullOrEmpty(userAgent))
						_oRequestTargetToRequestMethod[new RequestTargetKey(verb, route)] = newmethod;
					else
						lock (_oRequestTargetToUserAgentRequestMethod)
							_oRequestTargetToUserAgentRequestMethod[new RequestTargetKey(userAgent, verb, route)] = newmethod;
				}
			}
		}
	}
}
