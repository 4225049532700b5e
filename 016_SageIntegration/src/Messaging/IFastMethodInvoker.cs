#region Using directives

using Sage.Integration.Messaging.Model;

#endregion

namespace Sage.Integration.Messaging {
  /// <summary>
  /// Implements an interface that invokes a method on a target for a request.
  /// </summary>
  public interface IFastMethodInvoker {

    /// <summary>
    /// Invokes the method on the specified target.
    /// </summary>
    /// <param name="target">The object the method is invoked on.</param>
    /// <param name="request">The request being processed.</param>
    void Invoke(object target, IRequest request);
  }
}
