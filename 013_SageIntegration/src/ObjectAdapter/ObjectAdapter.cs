/*
 * Defines the contracts through which the server reaches an adapter's business objects. An
 * IInstanceManager resolves the object a request addresses and adds, updates or removes objects.
 * Adapter objects implement IObjectOperations or ICollectionOperations to answer lookups and
 * changes along a path of ids. Every call carries an IRequestContext, which links back to the
 * manager, the request and any parent context, and holds the root and current instances and a
 * record of processed objects. IRequestHandler lets other code take over a whole request and
 * report whether it handled it.
 */
using System;

namespace Sage.Integration.ObjectAdapter
{
  using System.Xml;
  using System.Xml.Schema;

  //
  // Summary:
  //   An adapter can implement this interface to work with a collection
  //   of objects.
  public interface ICollectionOperations
  {
    //
    // Summary:
    //   The item is being retrieved.
    //
    // Returns:
    //   Returns an instance matching the item.
    object GetItem(IRequestContext context, string item);

    //
    // Summary:
    //   The item is being created.
    //
    // Returns:
    //   Returns an instance matching the item.
    object CreateItem(IRequestContext context);

    //
    // Summary:
    //   Add an item to the last object in the hierarcy.
    //
    // Returns:
    //   Returns the instance being added to the collection.
    object AddItem(IRequestContext context, object instance);
    //
    // Summary:
    //   Update an item to the last object in the hierarcy.
    //
    // Returns:
    //   Returns the instance being added to the collection.
    object UpdateItem(IRequestContext context, object instance);

    //
    // Summary:
    //   Remove an item from the specified collection.
    void RemoveItem(IRequestContext context, object instance);
  };

  /// <summary>
  /// Unlike ICollectionOperations, which works one item string at a time, this lookup takes the
  /// full array of ids and any predicates in a single call.
  /// </summary>
  public interface IObjectOperations
  {
    //
    // Summary:
    //   get an object given the hierarchical structure.
    //
    // Parameters:
    //   path: 
    //    Should contain the stack of ids for the components requested in a hierarchical
    //    manner. For example, a customer is retrieved by index. Orders belong to customers,
    //    the order can be retrieved by specifying [customer id, order id]. A more complex 
    //    example would be a photo that belongs to an 'ad hoc' item, that belongs to a 
    //    salesorder line, that belongs to a salesorder, which belongs to a customer. 
    //    The entity can be retrieved by [customerid, salesorderid, salesorderline, 
    //    itemid and photoid].
    //
    // Returns:
    //   Returns a reference to the object.
    object GetObjectFromPath(IRequestContext context, string[] path, string[] predicates);

    //
    // Summary:
    //   Map the object to an unique key given it's SData path.
    // 
    // Parameters:
    //   instance: 
    //     Must map to the object identifier property.
    object GetObjectIdentifier(IRequestContext context, object instance);

    //
    // Summary:
    //   Create an instance of an object.
    object CreateObject(IRequestContext context);

    //
    // Summary:
    //   Add an object to an existing resource.
    //
    // Returns:
    //   Returns the instance being added to the collection.
    object AddObject(IRequestContext context, object instance);

    //
    // Summary:
    //   Update an object to an existing resource.
    //
    // Returns:
    //   Returns the instance being updated.
    object UpdateObject(IRequestContext context, object instance);

    //
    // Summary:
    //   Remove an item from the specified collection.
    void RemoveObject(IRequestContext context, object instance);
  };

  /// <summary>
  /// Lets an object report the Type used for its feed and the Type used for each feed entry.
  /// </summary>
  public interface IFeedTypeDiscovery
  {
    Type FeedType { get; }
    Type FeedEntryType { get; }
  };

  //
  // Summary:
  //   The basic interface that defines the object manager.
  public interface IInstanceManager
  {
    //
    // Summary:
    //   Get the adapter using the specified hierarchy of components.
    //
    // Returns:
    //   Returns an object.
    ObjectDetails GetObjectFromPath(IRequestContext context);

    //
    // Summary:
    //   Get the base object for the given request.
    ObjectDetails GetRootInstance(Messaging.Model.IRequest request);

    //
    // Summary:
    //   Get the schema for a particular request. It will try ther RequestTarget and
    //   if it fails, then try reflection.
    //
    // Returns:
    //   Returns a schema set
    XmlSchemaSet GetSchema(IRequestContext context, ref XmlQualifiedName name);

    //
    // Summary:
    //   Add an item to the last object in the hierarcy.
    //
    // Returns:
    //   Returns the instance being added to the collection.
    object AddObject(IRequestContext context, object instance);

    //
    // Summary:
    //   Update an item to the last object in the hierarcy.
    //
    // Returns:
    //   Returns the instance being added to the collection.
    object UpdateObject(IRequestContext context, object instance);

    //
    // Summary:
    //   Remove an item from the specified collection.
    void RemoveObject(IRequestContext context, object instance);

    /// <summary>
    /// The only member here that takes a bare request instead of an IRequestContext.
    /// </summary>
    void ProcessRequest(Messaging.Model.IRequest request);
  };

  /// <summary>
  /// Per-request state shared by every call into the manager and into the adapter objects. Contexts
  /// can nest through ParentContext.
  /// </summary>
  public interface IRequestContext
  {
    /// <summary>
    /// Lets any code holding a context call back into the manager, for example to add or remove
    /// objects.
    /// </summary>
    IInstanceManager InstanceManager { get; }

    Messaging.Model.IRequest Request { get; }

    Common.Syndication.SDataSystemUri Uri { get; }

    /// <summary>
    /// Links to the enclosing context, forming a chain that code can walk outward.
    /// </summary>
    IRequestContext ParentContext { get; }

    object RootInstance { get; }

    object Instance { get; }

    /// <summary>
    /// Keys and values are both untyped objects, and which entries are stored is left to the
    /// implementation.
    /// </summary>
    System.Collections.Generic.IDictionary<object, object> Processed { get; }

    /// <summary>
    /// Resolves a single path string, unlike IObjectOperations.GetObjectFromPath, which takes the
    /// path already split into ids and predicates.
    /// </summary>
    object GetObjectFromPath(string path);

    /// <summary>
    /// Looks up a named request argument and returns it as a string.
    /// </summary>
    string GetArgument(string name);

    /// <summary>
    /// The caller names the target Type, and the context decides how the request contents become an
    /// object of that type.
    /// </summary>
    object GetRequestContents(Type type);

    /// <summary>
    /// Copies a feed entry onto the given instance and returns a T, so callers keep working with
    /// their own type.
    /// </summary>
    T CopyFeedEntry<T>(Common.Syndication.FeedEntry feedEntry, T instance);

    /// <summary>
    /// The feed-level counterpart of CopyFeedEntry.
    /// </summary>
    T CopyFeed<T>(Common.Syndication.IFeed feed, T instance);
  };

  //
  // Summary:
  //   This interface is used to register handlers for specific content types. You'll
  //   need to register or unregister it yourself.
  public interface IRequestHandler
  {
    //
    // Returns:
    //   Returns true if it processed the request.
    bool Process(Messaging.Model.IRequest request);
  };
};
