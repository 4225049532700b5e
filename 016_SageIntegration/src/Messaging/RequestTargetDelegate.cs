#region Using directives

using Sage.Integration.Messaging.Model;

#endregion

namespace Sage.Integration.Messaging {
  /// <summary>
  /// Represents a method that is the target of a request.
  /// </summary>
  /// <param name="request">The request being processed.</param>
  public delegate void RequestTargetDelegate(IRequest request);
}
