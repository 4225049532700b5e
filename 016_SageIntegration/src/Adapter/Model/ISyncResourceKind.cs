#region Using directives

using System;

#endregion

namespace Sage.Integration.Adapter.Model {

  /// <summary>
  /// An interface that exposes the state attributes of a sync resource kind.
  /// </summary>
  public interface ISyncResourceKind {

    /// <summary>
    /// The tick of the resource kind.
    /// </summary>
    /// <remarks>
    /// A tick is a per-resource version number, which is persisted by receding endpoints.
    /// </remarks>
    int Tick { get; set; }

    /// <summary>
    /// The time stamp of the resource kind.
    /// </summary>
    DateTime Stamp { get; set; }
  }
}
