#region Using directives

using Sage.Common.Syndication;

#endregion

namespace Sage.Integration.Adapter.Model {
  /// <summary>
  /// Implements an interface that provides the ability to support the Sync feed provider URI.
  /// </summary>
  public interface ISyncSourceProvider {
    /// <summary>
    /// Implements the actual creation of the feed provider.
    /// </summary>
    /// <param name="digest">The digest to be used to retrieve the feed.</param>
    IFeed GetSource(Digest digest);
  }
}
