#region Using directives

using Sage.Integration.Messaging.Model;

#endregion

namespace Sage.Integration.Messaging {
  /// <summary>
  /// Implements an interface that processes requests asynchronously.
  /// </summary>
  public interface IAsyncWorker {

    /// <summary>
    /// Processes the specified request.
    /// </summary>
    /// <param name="request">The request to be processed.</param>
    void Process(IRequest request);
  }
}
