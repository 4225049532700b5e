#region Using directives

using Sage.Common.Syndication;

#endregion

namespace Sage.Integration.ObjectAdapter {
  /// <summary>
  /// An interface that provides updating by links.
  /// </summary>
  public interface IUpdateLinks {
    /// <summary>
    /// Updates an objects links with the specified array.
    /// </summary>
    void UpdateLinks(object instance, string[] links);
  }
}
