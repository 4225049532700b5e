/*
 * Pairs an object with a Type, so that callers such as the IInstanceManager lookups that return it
 * carry both the resolved instance and the type it should be treated as. The one-argument
 * constructor reads the type from the instance itself, so it needs a non-null instance. Equality
 * and hashing both go through the stored instance.
 */
using System;

namespace Sage.Integration.ObjectAdapter
{
  //
  // Summary:
  //   Holds an object instance together with the type associated with it.
  public class ObjectDetails
  {
    /// <summary>
    /// GetHashCode and ToString call through this field, so both need it to be non-null.
    /// </summary>
    private object _oInstance;
    private System.Type _oType;

    //
    // Summary:
    //   Create information about the object.
    //
    // Parameters:
    //   instance: 
    //     The instance of an object.

    public ObjectDetails(object instance)
      : this(instance, instance.GetType())
    {
    }

    //
    // Summary:
    //   Create information about the object.
    //
    // Parameters:
    //   instance: 
    //     The instance of an object.
    //
    //   type: 
    //     A Type to associate with this instance.

    public ObjectDetails(object instance, Type type)
    {
      _oInstance = instance;
      _oType = type;
    }

    public object Instance
    {
      get { return _oInstance; }
    }

    public Type Type
    {
      get { return _oType; }
    }

    //
    // Summary:
    //   Provides the hash calculation.
    //
    // Returns:
    //   Returns a 32bit hash value.
    public override int GetHashCode()
    {
      // Uses only the instance, so details that compare equal always share a hash. The same
      // instance held with two different types also shares a hash but compares unequal.
      return _oInstance.GetHashCode();
    }

    //
    // Summary:
    //   Provides a comparison function.
    //
    // Returns:
    //   Returns true if both the instance and the type match.
    public override bool Equals(object obj)
    {
      ObjectDetails od = obj as ObjectDetails;
      if (od == null) return false;
      // Both comparisons are by reference. Two details are equal only when they hold the very same
      // instance and the same Type object, not merely Equals-equal values.
      return od._oInstance == _oInstance && (Object)od._oType == (Object)_oType;
    }

    //
    // Summary:
    //   The string representation.
    //
    // Returns:
    //   Returns a string.
    public override string ToString()
    {
      return _oInstance.ToString();
    }
  };
};
