#region Using directives


#endregion

namespace Sage.Integration.Adapter.Model {
  /// <summary>
  /// Provides an interface to intercept the <see cref="HttpProvider"/> verb processing to identify
  /// specific actions for the specific resource.
  /// </summary>
  public interface IVerbHandler {

    /// <summary>
    /// This verb is called if the adapter is capable of supporting DataPost services.
    /// </summary>
    /// <remarks>If the implementation has not handled the verb, it should return a false.</remarks>
    bool Post();

    /// <summary>
    /// This verb is called if the adapter is capable of supporting DataQuery services.
    /// </summary>
    /// <remarks>If the implementation has not handled the verb, it should return a false.</remarks>
    bool Get();

    /// <summary>
    /// This verb is called if the adapter is capable of supporting DataUpdate services.
    /// </summary>
    /// <remarks>If the implementation has not handled the verb, it should return a false.</remarks>
    bool Put();
    
    /// <summary>
    /// This verb is called if the adapter is capable of supporting DataRemove services.
    /// </summary>
    /// <remarks>If the implementation has not handled the verb, it should return a false.</remarks>
    bool Delete();
  }
}
