using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using Sage.Common.Syndication;
using Sage.Integration.Server.Properties;
using Sage.Utilities.DynamicCode;
using Sage.Utilities;
using Sage.Common.Expressions;

namespace Sage.Integration.ObjectAdapter
{
	/// <summary>
	/// Instances of this class dynamically build a specialized linear request processor at runtime
	/// for a specific sequence of service components in a loose-coupled web service.
	/// </summary>
	/// <seealso cref="IDynamicRequestProcessor"/>
	public class RuntimeRequestProcessor
	{
		/// <summary>
		/// The zero-based segment index of the object identifier that should be bound
		/// to the root object of the loose-coupled web service.
		/// </summary>
		public const int RootObjectUriPathSegment = 1;

		// Reflection data for RuntimeRequestProcessor
		internal static MethodInfo _oIRequestContext_RootInstance;
		internal static MethodInfo _oIRequestContext_Instance;
		internal static MethodInfo _oIRequestContext_ParentContext;
		private static MethodInfo _oRuntimeRequestProcessor_GetString;
		private static MethodInfo _oRuntimeRequestProcessor_GetGuid;
		private static MethodInfo _oRuntimeRequestProcessor_GetLong;
		private static MethodInfo _oRuntimeRequestProcessor_GetInt;
		private static MethodInfo _oRuntimeRequestProcessor_GetShort;
		private static MethodInfo _oRuntimeRequestProcessor_GetExpressionString;
		private static MethodInfo _oRuntimeRequestProcessor_GetExpressionGuid;
		private static MethodInfo _oRuntimeRequestProcessor_GetExpressionLong;
		private static MethodInfo _oRuntimeRequestProcessor_GetExpressionInt;
		private static MethodInfo _oRuntimeRequestProcessor_GetExpressionShort;
		private static MethodInfo _oRuntimeRequestProcessor_Find;
		private static MethodInfo _oICollectionOperations_GetItem;
		private static MethodInfo _oICollectionOperations_AddItem;
		private static MethodInfo _oICollectionOperations_UpdateItem;
		private static MethodInfo _oICollectionOperations_RemoveItem;
		private static MethodInfo _oIObjectOperations_GetObjectFromPath;
		private static MethodInfo _oIObjectOperations_AddObject;
		private static MethodInfo _oIObjectOperations_UpdateObject;
		private static MethodInfo _oIObjectOperations_RemoveObject;
		private static MethodInfo _oString_IsNullOrEmpty;

		// The dynamically constructed processor for the current request
		private IDynamicRequestProcessor _oDynamicProcessor;

