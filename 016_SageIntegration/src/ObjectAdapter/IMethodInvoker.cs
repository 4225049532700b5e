#region Using directives

using Sage.Common.Syndication;

#endregion

namespace Sage.Integration.ObjectAdapter {
  /// <summary>
  /// Implements an interface that allows the instance to expect method invokation.
  /// </summary>
  public interface IMethodInvoker {

    /// <summary>
    /// Invokes the method.
    /// </summary>
    object Invoke(IRequestContext context);
  }
}
