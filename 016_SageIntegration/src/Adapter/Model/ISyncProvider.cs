using Sage.Common.Syndication;

namespace Sage.Integration.Adapter.Model {
  /// <summary>
  /// Implements an interface that proivides the ability to subscribe to synchronization events.
  /// </summary>
  public interface ISyncProvider {

    /// <summary>
    /// Allows the sync provider to access the adapter context.
    /// </summary>
    ModelAdapter.ModelContext Context { get;  }
    
    /// <summary>
    /// Returns a provider that supports synchronization features for resources.
    /// </summary>

    ISyncResourceProvider GetResourceProvider();
    
    /// <summary>
    /// Returns a provider that supports synchronization features for resource kind.
    /// </summary>
    ISyncResourceKindProvider GetResourceKindProvider();
   
    /// <summary>
    /// Returns a provider that supports the retrieval of digests.
    /// </summary>
    ISyncDigestProvider GetDigestProvider() ;

    /// <summary>
    /// Returns a provider that supports the retreival of update feeds.
    /// </summary>
    ISyncSourceProvider GetSourceProvider();

    /// <summary>
    /// Returns a provider that supports the submission of update feeds.
    /// </summary>
    ISyncTargetProvider GetTargetProvider();
  }
}
