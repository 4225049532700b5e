/*
 * Lets an adapter service declare capability flags. Default, the zero value, declares none.
 */
using System;

namespace Sage.Integration.Adapter.Model
{
  //
  // Summary:
  //   Capabilities that an adapter can declare.
  [Flags]
  public enum AdapterCapabilities
  {
    Default = 0,

    /// <summary>
    /// A flag bit that can be combined with others by bitwise OR.
    /// </summary>
    ReloadNotSupported = 1,

    /// <summary>
    /// The adapter can be reloaded while the server runs.
    /// </summary>
    SupportsDynamicReloading = 2,
  };

  //
  // Summary:
  //   A service that acts as an adapter.
  public interface IAdapter : Server.Model.IService, Server.Model.IServiceProvider
  {
    AdapterCapabilities Capabilities { get; }
  };
}
