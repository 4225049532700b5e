#region Using directives


#endregion

namespace Sage.Integration.Adapter.Model {
  /// <summary>
  /// An interface that provides the ability to access sync state of resource kinds.
  /// </summary>
  public interface ISyncResourceKindProvider {
    /// <summary>
    /// Gets the sync state of the specified resource kind.
    /// </summary>
    /// <param name="resourceKind">The resource kind to get the state for.</param>
    ISyncResourceKind GetResourceKind(string resourceKind);
  }
}
