#region Using directives

using System.IO;

using Sage.Common.Syndication;

#endregion

namespace Sage.Integration.ObjectAdapter {
  /// <summary>
  /// Allows the aggregator of feed instances to perform conversion operations.
  /// </summary>
  public interface IFeedOperations {

    /// <summary>
    /// Loads a feed entry with the specified object instance.
    /// </summary>
    FeedEntry CreateFeedEntry(IRequestContext context, object instance);

    /// <summary>
    /// Creates a feed with the specified object instance.
    /// </summary>
    IFeed CreateFeed(IRequestContext context, object instance);

    /// <summary>
    /// Returns the unique identifier of the object.
    /// </summary>
    object GetObjectIdentifier(IRequestContext context, object instance, FeedEntry feedEntry);

    /// <summary>
    /// This method is called to parse the contents of the specified stream into a feed entry.
    /// </summary>
    void LoadFeedEntryFromStream(IFeedSerializer serializer, FeedEntry feedEntry, Stream stream);

    /// <summary>
    /// Creates a new instance from a feeds instance.
    /// </summary>
    /// <param name="context">The request context.</param>
    /// <param name="feedEntry">The populated feed entry to convert into an object instance.</param>
    object CreateObject(IRequestContext context, FeedEntry feedEntry);
  }
}
