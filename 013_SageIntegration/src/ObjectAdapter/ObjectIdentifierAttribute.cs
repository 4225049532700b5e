/*
 * Marks a property as the object's primary key. It carries no data and may appear once per
 * property.
 */
using System;

namespace Sage.Integration.ObjectAdapter
{
  //
  // Summary:
  //   Marks the specific property as one being the primary key.
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
  public class ObjectIdentifierAttribute : Attribute
  {
    public ObjectIdentifierAttribute()
    {
    }
  };
};
