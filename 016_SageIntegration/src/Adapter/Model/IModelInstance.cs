#region Using directives

using System;

#endregion

namespace Sage.Integration.Adapter.Model {
  /// <summary>
  /// An interface to provide metadata for individual data instance entries.
  /// </summary>
  public interface IModelInstance {
    /// <summary>
    /// Provides the parent model instance.
    /// </summary>
    /// <remarks>
    /// For example, for property objects this will provide the model instance that represents
    /// the parent object.
    /// </remarks>
    IModelInstance Parent { get; set; }

    /// <summary>
    /// The object associated with the instance.
    /// </summary>
    /// <remarks>An object that represents the instance of the data of the object.</remarks>
    object Payload { get; set; }

    /// <summary>
    /// Finalizes dynamically loaded feed entries.  
    /// </summary>
    /// <remarks>Used to load imediately or defer loading when navigation is used.</remarks>
    bool FinaliseContent();

    /// <summary>
    /// Returns the primary key
    /// </summary>
    object GetPrimaryKey(out bool handled);

    /// <summary>
    /// Returns the unique identifier
    /// </summary>
    Guid GetUniqueIdentifier(out bool handled);

    /// <summary>
    /// Populate a relationship
    /// </summary>
    /// <param name="name">The name of the relationship to populate.</param>
    /// <returns>Returns true if the relationship was populated successfully.</returns>
    bool PopulateRelationship(string name);

  }
}
