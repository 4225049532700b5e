#region Using directives


#endregion

namespace Sage.Integration.Adapter.Model {
  /// <summary>
  /// An interface that provides the ability to identify an instance from
  /// its associated payload.
  /// </summary>
  /// <remarks>
  /// For example, suppose we wanted to perform a DELETE operation but had no associated
  /// instance, all that we would have the object being deleted. This is the use case of
  /// this interface.
  /// </remarks>
  public interface IDetachedPayload {
    /// <summary>
    /// The object associated with the instance.
    /// </summary>
    /// <remarks>See the remarks of the <see cref="IDetachedPayload"/> interface.</remarks>
    object Payload { get; }
  }
}
