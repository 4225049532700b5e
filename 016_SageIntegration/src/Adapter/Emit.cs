/*
 * Builds IL methods at run time that read, write or copy properties through untyped object
 * arguments, and returns them as delegates of a type the caller picks. Each builder emits a cast
 * of the instance to the property's declaring type and a direct or virtual accessor call. Where
 * the types do not line up, it also emits a call into ChangeType, passing a Type loaded from a
 * token. Built delegates sit in dictionaries of weak references, keyed by delegate type and
 * properties or by target and source type, so a delegate is rebuilt once no caller holds it. Each
 * dictionary serves as its own lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Sage.Integration.Adapter
{
	public static class Emit
	{
		/// <summary>
		/// Cache key for getters and setters: the delegate type plus an ordered list of properties.
		/// Equality compares the Type and each PropertyInfo by reference, in order, while the hash
		/// comes from a name string. Same-named properties of different classes therefore share a
		/// hash but remain separate entries.
		/// </summary>
		private class PropertyTypeKey
		{
			private PropertyInfo[] _oProperties;
			private Type _oTypeDelegate;
			private string _strKey;

			public PropertyTypeKey(PropertyInfo property, Type typeDelegate)
				: this(new PropertyInfo[]{ property }, typeDelegate)
			{
			}

			public PropertyTypeKey( PropertyInfo[] properties, Type typeDelegate )
			{
				_oProperties = properties;
				_oTypeDelegate = typeDelegate;
				// Example: SetObjectObjectDelegate with properties A and B gives
				// "SetObjectObjectDelegate_A_B", which also names the emitted setter method.
				_strKey = _oTypeDelegate.Name;

				foreach ( PropertyInfo property in properties )
					_strKey += "_" + property.Name;
			}

			public string Key { get { return _strKey; } }

			public override bool Equals( object obj )
			{
				PropertyTypeKey oTypePropertyKey = obj as PropertyTypeKey;

				if ( oTypePropertyKey == null )
					return false;

				if ( oTypePropertyKey._oTypeDelegate != _oTypeDelegate || oTypePropertyKey._oProperties.Length != _oProperties.Length )
					return false;

				for ( int i = 0; i < _oProperties.Length; i++ )
				{
					if (oTypePropertyKey._oProperties[i] != _oProperties[i])
						return false;
				}

				return true;
			}

			public override int GetHashCode()
			{
				return _strKey.GetHashCode();
			}
		}

		/// <summary>
		/// Copier cache key: target and source types compared by reference and hashed by their
		/// names joined with an underscore. Order matters, so (A, B) and (B, A) are separate
		/// copiers.
		/// </summary>
		private class TypeTypeKey
		{
			private Type _oLeft;
			private Type _oRight;
			private string _strKey;

			public TypeTypeKey(Type left, Type right)
			{
				_oLeft = left;
				_oRight = right;
				_strKey = left.Name + "_" + right.Name;
			}

			public override bool Equals(object obj)
			{
				TypeTypeKey oTypeTypeKey = obj as TypeTypeKey;

				if (oTypeTypeKey == null)
					return false;

				return oTypeTypeKey._oLeft == _oLeft && oTypeTypeKey._oRight == _oRight;
			}

			public override int GetHashCode()
			{
				return _strKey.GetHashCode();
			}
		}

		/// <summary>
		/// Delegate shapes meant for the typeDelegate arguments: the first Invoke parameter is
		/// always the untyped instance.
		/// </summary>
		public delegate DateTime GetDateTimeDelegate(object instance);

		public delegate Guid GetGuidDelegate(object instance);
		
		public delegate int GetIntDelegate(object instance);

		public delegate object GetObjectDelegate(object instance);
		
		public delegate string GetStringDelegate(object instance);

		public delegate void ObjectCopierDelegate( object target, object source );
		
		public delegate void SetDateTimeDelegate(object instance, DateTime value);
		
		public delegate void SetGuidDelegate(object instance, Guid value);

		public delegate void SetIntDelegate(object instance, int value);
		
		public delegate void SetObjectDelegate(object instance, object value);

		public delegate void SetObjectObjectDelegate(object instance, object value1, object value2);

		public delegate void SetStringDelegate(object instance, string value);

		/// <summary>
		/// Looked up once and used as operands of emitted call instructions. GetTypeFromHandle
		/// turns an ldtoken operand into the Type argument that ChangeType needs.
		/// </summary>
		private static MethodInfo _oEmit_ChangeType;
		private static MethodInfo _oType_GetTypeFromHandle;
		/// <summary>
		/// Values are weak so cached delegates can be collected; a dead entry stays in the
		/// dictionary until its key is requested again and the delegate is rebuilt.
		/// </summary>
		private static Dictionary<PropertyTypeKey, WeakReference> _oPropertyToGetter;
		private static Dictionary<PropertyTypeKey, WeakReference> _oPropertyToSetter;
		private static Dictionary<TypeTypeKey, WeakReference> _oObjectCopy;

		static Emit()
		{
			_oPropertyToGetter = new Dictionary<PropertyTypeKey, WeakReference>();
			_oPropertyToSetter = new Dictionary<PropertyTypeKey, WeakReference>();
			_oObjectCopy = new Dictionary<TypeTypeKey, WeakReference>();

			_oEmit_ChangeType = typeof(Emit).GetMethod("ChangeType", BindingFlags.Static | BindingFlags.Public);
			_oType_GetTypeFromHandle = typeof(Type).GetMethod( "GetTypeFromHandle", new Type[] { typeof(RuntimeTypeHandle) } );
		}

		/// <summary>
		/// Returns a delegate of typeDelegate that takes the instance as object and returns the
		/// property value converted to Invoke's return type, or null when the property cannot be
		/// read. typeDelegate must take exactly one object parameter, or CreateDelegate throws.
		/// </summary>
		public static Delegate GetPropertyGetter(Type typeDelegate, PropertyInfo property)
		{
			WeakReference oWeakReference;
			DynamicMethod oDelegateMethod;
			
			ILGenerator oILGenerator;
			MethodInfo oParameterParse;
			Delegate oGetter = null;

			lock (_oPropertyToGetter)
			{
				if (property.CanRead == false)
					return null;

				PropertyTypeKey oPropertyTypeKey = new PropertyTypeKey(property, typeDelegate);

				if (_oPropertyToGetter.TryGetValue(oPropertyTypeKey, out oWeakReference) == false || (oGetter = (Delegate) oWeakReference.Target) == null)
				{
					MethodInfo	oGetDelegateMethod = typeDelegate.GetMethod("Invoke");

					Type typeReturnDelegate = oGetDelegateMethod.ReturnType;
					Type typeReturnProperty = property.PropertyType;
					// Conversion is skipped only when the value already fits the return type as
					// is, e.g. a string property read through GetStringDelegate. It is needed for
					// an int property read through GetObjectDelegate (boxing), a string property
					// read through GetIntDelegate (not assignable), and a generic property such as
					// int? read through a value-type return.
					bool bNeedsConversion =  ( (typeReturnDelegate != typeof(object) || typeReturnProperty.IsValueType == false) &&
											typeReturnDelegate.IsAssignableFrom( typeReturnProperty ) &&
											( typeReturnDelegate.IsValueType == false || typeReturnProperty.IsGenericType == false ) ) == false;

					oDelegateMethod = new DynamicMethod
					( 
						String.Format
						( 
							"get_{0}_{1}", 
							property.DeclaringType.Name, 
							property.Name 
						), 
						typeReturnDelegate, new Type[] { typeof(object) } 
					);

					oILGenerator = oDelegateMethod.GetILGenerator();

					oILGenerator.Emit(OpCodes.Ldarg_0);
					oILGenerator.Emit(OpCodes.Castclass, property.DeclaringType);
					// Virtual getters use callvirt so overrides in the instance's runtime type
					// run; the result stays on the stack for conversion and ret.
					oILGenerator.Emit(property.GetGetMethod().IsVirtual ? OpCodes.Callvirt : OpCodes.Call, property.GetGetMethod());

					if (bNeedsConversion)
					{
						// String returns use ToString instead of ChangeType; a value-type result
						// is boxed first so object.ToString dispatches to the type's own override.
						if (typeReturnDelegate == typeof(string))
						{
							if (typeReturnProperty.IsValueType)
							{
								oILGenerator.Emit(OpCodes.Box, typeReturnProperty);
								oParameterParse = typeof(object).GetMethod("ToString", Type.EmptyTypes);
							}
							else
								oParameterParse = typeReturnProperty.GetMethod("ToString", Type.EmptyTypes);

							oILGenerator.Emit(oParameterParse.IsVirtual ? OpCodes.Callvirt : OpCodes.Call, oParameterParse);
						}
						else
						{
							// The value is boxed if needed and passed to ChangeType with the
							// return Type, and the object result is unboxed for value-type
							// returns. Example: a string property holding "42" read through
							// GetIntDelegate becomes Convert.ChangeType("42", int) = 42. For an
							// object return, ChangeType hands the boxed value back unchanged.
							if (typeReturnProperty.IsValueType)
								oILGenerator.Emit(OpCodes.Box, typeReturnProperty);

							oILGenerator.Emit(OpCodes.Ldtoken, typeReturnDelegate);
							oILGenerator.Emit(OpCodes.Call, _oType_GetTypeFromHandle);
							oILGenerator.Emit(OpCodes.Call, _oEmit_ChangeType);

							if (typeReturnDelegate.IsValueType)
								oILGenerator.Emit(OpCodes.Unbox_Any, typeReturnDelegate);
						}
					}

					oILGenerator.Emit(OpCodes.Ret);

					oGetter = oDelegateMethod.CreateDelegate(typeDelegate);
					oWeakReference = new WeakReference(oGetter);

					// Indexer assignment also overwrites a dead entry under the same key.
					_oPropertyToGetter[oPropertyTypeKey] = oWeakReference;
				}

				// The strong reference was just created or read from the live target.
				return oGetter;
			}
		}

		/// <summary>
		/// Single-property form; it builds the same key as a one-element array and so shares that
		/// cache entry.
		/// </summary>
		public static Delegate GetPropertySetter(Type typeDelegate, PropertyInfo property)
		{
			return GetPropertySetter( typeDelegate, new PropertyInfo[] { property } );
		}

		/// <summary>
		/// Returns one delegate that assigns the properties in order: parameter 0 is the instance
		/// and parameter i + 1 feeds properties[i]. If any property lacks a setter, it returns null
		/// and caches nothing. typeDelegate's Invoke must therefore have properties.Length + 1
		/// parameters, e.g. SetObjectObjectDelegate for two properties.
		/// </summary>
		public static Delegate GetPropertySetter(Type typeDelegate, PropertyInfo[] properties )
		{
			WeakReference oWeakReference;
			DynamicMethod oDelegateMethod;
			
			ILGenerator oILGenerator;
			Delegate oSetter = null;

			lock (_oPropertyToSetter)
			{
				foreach (PropertyInfo property in properties)
				{
					if (property.CanWrite == false)
						return null;
				}

				PropertyTypeKey oPropertyTypeKey = new PropertyTypeKey(properties, typeDelegate);

				if (_oPropertyToSetter.TryGetValue(oPropertyTypeKey, out oWeakReference) == false || (oSetter = (Delegate) oWeakReference.Target) == null)
				{
					MethodInfo oSetDelegateMethod = typeDelegate.GetMethod("Invoke");
					
					// Only Invoke's second parameter type is read, and every value parameter of
					// the emitted method gets that type.
					Type typeSourceDelegate = oSetDelegateMethod.GetParameters()[1].ParameterType;

					Type[] oParameterTypes = new Type[properties.Length + 1];

					oParameterTypes[0] = typeof(object);

					for ( int i = 0; i < properties.Length; i++ )
						oParameterTypes[i + 1] = typeSourceDelegate;

					oDelegateMethod = new DynamicMethod
					( 
						String.Format
						( 
							"set_{0}", 
							oPropertyTypeKey.Key
						), 
						typeof(void), 
						oParameterTypes
					);

					oILGenerator = oDelegateMethod.GetILGenerator();
					int iParameter = 1;

					foreach ( PropertyInfo property in properties )
					{
						Type typeTargetProperty = property.PropertyType;

						// The instance is reloaded and cast for each property, because each setter
						// call consumes it from the stack.
						oILGenerator.Emit(OpCodes.Ldarg_0);
						oILGenerator.Emit(OpCodes.Castclass, property.DeclaringType);
						oILGenerator.Emit(OpCodes.Ldarg, iParameter);

						// Same assignability rule as the getter, applied from the source parameter
						// type to the property type; a value type stored into any other type (object,
						// nullable or other) goes through boxing and conversion.
						if ( ( (typeSourceDelegate != typeof(object) || typeTargetProperty.IsValueType == false) &&
							typeTargetProperty.IsAssignableFrom( typeSourceDelegate ) &&
							( typeSourceDelegate.IsValueType == false || typeTargetProperty == typeSourceDelegate ) ) == false )
						{
							if (typeSourceDelegate.IsValueType)
								oILGenerator.Emit(OpCodes.Box, typeSourceDelegate);

							// Example: SetStringDelegate writing "7" into an int property emits
							// ChangeType("7", int) and then unbox.any int. SetIntDelegate writing
							// into a long property first boxes the int and gets back 7L.
							oILGenerator.Emit(OpCodes.Ldtoken, typeTargetProperty);
							oILGenerator.Emit(OpCodes.Call, _oType_GetTypeFromHandle);
							oILGenerator.Emit(OpCodes.Call, _oEmit_ChangeType);

							if (typeTargetProperty.IsValueType)
								oILGenerator.Emit(OpCodes.Unbox_Any, typeTargetProperty);
						}

						oILGenerator.Emit(property.GetSetMethod().IsVirtual ? OpCodes.Callvirt : OpCodes.Call, property.GetSetMethod());

						iParameter++;
					}

					oILGenerator.Emit(OpCodes.Ret);

					oSetter = oDelegateMethod.CreateDelegate(typeDelegate);
					oWeakReference = new WeakReference(oSetter);

					_oPropertyToSetter[oPropertyTypeKey] = oWeakReference;
				}

				return oSetter;
			}
		}

		/// <summary>
		/// Returns a delegate taking (target, source) that copies each public source property onto
		/// the same-named writable target property, converting when the types differ. Class-typed
		/// properties other than string are skipped, so referenced objects are neither copied nor
		/// shared.
		/// </summary>
		public static ObjectCopierDelegate GetShallowObjectCopier(Type target, Type source)
		{
			WeakReference oWeakReference;
			DynamicMethod oCopierMethod;
			
			ILGenerator oILGenerator;
			ObjectCopierDelegate oCopier = null;

			lock (_oObjectCopy)
			{
				TypeTypeKey oTypeTypeKey = new TypeTypeKey(target, source);

				if (_oObjectCopy.TryGetValue(oTypeTypeKey, out oWeakReference) == false || (oCopier = (ObjectCopierDelegate) oWeakReference.Target) == null)
				{
					oCopierMethod = new DynamicMethod
					( 
						String.Format
						( 
							"copy_{0}_{1}", 
							target.Name, 
							source.Name 
						), 
						typeof(void), 
						new Type[] { typeof(object), typeof(object) }
					);

					oILGenerator = oCopierMethod.GetILGenerator();

					foreach ( PropertyInfo sourceProperty in source.GetProperties() )
					{
						// Value types, including nullable ones, and interface types pass this
						// test; only class types other than string are left out.
						if ( sourceProperty.PropertyType.IsClass && sourceProperty.PropertyType != typeof(string) )
							continue;

						PropertyInfo targetProperty = target.GetProperty( sourceProperty.Name );

						if ( targetProperty == null )
							continue;

						if ( targetProperty.CanWrite == false )
							continue;

						oILGenerator.Emit(OpCodes.Ldarg_0);
						oILGenerator.Emit(OpCodes.Castclass, target);
						oILGenerator.Emit(OpCodes.Ldarg_1);
						oILGenerator.Emit(OpCodes.Castclass, source);
						oILGenerator.Emit(sourceProperty.GetGetMethod().IsVirtual ? OpCodes.Callvirt : OpCodes.Call, sourceProperty.GetGetMethod());

						Type typeSource = sourceProperty.PropertyType;
						Type typeTarget = targetProperty.PropertyType;

						// A value type stored into a different target type (object, nullable, or
						// other) goes through boxing and conversion.
						if ( typeTarget.IsAssignableFrom( typeSource ) == false || ( typeSource.IsValueType && typeTarget != typeSource ) )
						{
							// Example: an int copied into a long target is boxed and converted. An
							// int copied into an int? target also goes through ChangeType, which
							// returns the boxed int unchanged for unbox.any into int?.
							if ( typeSource.IsValueType )
								oILGenerator.Emit( OpCodes.Box, typeSource );

							oILGenerator.Emit( OpCodes.Ldtoken, typeTarget );
							oILGenerator.Emit( OpCodes.Call, _oType_GetTypeFromHandle );
							oILGenerator.Emit( OpCodes.Call, _oEmit_ChangeType );

							if ( typeTarget.IsValueType )
								oILGenerator.Emit( OpCodes.Unbox_Any, typeTarget );
						}

						oILGenerator.Emit(targetProperty.GetSetMethod().IsVirtual ? OpCodes.Callvirt : OpCodes.Call, targetProperty.GetSetMethod());
					}

					oILGenerator.Emit(OpCodes.Ret);

					// When no property qualifies, the body is just ret and the copier does
					// nothing.
					oCopier = (ObjectCopierDelegate) oCopierMethod.CreateDelegate(typeof(ObjectCopierDelegate));
					oWeakReference = new WeakReference(oCopier);

					_oObjectCopy[oTypeTypeKey] = oWeakReference;
				}

				return oCopier;
			}
		}

		/// <summary>
		/// Converts value to type and returns it unchanged when it is already assignable; the
		/// emitted accessors call it with boxed values.
		/// </summary>
		public static object ChangeType( object value, Type type )
		{
			///	Handle conversions that Convert.ChangeType doesn't already handle.

			if ( value == null || value == DBNull.Value )
			{
				// Null or DBNull becomes the type's default value, e.g. 0 for int or Guid.Empty
				// for Guid.
				if ( type.IsValueType )
					return Activator.CreateInstance( type );
				else
					return null;
			}

			Type oValueType = value.GetType();

			if ( type.IsAssignableFrom( oValueType ) )
				return value;

			///	Convert.ChangeType does not know how to convert an enum
			///	value from a type of Int32 or string.

			if ( type.IsEnum )
			{
				// Enum.Parse is case-sensitive here. An Int32 goes through its digits, e.g. 2
				// parses to the value 2 even if no member defines it. Other source types fall
				// through to Convert.ChangeType.
				if ( oValueType == typeof( Int32 ) || oValueType == typeof( string ) )
					return Enum.Parse( type, value.ToString(), false );
			}

			if ( type != typeof( string ) )
			{
				// For non-string targets, a TimeSpan is reduced to its Ticks as a long, e.g. one
				// second becomes 10000000, and is then converted.
				if ( oValueType == typeof( TimeSpan ) )
				{
					value = ((TimeSpan) value).Ticks;
					oValueType = value.GetType();
				}		
	
				if ( oValueType == typeof( DateTime ) )
				{
					// A DateTime becomes whole days since DateTime.MinValue as an int, so Ticks
					// worth two and a half days give 2. A TimeSpan has already become a long and
					// never reaches this step.
					value = new TimeSpan( ((DateTime) value).Ticks ).Days;
					oValueType = value.GetType();
				}
			}

			///	Convert.ChangeType does not know how to convert a Guid type from
			///	a string because there is no TypeConverter or static Parse method.

			if ( type == typeof( Guid ) )
				return new Guid( value.ToString() );

			///	Finally, call the real implementation of Convert.ChangeType.

			return Convert.ChangeType( value, type );
		}
	}
}
