#region Using directives

using Sage.Integration.Messaging;
using Sage.Common.Syndication;

#endregion

namespace Sage.Integration.ObjectAdapter {
  /// <summary>
  /// This interface allows an implementer to respond to API change requests.
  /// </summary>
  public interface IDynamicRequestProcessor {

    /// <summary>
    /// Called when the adapter has been requested resource members of a specified path.
    /// </summary>
    /// <remarks>The properties identified by the GetProperties method would be processed
    /// by this method in order to find and identify the specified object. Note that path specification
    /// here does not match any given unique identifier of the object, if necessary the path segments will
    /// need to be concatenated to produce a full identifier.</remarks>
    object GetObjectFromPath(IRequestContext context, string[] path, string[] predicates);

    /// <summary>
    /// Called when the adapter has been requested to add an object.
    /// </summary>
    /// <param name="context">The adapter context for the current request.</param>
    /// <param name="instance">A parsed representation of the object instance that is to
    /// be added.</param>
    object AddObject(IRequestContext context, object instance);

    /// <summary>
    /// Called when the adapter has been requested to update an object.
    /// </summary>
    /// <param name="context">The adapter context for the current request.</param>
    /// <param name="instance">A parsed representation of the object instance that is to
    /// be updated.</param>
    object UpdateObject(IRequestContext context, object instance);

    /// <summary>
    /// Called when the adapter has been requested to remove an object.
    /// </summary>
    /// <param name="context">The adapter context for the current request.</param>
    /// <param name="instance">The instance to be removed.</param>
    void RemoveObject(IRequestContext context, object instance);

  }
}
