#region Using directives

using Sage.Common.Syndication;

#endregion

namespace Sage.Integration.Adapter.Model {

  /// <summary>
  /// An interface that provides the ability to respond to a client post a feed.
  /// </summary>
  public interface ISyncTargetProvider {
    /// <summary>
    /// Accepts a post of a feed from the client.
    /// </summary>
    /// <param name="feed">The feed that has been posted by the client.</param>
    void PostTarget(IFeed feed);
  }
}
