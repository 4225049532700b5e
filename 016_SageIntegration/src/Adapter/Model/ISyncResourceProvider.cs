#region Using directives

using System;
using System.Collections.Generic;
using Sage.Common.Syndication;

#endregion

namespace Sage.Integration.Adapter.Model {

  /// <summary>
  /// An interface that privides the ability to access sync state of resources.
  /// </summary>
  public interface ISyncResourceProvider {
    /// <summary>
    /// Gets a sync resource from a model instance.
    /// </summary>
    /// <param name="instance">The instance to get the resource for.</param>
    ISyncResource GetResource(IModelInstance instance);

    /// <summary>
    /// Updates a sync resource.
    /// </summary>
    /// <param name="resource">The resource to be updated.</param>
    void SetResource(ISyncResource resource);

    /// <summary>
    /// Gets a sync resource from a unique identifier.
    /// </summary>
    /// <param name="uuid">The unique identifier of the resource.</param>
    ISyncResource GetResource(Guid uuid);

    /// <summary>
    /// Gets a sync resource that has been modified since a certain point in time.
    /// </summary>
    /// <param name="from">The time to start logging from.</param>
    IEnumerable<ISyncResource> GetModifiedSince(DateTime from);

    /// <summary>
    /// Gets a sync resource that has been deleted since a certain point in time.
    /// </summary>
    /// <param name="from">The time to start logging from.</param>
    IEnumerable<ISyncResource> GetDeletedSince(DateTime from);

    /// <summary>
    /// Retrieves a list of resources within the specified specified end point that
    /// have been modified since the specified tick.
    /// </summary>
    /// <param name="endPoint">The endpoint to search the resources within.</param>
    /// <param name="tick">The tick used to select resources.</param>
    FeedEntry[] GetModifiedSince(string endPoint, int tick);

    /// <summary>
    /// Retrieves a list of resources within the specified specified end point that
    /// have been deleted since the specified tick.
    /// </summary>
    /// <param name="endPoint">The endpoint to search the resources within.</param>
    /// <param name="tick">The tick used to select resources.</param>
    FeedEntry[] GetDeletedSince(string endPoint, int tick);
  }
}