		/// <summary>
		/// Initializes reflection data for RuntimeRequestProcessor.
		/// </summary>
		static RuntimeRequestProcessor()
		{
			// NonPublic and Static are included so the private and static helpers of this class
			// resolve by name, along with the public interface members.
			BindingFlags _oBindingFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
			Type _oType;


			_oType = typeof(IRequestContext);
			// The property getters are cached so the generated code can call them directly instead
			// of going through the properties.
			_oIRequestContext_RootInstance = _oType.GetProperty("RootInstance", _oBindingFlags).GetGetMethod();
			_oIRequestContext_Instance = _oType.GetProperty("Instance", _oBindingFlags).GetGetMethod();
			_oIRequestContext_ParentContext = _oType.GetProperty("ParentContext", _oBindingFlags).GetGetMethod();

			_oType = typeof(RuntimeRequestProcessor);
			_oRuntimeRequestProcessor_GetString = _oType.GetMethod("GetString", _oBindingFlags);
			_oRuntimeRequestProcessor_GetGuid = _oType.GetMethod("GetGuid", _oBindingFlags);
			_oRuntimeRequestProcessor_GetLong = _oType.GetMethod("GetLong", _oBindingFlags);
			_oRuntimeRequestProcessor_GetInt = _oType.GetMethod("GetInt", _oBindingFlags);
			_oRuntimeRequestProcessor_GetShort = _oType.GetMethod("GetShort", _oBindingFlags);
			_oRuntimeRequestProcessor_GetExpressionString = _oType.GetMethod("GetExpressionString", _oBindingFlags);
			_oRuntimeRequestProcessor_GetExpressionGuid = _oType.GetMethod("GetExpressionGuid", _oBindingFlags);
			_oRuntimeRequestProcessor_GetExpressionLong = _oType.GetMethod("GetExpressionLong", _oBindingFlags);
			_oRuntimeRequestProcessor_GetExpressionInt = _oType.GetMethod("GetExpressionInt", _oBindingFlags);
			_oRuntimeRequestProcessor_GetExpressionShort = _oType.GetMethod("GetExpressionShort", _oBindingFlags);
			_oRuntimeRequestProcessor_Find = _oType.GetMethod("Find", _oBindingFlags);

			_oType = typeof(ICollectionOperations);
			_oICollectionOperations_GetItem = _oType.GetMethod("GetItem", _oBindingFlags);
			_oICollectionOperations_AddItem = _oType.GetMethod("AddItem", _oBindingFlags);
			_oICollectionOperations_UpdateItem = _oType.GetMethod("UpdateItem", _oBindingFlags);
			_oICollectionOperations_RemoveItem = _oType.GetMethod("RemoveItem", _oBindingFlags);

			_oType = typeof(IObjectOperations);
			_oIObjectOperations_GetObjectFromPath = _oType.GetMethod("GetObjectFromPath", _oBindingFlags);
			_oIObjectOperations_AddObject = _oType.GetMethod("AddObject", _oBindingFlags);
			_oIObjectOperations_UpdateObject = _oType.GetMethod("UpdateObject", _oBindingFlags);
			_oIObjectOperations_RemoveObject = _oType.GetMethod("RemoveObject", _oBindingFlags);

			_oString_IsNullOrEmpty = typeof(String).GetMethod("IsNullOrEmpty", BindingFlags.Public | BindingFlags.Static);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RuntimeRequestProcessor"/> class.
		/// </summary>
		public RuntimeRequestProcessor()
		{
		}

		/// <summary>
		/// Dynamically construct the processor for the current request context.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <returns>
		/// <b>true</b> if the request can be processed successfully;
		/// otherwise <b>false</b>.
		/// </returns>
		/// <seealso cref="ConstructDynamicProcessor"/>
		public bool CreateFromContext(IRequestContext context)
		{
			_oDynamicProcessor = ConstructDynamicProcessor(context);
			// A null processor is how an unprocessable request is reported. Every later operation
			// then becomes a no-op that returns null.
			return (_oDynamicProcessor != null);
		}
		/// <summary>
		/// Retrieves the details for the object in the underlying service that is associated with
		/// the resource at the current URI.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <returns>
		/// A data structure (<see cref="ObjectDetails"/>) containing the details for the retrieved
		/// object, or <b>null</b> if no processor has been constructed.
		/// </returns>
		/// <exception cref="DiagnosesException">
		/// If no matching object could be found a <see cref="DiagnosesException"/> is
		/// thrown indicating an HTTP 404 (resource not found) error.
		/// </exception>
		/// <seealso cref="RuntimeRequestContext"/>
		/// <seealso cref="Response"/>
		/// <seealso cref="IRequestContext"/>
		public ObjectDetails GetObjectFromPath(IRequestContext context)
		{
			// No processor was built, so the caller gets null here rather than the 404 thrown
			// below.
			if (_oDynamicProcessor == null) return null;

			// Retrieve specialized digraph containing the path to the resource being requested
			string[] path = GetPath(context);
			// Predicates are taken per URI segment after the root, so this array can be longer
			// than the path. The generated code indexes it by segment position.
			string[] predicates = GetPredicates(context);

			// Retrieve the appropriate object in the underlying web service
			object instance = _oDynamicProcessor.GetObjectFromPath(context, path, predicates);

			// Verify that the object exists.  If the object does not exist then set the ResourceNotFound
			// (404) status code.  Otherwise initialize the response object for the resource.
			if (instance == null)
				throw new DiagnosesException(
					Severity.Error,
					String.Format(CultureInfo.InvariantCulture, Integration.Server.Properties.Resources.ErrorResourceNotFound, context.Request.Uri.ToString()),
					DiagnosisCode.ControlFlow,
					HttpStatusCode.NotFound);

			// Return details for the retrieved object
			return new ObjectDetails(instance);
		}

		/// <summary>
		/// Constructs a new strategy object to represent the object that is being added
		/// to the special collection represented by the current URI.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <param name="instance">The object being added.</param>
		/// <returns>
		/// A strategy object (Accessor) to represent the newly added object
		/// (with the unique identifier and revision id populated) or
		/// <b>null</b> if the operation fails for any reason.
		/// </returns>
		/// <seealso cref="RuntimeRequestContext"/>
		/// <seealso cref="IRequestContext"/>
		public object AddObject(IRequestContext context, object instance)
		{
			if (_oDynamicProcessor == null) return null;
			return _oDynamicProcessor.AddObject(context, instance);
		}
		/// <summary>
		/// Constructs an strategy object representing the specified object that changes
		/// if the object is modified in the underlying system.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <param name="instance">The object that was retrieved.</param>
		/// <returns>
		/// An initialized strategy object (Accessor) to context the instance
		/// or <b>null</b> if the operation fails for any reason.
		/// </returns>
		/// <seealso cref="RuntimeRequestContext"/>
		/// <seealso cref="IRequestContext"/>
		public object UpdateObject(IRequestContext context, object instance)
		{
			if (_oDynamicProcessor == null) return null;
			return _oDynamicProcessor.UpdateObject(context, instance);
		}
		/// <summary>
		/// Removes the specified object from the underlying system.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <param name="instance">The object being removed.</param>
		/// <seealso cref="RuntimeRequestContext"/>
		/// <seealso cref="IRequestContext"/>
		public void RemoveObject(IRequestContext context, object instance)
		{
			if (_oDynamicProcessor == null) return;
			_oDynamicProcessor.RemoveObject(context, instance);
		}

		/// <summary>
		/// Helper function that retrieves a simple list of path segments for the
		/// current request URI.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <returns>A list of path segments for the current request URI.</returns>
		private string[] GetPath(IRequestContext context)
		{
			UriPathSegment[] segments;		// Path segments

			// Build the list of segments for the current context
			segments = context.Uri.PathSegments;

			// Skip the segments preceding the root object segment.
			// Determine if the system type segment is present.
			int uriSegment = RuntimeRequestProcessor.RootObjectUriPathSegment;
			bool containsSystemSegment = InstanceManager.HasSystemSegment(context.Uri);

			// Create list of segments based on original path returned by context.
			string[] path = new string[segments.Length - (uriSegment + (containsSystemSegment ? 1 : 0))];

			// Copy segments from Feed Manager base context to current context.
			for (int i = 0; i < path.Length; i++)
				path[i] = segments[i + uriSegment].Text;

			// Return the list of segments for the current context
			return path;
		}
		/// <summary>
		/// Helper function that retrieves the predicate of each path segment for the
		/// current request URI.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <returns>A list of predicates (<b>null</b> where a segment has none) for the current request URI.</returns>
		private string[] GetPredicates(IRequestContext context)
		{
			UriPathSegment[] segments;		// Path segments

			// Build the list of segments for the current context
			segments = context.Uri.PathSegments;

			// Skip the segments preceding the root object segment.
			int uriSegment = RuntimeRequestProcessor.RootObjectUriPathSegment;

			// Create list of segments based on original path returned by context.
			string[] predicates = new string[segments.Length - uriSegment];

			// Copy segments from Feed Manager base context to current context.
			for (int i = 0; i < predicates.Length; i++)
			{
				string predicate = segments[i + uriSegment].Predicate;
				// An empty predicate is stored as null, so later checks see one form for "no
				// predicate".
				predicates[i] = String.IsNullOrEmpty(predicate) ? null : predicate;
			}

			// Return the list of predicates for the current context
			return predicates;
		}

		/// <summary>
		/// Helper function that parses the predicate of each path segment for the
		/// current request URI into an expression.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <returns>A list of parsed predicates (<b>null</b> where a segment has none) for the current request URI.</returns>
		private Sage.Common.Expressions.IExpression[] GetPredicateExpressions(IRequestContext context)
		{
			string[] predicates = GetPredicates(context);
			Sage.Common.Expressions.IExpression[] expressions = new Sage.Common.Expressions.IExpression[predicates.Length];

			for (int iExpression = 0; iExpression < predicates.Length; iExpression++)
			{
				// Segments without a predicate get a null expression. GetSegmentDetails treats
				// null as matching none of its expression cases.
				if (String.IsNullOrEmpty(predicates[iExpression]))
					expressions[iExpression] = null;
				else
					expressions[iExpression] = UriPathSegment.ParseExpression(predicates[iExpression]);
			}

			return expressions;
		}

		/// <summary>
		/// Dynamically defines the class for the new RuntimeRequestProcessor that
		/// will be used to service the specific request.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <returns>
		/// An instance of the dynamic request processor or <b>null</b> if an error
		/// occurs or the request cannot be processed.
		/// </returns>
		/// <seealso cref="IDynamicRequestProcessor"/>
		/// <seealso cref="IRequestContext"/>
		private IDynamicRequestProcessor ConstructDynamicProcessor(IRequestContext context)
		{
			// The current instance takes priority over the root. Its type decides which dynamic
			// module receives the new type.
			object _oInstanceNewItem = (context.Instance == null) ? context.RootInstance : context.Instance;
			Type _oType = _oInstanceNewItem == null ? null : _oInstanceNewItem.GetType();

			// Create assembly for dynamically compiled server descriptions
			ModuleBuilder _oModuleBuilder = Sage.Utilities.DynamicCode.DynamicHelper.GetModuleBuilder(DynamicHelper.IsTransientType(_oType));

			// Create the processor type and grab the parts we need to manipulate the constructor
			TypeBuilder _oTypeBuilder = _oModuleBuilder.DefineType(String.Concat("InstanceOperations", Guid.NewGuid().ToString("N")), TypeAttributes.Public);
			_oTypeBuilder.AddInterfaceImplementation(typeof(IDynamicRequestProcessor));
			// Activator.CreateInstance below needs this public parameterless constructor.
			_oTypeBuilder.DefineDefaultConstructor(MethodAttributes.Public);

			// Retrieve specialized digraph containing the path to the resource being requested, including the index properties
			SegmentDetails[] segments = GetSegmentDetails(context, GetPath(context), GetPredicateExpressions(context));

			// Invalid request
			if (segments == null) return null;

			// Create methods for dynamic request processor:
			CreateUpdateObjectMethod(context, _oTypeBuilder, segments);
			// All four methods are emitted before the status check. Any status other than OK or
			// Created discards the builder without calling CreateType, and the caller gets null.
			CreateGetObjectFromPathMethod(context, _oTypeBuilder, segments);
			CreateAddObjectMethod(context, _oTypeBuilder, segments);
			CreateRemoveObjectMethod(context, _oTypeBuilder, segments);

			// Determine if the request can be processed successfully by
			// checking the intended status code in the response object:
			if (context.Request.Response.StatusCode != HttpStatusCode.OK &&
				context.Request.Response.StatusCode != HttpStatusCode.Created)
				return null;

			// Create an instance of the dynamically defined type and return it
			return (IDynamicRequestProcessor)Activator.CreateInstance(_oTypeBuilder.CreateType());
		}

		/// <summary>
		/// Dynamically defines a method for the new RuntimeRequestProcessor that
		/// will be used to service the specific request.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <param name="typeBuilder">The dynamic method is being added to this type.</param>
		/// <param name="segments">Specialized directed acyclic graph containing the path to the resource being requested, including the index properties</param>
		/// <param name="methodName">The name of the first method invoked.</param>
		/// <param name="_targetMethodNames">First choice methods for methodName</param>
		/// <param name="targetMethodNames">Seconde choice methods for methodName</param>
		/// <param name="collectionMethod">The method invoked for collections.</param>
		/// <param name="objectMethod">The method invoked for objects.</param>
		/// <param name="uriIsCollection">True if the URI addresses a collection; otherwise false.</param>
		/// <param name="checkReturnType">True to load the results of the invoked method on the stack; otherwise false.</param>
		/// <seealso cref="RuntimeRequestContext"/>
		/// <seealso cref="IDynamicRequestProcessor"/>
		private void CreateMethod(IRequestContext context,
								  TypeBuilder typeBuilder,
								  SegmentDetails[] segments,
								  String methodName,
								  String[] _targetMethodNames,
								  String[] targetMethodNames,
								  MethodInfo collectionMethod,
								  MethodInfo objectMethod,
								  Boolean uriIsCollection,
								  Boolean checkReturnType)
		{
			// Define generator to create statically linked copy of the method loop body

			Type[] argumentTypes = new Type[] { typeof(IRequestContext), typeof(object) };
			// In the emitted instance method, argument 0 is the instance itself. Ldarg_1 is
			// requestContext and Ldarg_2 is component.
			String[] argumentNames = new String[] { "requestContext", "component" };

			MethodBuilder _methodBuilder = typeBuilder.DefineMethod(methodName,
				MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.FamANDAssem,
				checkReturnType ? typeof(object) : typeof(void),
				argumentTypes);

			IILGenerator _oIILGenerator = ILGeneratorFactory.GetIILGenerator(_methodBuilder, argumentTypes, argumentNames);

			// Look for cases where we're adding a new object to a collection.
			ICollectionOperations collection = (context.ParentContext == null) ? null : context.ParentContext.Instance as ICollectionOperations;
			IObjectOperations objectOp = context.Instance as IObjectOperations;
			if (collection != null)
			{
				// If we are inserting into a collection, return the result of the collection method
				// invoked through ICollectionOperations on requestContext.ParentContext.Instance.

				_oIILGenerator.Emit(OpCodes.Ldarg_1);
				_oIILGenerator.Emit(OpCodes.Callvirt, RuntimeRequestProcessor._oIRequestContext_ParentContext);
				_oIILGenerator.Emit(OpCodes.Callvirt, RuntimeRequestProcessor._oIRequestContext_Instance);
				_oIILGenerator.Emit(OpCodes.Castclass, typeof(ICollectionOperations));
				// The stack order is the collection, then requestContext and component as arguments.
				_oIILGenerator.Emit(OpCodes.Ldarg_1);
				_oIILGenerator.Emit(OpCodes.Ldarg_2);
				_oIILGenerator.Emit(OpCodes.Callvirt, collectionMethod);
			}
			// Handle to the case where we're adding or updating the root object.
			else if (objectOp != null)
			{
				// If we are operating on the root instance, return the result of the object method
				// invoked through IObjectOperations on requestContext.Instance.

				_oIILGenerator.Emit(OpCodes.Ldarg_1);
				_oIILGenerator.Emit(OpCodes.Callvirt, RuntimeRequestProcessor._oIRequestContext_Instance);
				_oIILGenerator.Emit(OpCodes.Castclass, typeof(IObjectOperations));
				// This is the same stack layout as the collection case, with Instance cast to
				// IObjectOperations as the target of objectMethod.
				_oIILGenerator.Emit(OpCodes.Ldarg_1);
				_oIILGenerator.Emit(OpCodes.Ldarg_2);
				_oIILGenerator.Emit(OpCodes.Callvirt, objectMethod);
			}
			// Handle case of where we're adding or updating a child object.
			else
			{
				// For all language features, the Last path segment holds the details about what we're trying to map
				if (segments.Length > 0)
				{
					// Only the last segment decides which type's methods are searched.
					SegmentDetails last = segments[segments.Length - 1];

					// 0 indicates _targetMethodNames; 1 indicates targetMethodNames
					for (Int32 mapIndex = 0; mapIndex < 2; ++mapIndex)
					{
						bool isSet = false;

						// If we're adding a new item to a parent collection, return result of AddItem()
						if (mapIndex > 0)
						{
							if (last.IndexType != null)
							{
								// Build list of methods to check, prioritizing name arguments.
								List<String> list = new List<String>();
								if (_targetMethodNames != null)
									list.AddRange(_targetMethodNames);
								if (targetMethodNames != null)
									list.AddRange(targetMethodNames);

								Dictionary<String, MethodInfo> map = InstanceManager.GetMethodMap(last.IndexType);
								foreach (String element in list)
								{
									string targetMethodName = element;
									// Only parameterless methods qualify here. They are called
									// with component as the only value on the stack.
									if (map.TryGetValue(targetMethodName, out MethodInfo _method) && _method.GetParameters().Length == 0)
									{
										// return ((<index type>)component).AddItem();
										_oIILGenerator.Emit(OpCodes.Ldarg_2);
										_oIILGenerator.Emit(OpCodes.Call, _method);

										// This keeps the stack consistent with the emitted
										// signature. An object-returning method must leave a
										// value, so a void call is followed by null. A void method
										// must leave nothing, so a returned value is popped.
										if (checkReturnType)
										{
											if (_method.ReturnType == typeof(void))
												_oIILGenerator.Emit(OpCodes.Ldnull);
										}
										else if (_method.ReturnType != typeof(void))
											_oIILGenerator.Emit(OpCodes.Pop);

										isSet = true;
										break;
									}
								}
							}
							// A match on the index type stops the search before last.Type is tried
							// in this pass.
							if (isSet) break;
						}

						// If we're updating an existing item or replacing an entire collection
						if (last.Type != null)
						{
							Dictionary<String, MethodInfo> map = InstanceManager.GetMethodMap(last.Type);
							// On pass 1, names is targetMethodNames. That list was already tried
							// as parameterless names on the index type.
							String[] names = mapIndex == 0 ? _targetMethodNames : targetMethodNames;
							foreach (string element in names)
							{
								string targetMethodName = element;
								map.TryGetValue(targetMethodName, out MethodInfo _method);

								// The method must take exactly one parameter whose type is exactly
								// last.IndexType. A parameter that is only assignable from it does
								// not match.
								if (_method != null && _method.GetParameters().Length == 1 && _method.GetParameters()[0].ParameterType == last.IndexType)
								{
									// return ((<parent type>)requestContext.ParentContext.Instance).UpdateItem(component);
									// return ((<parent type>)requestContext.Instance).UpdateItem(component);
					
									_oIILGenerator.Emit(OpCodes.Ldarg_1);
									// When the URI addresses a collection, the request's own
									// Instance is the target. Otherwise the parent context's
									// Instance is.
									if (!uriIsCollection)
										_oIILGenerator.Emit(OpCodes.Callvirt, RuntimeRequestProcessor._oIRequestContext_ParentContext);
									_oIILGenerator.Emit(OpCodes.Callvirt, RuntimeRequestProcessor._oIRequestContext_Instance);
									_oIILGenerator.Emit(OpCodes.Castclass, last.Type);

									_oIILGenerator.Emit(OpCodes.Ldarg_2);
									// component is cast to the index type, so a mismatched body
									// fails at call time with InvalidCastException.
									_oIILGenerator.Emit(OpCodes.Castclass, last.IndexType);

									_oIILGenerator.Emit(OpCodes.Callvirt, _method);

									if (checkReturnType)
									{
										if (_method.ReturnType == typeof(void))
											_oIILGenerator.Emit(OpCodes.Ldnull);
									}
									else if (_method.ReturnType != typeof(void))
										_oIILGenerator.Emit(OpCodes.Pop);

									isSet = true;
									break;
								}
							}
						}
						if (isSet) break;
					}
				}
			}

			// Return result of concatenated call chain.
			_oIILGenerator.Emit(OpCodes.Ret);
		}

		/// <summary>
		/// Dynamically defines the AddObject() method of RuntimeRequestProcessor that
		/// will be used to service the specific request.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <param name="typeBuilder">The dynamic method is being added to this type.</param>
		/// <param name="segments">Specialized directed acyclic graph containing the path to the resource being requested, including the index properties</param>
		/// <seealso cref="RuntimeRequestContext"/>
		/// <seealso cref="IDynamicRequestProcessor"/>
		private void CreateAddObjectMethod(IRequestContext context, TypeBuilder typeBuilder, SegmentDetails[] segments)
		{
			CreateMethod(context,
						 typeBuilder,
						 segments,
						 "AddObject",
						 InstanceManager.Get_AddMethodNames(),
						 InstanceManager.GetAddMethodNames(),
						 RuntimeRequestProcessor._oICollectionOperations_AddItem,
						 RuntimeRequestProcessor._oIObjectOperations_AddObject,
						 true,
						 true);
		}
		/// <summary>
		/// Dynamically defines the UpdateObject() method of RuntimeRequestProcessor that
		/// will be used to service the specific request.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <param name="typeBuilder">The dynamic method is being added to this type.</param>
		/// <param name="segments">Specialized directed acyclic graph containing the path to the resource being requested, including the index properties</param>
		/// <seealso cref="RuntimeRequestContext"/>
		/// <seealso cref="IDynamicRequestProcessor"/>
		private void CreateUpdateObjectMethod(IRequestContext context, TypeBuilder typeBuilder, SegmentDetails[] segments)
		{
			CreateMethod(context,
						 typeBuilder,
						 segments,
						 "UpdateObject",
						 InstanceManager.Get_UpdateMethodNames(),
						 InstanceManager.GetUpdateMethodNames(),
						 RuntimeRequestProcessor._oICollectionOperations_UpdateItem,
						 RuntimeRequestProcessor._oIObjectOperations_UpdateObject,
						 false,
						 true);
		}
		/// <summary>
		/// Dynamically defines the RemoveObject() method of RuntimeRequestProcessor
		/// that will be used to service the specific request.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <param name="typeBuilder">The dynamic method is being added to this type.</param>
		/// <param name="segments">Specialized directed acyclic graph containing the path to the resource being requested, including the index properties</param>
		/// <seealso cref="RuntimeRequestContext"/>
		/// <seealso cref="IDynamicRequestProcessor"/>
		private void CreateRemoveObjectMethod(IRequestContext context, TypeBuilder typeBuilder, SegmentDetails[] segments)
		{
			CreateMethod(context,
						 typeBuilder,
						 segments,
						 "RemoveObject",
						 InstanceManager.Get_RemoveMethodNames(),
						 InstanceManager.GetRemoveMethodNames(),
						 RuntimeRequestProcessor._oICollectionOperations_RemoveItem,
						 RuntimeRequestProcessor._oIObjectOperations_RemoveObject,
						 false,
						 false);
		}
		/// <summary>
		/// Dynamically defines the GetObjectFromPath() method of RuntimeRequestProcessor
		/// that will be used to service the specific request.
		/// </summary>
		/// <param name="context">Encapsulates information about the incoming service request.</param>
		/// <param name="typeBuilder">The dynamic method is being added to this type.</param>
		/// <param name="segments">Specialized directed acyclic graph containing the path to the resource being requested, including the index properties</param>
		/// <seealso cref="RuntimeRequestContext"/>
		/// <seealso cref="IDynamicRequestProcessor"/>
		private void CreateGetObjectFromPathMethod(IRequestContext context, TypeBuilder typeBuilder, SegmentDetails[] segments)
		{
			// Define generator to create statically linked copy of the method loop body

			Type[] argumentTypes = new Type[] { typeof(IRequestContext), typeof(String[]), typeof(String[]) };
			String[] argumentNames = new String[] { "requestContext", "arg2", "arg3" };

			MethodBuilder _methodBuilder = typeBuilder.DefineMethod("GetObjectFromPath",
				MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, typeof(object), argumentTypes);

			IILGenerator _oIILGenerator = ILGeneratorFactory.GetIILGenerator(_methodBuilder, argumentTypes, argumentNames);

			// Handle case of root object supporting IObjectOperations
			if (typeof(IObjectOperations).IsAssignableFrom(context.RootInstance.GetType()))
			{
				// Return the result of GetObjectFromPath() invoked through IObjectOperations on requestContext.RootInstance.

				_oIILGenerator.Emit(OpCodes.Ldarg_1);
				_oIILGenerator.Emit(OpCodes.Callvirt, RuntimeRequestProcessor._oIRequestContext_RootInstance);
				_oIILGenerator.Emit(OpCodes.Castclass, typeof(IObjectOperations));
				// This uses the same stack layout as CreateMethod: RootInstance cast to
				// IObjectOperations, then requestContext, path and predicates.
				_oIILGenerator.Emit(OpCodes.Ldarg_1);
				_oIILGenerator.Emit(OpCodes.Ldarg_2);
				_oIILGenerator.Emit(OpCodes.Ldarg_3);

				_oIILGenerator.Emit(OpCodes.Callvirt, RuntimeRequestProcessor._oIObjectOperations_GetObjectFromPath);
			}
			else
			{
				// Define label and LocalBuilder to store object
				LocalBuilder local = _oIILGenerator.DeclareLocal(typeof(object));
				LocalBuilder text = _oIILGenerator.DeclareLocal(typeof(String));
				LocalBuilder enumerator = _oIILGenerator.DeclareLocal(typeof(IEnumerator));
			
				// A single shared exit label: as soon as the current object is null, the remaining
				// segments are skipped and null is returned.
				Label endOfNullCheck = _oIILGenerator.DefineLabel();

				// object requestInstance = requestContext.RootInstance;
				_oIILGenerator.Emit(OpCodes.Ldarg_1);
				_oIILGenerator.Emit(OpCodes.Callvirt, RuntimeRequestProcessor._oIRequestContext_RootInstance);
				_oIILGenerator.Emit(OpCodes.Stloc, local);

				// Emit the navigation code for each segment of the request path
				for (Int32 index = 0; index < segments.Length; ++index)
				{
					SegmentDetails iter = segments[index];
					// Segment 0 is the root itself, so no property is read. Later segments first
					// read their property from the current object.
					if (index > 0)
					{
						_oIILGenerator.Emit(OpCodes.Ldloc, local);
						_oIILGenerator.Emit(OpCodes.Ldnull);
						_oIILGenerator.Emit(OpCodes.Ceq);
						_oIILGenerator.Emit(OpCodes.Brtrue, endOfNullCheck);
					
						_oIILGenerator.Emit(OpCodes.Ldloc, local);
						_oIILGenerator.Emit(OpCodes.Call, iter.Property.GetGetMethod());
						_oIILGenerator.Emit(OpCodes.Stloc, local);
					}
					else
					{
						_oIILGenerator.Emit(OpCodes.Ldloc, local);
						_oIILGenerator.Emit(OpCodes.Ldnull);
						_oIILGenerator.Emit(OpCodes.Ceq);
						_oIILGenerator.Emit(OpCodes.Brtrue, endOfNullCheck);
					}
					Label endOfIfBlock = _oIILGenerator.DefineLabel();
					
					// instanceIdentifier = RuntimeRequestProcessor.GetString(predicates[index]);
					_oIILGenerator.Emit(OpCodes.Ldarg_3);
					// predicates[index] relies on the predicate array lining up with the segments
					// by position.
					_oIILGenerator.Emit(OpCodes.Ldc_I4, index);
					_oIILGenerator.Emit(OpCodes.Ldelem_Ref);
					_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oRuntimeRequestProcessor_GetString);
					_oIILGenerator.Emit(OpCodes.Stloc, text);

					// if (String.IsNullOrEmpty(instanceIdentifier)) { goto endOfIfBlock; }
					_oIILGenerator.Emit(OpCodes.Ldloc, text);
					_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oString_IsNullOrEmpty);
					// A segment without a predicate keeps the object reached by its property
					// unchanged.
					_oIILGenerator.Emit(OpCodes.Brtrue, endOfIfBlock);

					// Collections receive the raw predicate, not the unquoted text. Surrounding
					// quotes reach GetItem as they are.
					if (typeof(ICollectionOperations).IsAssignableFrom(iter.Type))
					{
						// instance = ((ICollectionOperations)requestInstance).GetItem(predicates[index]);

						_oIILGenerator.Emit(OpCodes.Ldloc, local);
						_oIILGenerator.Emit(OpCodes.Castclass, typeof(ICollectionOperations));

						_oIILGenerator.Emit(OpCodes.Ldarg_1);
						_oIILGenerator.Emit(OpCodes.Ldarg_3);
						_oIILGenerator.Emit(OpCodes.Ldc_I4, index);
						_oIILGenerator.Emit(OpCodes.Ldelem_Ref);
						_oIILGenerator.Emit(OpCodes.Callvirt, RuntimeRequestProcessor._oICollectionOperations_GetItem);
						_oIILGenerator.Emit(OpCodes.Stloc, local);
					}
					else if (iter.IndexType != null)
					{
						// With no index property, the item is found by a linear Find over the
						// enumerable. The comparison uses the feed's index property name. If the
						// feed has no index property either, the object stays unchanged.
						if (iter.IndexProperty == null)
						{
							FeedManager feed = FeedManager.GetFeedManager(iter.IndexType, context);
							if (feed.IndexProperty != null)
							{
								// instance = RuntimeRequestProcessor.Find(requestInstance, instanceIdentifier, instanceIndex);

								_oIILGenerator.Emit(OpCodes.Ldloc, local);
								_oIILGenerator.Emit(OpCodes.Castclass, (typeof(IEnumerable)));

								_oIILGenerator.Emit(OpCodes.Ldloc, text);

								_oIILGenerator.Emit(OpCodes.Ldstr, feed.IndexProperty.Name);

								_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oRuntimeRequestProcessor_Find);
								_oIILGenerator.Emit(OpCodes.Stloc, local);
							}
						}
						else
						{
							// instance = requestInstance[<converted instanceIdentifier>];
							// The identifier is converted to the parameter type of the index property.

							_oIILGenerator.Emit(OpCodes.Ldloc, local);
							_oIILGenerator.Emit(OpCodes.Ldloc, text);

							// The conversion helper is chosen at build time from the indexer's
							// first parameter type. For types other than Guid, long, int, short
							// and string, no conversion is emitted, and the raw string is passed.
							Type indexParameterType = iter.IndexProperty.GetGetMethod().GetParameters()[0].ParameterType;
							if (iter.IsExpression)
							{
								if (indexParameterType == typeof(Guid))
									_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oRuntimeRequestProcessor_GetExpressionGuid);
								else if (indexParameterType == typeof(long))
									_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oRuntimeRequestProcessor_GetExpressionLong);
								else if (indexParameterType == typeof(int))
									_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oRuntimeRequestProcessor_GetExpressionInt);
								else if (indexParameterType == typeof(short))
									_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oRuntimeRequestProcessor_GetExpressionShort);
								else if (indexParameterType == typeof(String))
									_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oRuntimeRequestProcessor_GetExpressionString);
							}
							else
							{
								if (indexParameterType == typeof(Guid))
									_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oRuntimeRequestProcessor_GetGuid);
								else if (indexParameterType == typeof(long))
									_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oRuntimeRequestProcessor_GetLong);
								else if (indexParameterType == typeof(int))
									_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oRuntimeRequestProcessor_GetInt);
								else if (indexParameterType == typeof(short))
									_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oRuntimeRequestProcessor_GetShort);
								else if (indexParameterType == typeof(String))
									_oIILGenerator.Emit(OpCodes.Call, RuntimeRequestProcessor._oRuntimeRequestProcessor_GetString);
							}

							// A failed conversion, such as Int32.Parse on non-numeric text,
							// surfaces as an exception from the generated method.
							_oIILGenerator.Emit(OpCodes.Call, iter.IndexProperty.GetGetMethod());
							_oIILGenerator.Emit(OpCodes.Stloc, local);
						}
					}
					_oIILGenerator.MarkLabel(endOfIfBlock);
				}

				_oIILGenerator.MarkLabel(endOfNullCheck);

				_oIILGenerator.Emit(OpCodes.Ldloc, local);	// return instance;
			}

			_oIILGenerator.Emit(OpCodes.Ret);
		}

		private SegmentDetails[] GetSegmentDetails(IRequestContext context, string[] path, Sage.Common.Expressions.IExpression[] predicates)
		{
			// res has one entry per path element. Entry 0 describes the root and has no property.
			Type currentType = context.RootInstance.GetType();
			SegmentDetails[] res = new SegmentDetails[path.Length];
			RequestContext currentContext = new RequestContext(context);
			List<UriPathSegment> pathSegments = new List<UriPathSegment>();
			// pathSegments holds a growing URI prefix, so each FeedManager sees the URI only up to
			// its own segment. At i = 0 it holds segments 0 and 1. At i = 1 it holds segments 0 to
			// 2.
			pathSegments.Add(context.Uri.PathSegments[0]);

			for (Int32 i = 0; i < path.Length; ++i)
			{
				PropertyInfo propertyInfo;
				if (i > 0)
				{
					Dictionary<String, PropertyInfo> propertyList = InstanceManager.GetPropertyMap(currentType);
					// An unknown property name makes the request a 404 rather than an internal
					// error.
					if (!propertyList.TryGetValue(path[i], out propertyInfo))
					{
						throw new DiagnosesException(
							Severity.Error,
							String.Format(CultureInfo.InvariantCulture, Integration.Server.Properties.Resources.ErrorMapPropertyNotFound, path[i], currentType.Name),
							DiagnosisCode.ControlFlow,
							HttpStatusCode.NotFound);
					}
					if (propertyInfo.GetGetMethod() == null)
					{
						throw new DiagnosesException(
							Severity.Fatal,
							String.Format(CultureInfo.InvariantCulture, Integration.Server.Properties.Resources.ErrorNoGetMethod, path[i], currentType.Name),
							DiagnosisCode.ControlFlow,
							HttpStatusCode.InternalServerError);
					}
					// From here currentType is the property's declared type, not the runtime type
					// of its value.
					currentType = propertyInfo.PropertyType;
				}
				else
				{
					propertyInfo = null;
				}

				pathSegments.Add(context.Uri.PathSegments[i + 1]);
				currentContext.Uri.PathSegments = pathSegments.ToArray();
				FeedManager manager = FeedManager.GetFeedManager(currentType, currentContext);

				// The feed's index property type is the default. The predicate kind can override
				// it below.
				Type indexType = (manager.IndexProperty == null) ? null : manager.IndexProperty.PropertyType;
				Boolean indexCheck = false;

				if (predicates[i] is StringLiteralExpression)
				{
					// Default string type to index type
				}
				else if (predicates[i] is NumericLiteralExpression)
				{
					// A numeric literal always selects an Int32 indexer, whatever the feed
					// declares.
					indexType = typeof(Int32);
				}
				else if (predicates[i] is IEqualityExpression && predicates[i].Children.Count == 2)
				{
					FieldExpression fe = predicates[i].Children[0] as FieldExpression;
					if (fe != null)
					{
						PropertyInfo defaultIndexProperty = InstanceManager.FindIndexProperty(currentType, null);
						if (defaultIndexProperty != null)
						{
							PropertyInfo fieldProperty = defaultIndexProperty.PropertyType.GetProperty(fe.FieldName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
							if (fieldProperty != null)
								indexType = fieldProperty.PropertyType;
						}
					}
					indexCheck = true;
				}

				// If an index property is found, navigation continues into the indexed element
				// type. Arrays fall back to their element type. Otherwise the segment has no
				// index, and currentType stays unchanged.
				PropertyInfo indexProperty = InstanceManager.FindIndexProperty(currentType, indexType);
				if (indexProperty != null)
				{
					res[i] = new SegmentDetails(currentType, propertyInfo, indexProperty, indexCheck);
					currentType = indexProperty.PropertyType;
				}
				else if (currentType.IsArray)
				{
					res[i] = new SegmentDetails(currentType, propertyInfo, currentType.GetElementType(), indexCheck);
					currentType = currentType.GetElementType();
				}
				else
				{
					res[i] = new SegmentDetails(currentType, propertyInfo, indexCheck);
				}
			}
			return res;
		}

		public static Guid GetGuid(string text)
		{
			// Surrounding quotes are removed first. new Guid then throws FormatException on text
			// that is not a valid Guid.
			return new Guid(RuntimeRequestProcessor.GetString(text));
		}
		public static Int64 GetLong(string text)
		{
			return Int64.Parse(text);
		}
		public static Int32 GetInt(string text)
		{
			return Int32.Parse(text);
		}
		public static Int16 GetShort(string text)
		{
			return Int16.Parse(text);
		}
		/// <summary>
		/// Removes quotes from around string
		/// </summary>
		public static String GetString(string text)
		{
			// Only the first character is checked, and the first and last characters are both
			// removed. For example, 'abc' gives abc.
			if (text != null && (text.StartsWith("'") || text.StartsWith("\"")))
				return text.Substring(1, text.Length - 2);
			else
				return text;
		}

		/// <summary>
		/// Only an equality with exactly two operands yields a value, namely the right-hand
		/// operand. Anything else yields null.
		/// </summary>
		private static IExpression GetExpressionValue(String text)
		{
			IEqualityExpression equality = UriPathSegment.ParseExpression(text) as IEqualityExpression;
			if (equality != null && equality.Children.Count == 2)
				return equality.Children[1];
			else
				return null;
		}
		public static String GetExpressionString(String text)
		{
			// The literal's ToString output is unquoted by GetString before it is returned.
			StringLiteralExpression str = GetExpressionValue(text) as StringLiteralExpression;
			if (str != null)
				return GetString(str.ToString());
			return null;
		}
		public static Guid GetExpressionGuid(String text)
		{
			StringLiteralExpression str = GetExpressionValue(text) as StringLiteralExpression;
			if (str != null)
				return GetGuid(str.ToString());
			// A predicate that is not an equality with a string literal produces Guid.Empty
			// instead of throwing.
			return Guid.Empty;
		}
		public static Int64 GetExpressionLong(String text)
		{
			StringLiteralExpression str = GetExpressionValue(text) as StringLiteralExpression;
			if (str != null)
				return GetLong(str.ToString());
			// -1 is the result for a non-matching predicate, so it cannot be told apart from a
			// real key of -1.
			return -1;
		}
		public static Int32 GetExpressionInt(String text)
		{
			StringLiteralExpression str = GetExpressionValue(text) as StringLiteralExpression;
			if (str != null)
				return GetInt(str.ToString());
			return -1;
		}
		public static Int16 GetExpressionShort(String text)
		{
			StringLiteralExpression str = GetExpressionValue(text) as StringLiteralExpression;
			if (str != null)
				return GetShort(str.ToString());
			return -1;
		}
		public static Object Find(IEnumerable collection, String predicate, String indexProperty)
		{
			PropertyInfo indexPropertyInfo = null;
			IComparable index = null;

			// The predicate is unquoted once, before the loop.
			predicate = GetString(predicate);

			foreach (Object instance in collection)
			{
				// The property and the converted key are resolved once, from the first item's
				// runtime type. Later items are assumed to share that type. An empty collection
				// returns null without any conversion.
				if (indexPropertyInfo == null)
				{
					indexPropertyInfo = instance.GetType().GetProperty(indexProperty);
					if (indexPropertyInfo.PropertyType != typeof(String))
					{
						// Guid is handled separately from Convert.ChangeType, which does not
						// convert strings to Guid.
						if (indexPropertyInfo.PropertyType == typeof(Guid))
							index = new Guid(predicate);
						else
							index = Convert.ChangeType(predicate, indexPropertyInfo.PropertyType) as IComparable;
					}
					else
					{
						index = predicate;
					}
				}

				Object itemValue = indexPropertyInfo.GetValue(instance, null);
				// The key is compared against the boxed item value. The first item that compares
				// equal is returned.
				if (index.CompareTo(itemValue) == 0)
					return instance;
			}
			return null;
		}

		/// <summary>
		/// Describes one navigation step: the declaring type, the property read to reach it (null
		/// for the root), the indexer or element type used with the predicate, and whether the
		/// predicate was an equality expression.
		/// </summary>
		private class SegmentDetails
		{
			public PropertyInfo Property;
			public Type Type;

			public PropertyInfo IndexProperty;
			public Type IndexType;
			public Boolean IsExpression;

			public SegmentDetails(PropertyInfo property, bool isExpression) : this(null, property, isExpression)
			{
			}

			public SegmentDetails(Type type, PropertyInfo property, bool isExpression) : this(type, property, (Type)null, isExpression)
			{
			}

			/// <summary>
			/// IndexType is taken from the index property's type. IndexProperty is set only through
			/// this constructor, which is what the generated code checks for null.
			/// </summary>
			public SegmentDetails(Type type, PropertyInfo property, PropertyInfo indexProperty, bool isExpression) : this(type, property, indexProperty.PropertyType, isExpression)
			{
				this.IndexProperty = indexProperty;
			}

			public SegmentDetails(Type type, PropertyInfo property, Type indexType, bool isExpression)
			{
				this.Type = type;
				this.Property = property;
				this.IndexType = indexType;
				this.IsExpression = isExpression;
			}
		}
	}
}
