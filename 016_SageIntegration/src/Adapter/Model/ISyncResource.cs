#region Using directives

using System;

#endregion

namespace Sage.Integration.Adapter.Model {

  /// <summary>
  /// An interface that exposes the state attributes of a sync resource.
  /// </summary>
  public interface ISyncResource {
    /// <summary>
    /// The human readable identifier associated with the resource.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// The unique identifer associated with the resource.
    /// </summary>
    Guid UUID { get; }

    /// <summary>
    /// The logical endpoint of the resource.
    /// </summary>
    /// <remarks>
    /// An endpoint is a machine readable value that indentifies a logical set of data.  There can be
    /// multiple endpoints within the system, and for each endpoint there may be multiple resource kinds.
    /// </remarks>
    /// <remarks>
    /// Typically each message endpoint will have a value for this property to segregate the resources
    /// from one endpoint to the next. 
    /// </remarks>
    string EndPoint { get; set; }

    /// <summary>
    /// The tick of the resource.
    /// </summary>
    /// <remarks>
    /// A tick is a per-resource version number, which is persisted by receding endpoints.
    /// </remarks>
    int Tick { get; set; }

    /// <summary>
    /// The time stamp of the resource.
    /// </summary>
    DateTime Stamp { get; set; }
  }
}
