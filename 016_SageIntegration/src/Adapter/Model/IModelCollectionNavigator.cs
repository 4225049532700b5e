#region Using directives

using Sage.Common.Expressions;

#endregion

namespace Sage.Integration.Adapter.Model {
  /// <summary>
  /// Implements the interface that allows additional navigation
  /// functionality for the model.
  /// </summary>
  /// <remarks>
  /// This interface is an optional interface that can be implemented by adapter instances
  /// if collection instances wish to provide navigation capability.
  /// 
  /// If a collection provides this interface then the adapter can navigate to any item that 
  /// the collection can provide via key otherwise no navigation beyond the end of the collection
  /// is supported (even if the underlying model object might evntually supply such collections via 
  /// the navigation parameter).
  /// </remarks>
  public interface IModelCollectionNavigator {

    /// <summary>
    /// Load the specified collection item.
    /// </summary>
    /// <remarks>
    /// An implementation of this method should attempt to locate the collection item that is 
    /// qualified by the specified expression and if it can be found then ensure that the
    /// instance represents the qualified item.
    /// </remarks>
    /// <param name="instance">The collection instance associated with the navigator.</param>
    /// <param name="expression">The expression that qualifies the different items.</param>
    /// <param name="handled">Wether or not the navigation was handled or not.</param>
    IModelInstance GetItem(IModelInstance instance, IExpression expression, out bool handled);

    /// <summary>
    /// Apply a named filter
    /// </summary>
    /// <param name="expression">The expression that represents the filter.</param>
    /// <param name="handled">Wether or not the filter was handled or not.</param>
    /// <returns>Returns the filtered version of the current instance or null if the filter is not recognized.</returns>
    IModelInstance ApplyFilter(IExpression expression, out bool handled);
  }
}
