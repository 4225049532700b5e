#region Using directives


#endregion

namespace Sage.Integration.Adapter.Model {
  /// <summary>
  /// Provides ability to navigate to any object.
  /// </summary>
  public interface IModelNavigator {

    /// <summary>
    /// Attempts to find the specified object via navigation from the specified instance.
    /// </summary>
    /// <param name="instance">The instance of navigation start.</param>
    /// <param name="path">The path of the object to find.</param>
    /// <param name="handled">Whether or not the navigation was handled or not.</param>
    /// <returns>If the navigation could be performed the returns the model instance corresponding
    /// to that object and sets the handled property to true, otherwise returns null and the default
    /// navigation is performed.</returns>
    /// <remarks>Allows the model to be navigated in a variety of ways.</remarks> 
    IModelInstance GetObjectFromPath(IModelInstance instance, string path, out bool handled);
  }
}
