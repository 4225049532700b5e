/*
 * Defines the service lifecycle contract. Each IService is started with arguments and can be
 * stopped, paused and continued. It sits in an IServiceSite host and, like the site, can hand out
 * other services by Type through IServiceProvider.
 */
using System;

namespace Sage.Integration.Server.Model
{
  //
  // Summary:
  //   This interface provides access to the underlying service capabilities.
  public interface IServiceProvider
  {
    //
    // Summary:
    //   Get a service.
    IService GetService(System.Type serviceType);
  };

  //
  // Summary:
  //   A service encapsulates the API for dealing with services.
  public interface IService : IServiceProvider
  {
    //
    // Summary:
    //   Get or set the host container.
    IServiceSite Site { get; set; }

    System.Type ServiceType { get; }

    void Start(string[] args);

    void Stop();

    void Pause();

    //
    // Summary:
    //   Restart the service. At the moment only Start or Stop is called.
    void Continue();
  }

  //
  // Summary:
  //   The interface that connects the service with the underlying framework.
  public interface IServiceSite : IServiceProvider
  {
    /// <summary>
    /// Points back from the host to the service it contains.
    /// </summary>
    IService Service { get; }
  }

}
