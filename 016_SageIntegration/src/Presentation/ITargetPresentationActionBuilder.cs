#region Using directives

using Sage.Common.Actions;
using System.Reflection.Emit;

#endregion

namespace Sage.Integration.Presentation {
  /// <summary>
  /// This interface allows us the present the builder with an element that can discriminate
  /// between platform targets.
  /// </summary>
  public interface ITargetPresentationActionBuilder : ITargetExpressionBuilder {

    /// <summary>
    /// Initiates an action processing stage into the emitted code.
    /// </summary>
    /// <param name="local">A builder corresponding to the local variable that holds the current instance being
    /// operated on in this code.</param>
    /// <param name="action">The presentation action the directive allows operation with.</param>
    void BeginRender(LocalBuilder local, PresentationAction action);

    /// <summary>
    /// Causes the current instance to be rendered to the output stream.
    /// </summary>
    /// <param name="local">A builder corresponding to the local variable that holds the current instance being
    /// operated on in this code.</param>
    /// <param name="action">The presentation action the directive allows operation with.</param>
    void Render(LocalBuilder local, PresentationAction action);

    /// <summary>
    /// Closes an action processing stage into the emitted code.
    /// </summary>
    /// <param name="local">A builder corresponding to the local variable that holds the current instance being
    /// operated on in this code.</param>
    /// <param name="action">The presentation action the directive allows operation with.</param>
    void EndRender(LocalBuilder local, PresentationAction action);

  }
}
