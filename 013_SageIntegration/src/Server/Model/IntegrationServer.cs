/*
 * Describes the server as a service with a plain port and an SSL port, each enabled separately,
 * plus methods for registering server paths. A pair of registration proxy interfaces lets a client
 * side start, stop, pause and continue registration, and be called back when a path is registered.
 */
using System;

namespace Sage.Integration.Server.Model
{
  //
  // Summary:
  //   The interface that describes the server. 
  public interface IIntegrationServer :
    IService
  {
    //
    // Summary:
    //    SData server standard port.
    int Port { get; }

    //
    // Summary:
    //   Enables standard port?
    bool EnableStandardPort { get; }

    //
    // Summary:
    //   SData https port.
    int SSLPort { get; }

    //
    // Summary:
    //   Enables SSL port?
    bool EnableSSLPort { get; }

    //
    // Summary:
    //   The server.
    string Server { get; }

    //
    // Summary:
    //   Refreshes the DNS registration with the central server.
    void RefreshServerRegistrations();

    //
    // Summary:
    //   Registers a server at the given path.
    void RegisterServer(string path, bool requiresHandshake);

  };

  //
  // Summary:
  //   The client uses the proxy
  public interface IServerRegistrationProxyHost
  {
    /// <summary>
    /// The callback through which the proxy reports a registered path to its host.
    /// </summary>
    void OnRegisterServer(string path);
  };

  //
  // Summary:
  //   Used for a different proxy on the client to the server.
  public interface IServerRegistrationProxy
  {
    IServerRegistrationProxyHost Host { get; set; }

    void Start(System.Uri path, string[] args);

    void Stop();

    void Pause();

    void Continue();
  }
}
