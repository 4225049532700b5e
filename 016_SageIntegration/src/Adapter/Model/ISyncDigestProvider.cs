#region Using directives

using Sage.Common.Syndication;

#endregion

namespace Sage.Integration.Adapter.Model {
  /// <summary>
  /// An interface that allows event handlers to handle the
  /// detection of stale resources during a sync mode.
  /// </summary>
  public interface ISyncDigestProvider {
    /// <summary>
    /// Returns an array of freshness values for the endpoint.
    /// </summary>
    /// <param name="resourceKind">The resource kind to get the digest for.</param>
    Digest GetDigest(string resourceKind);

    /// <summary>
    /// Updates the digest entry with stale data. 
    /// </summary>
    /// <param name="resourceKind">The resource kind of the digest to be updated.</param>
    /// <param name="state">The state of the entry to be updated.</param>
    void UpdateDigestEntry(string resourceKind, SyncState state);
  }
}
