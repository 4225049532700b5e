/*
 * Defines the request and response model between the HTTP layer and the services behind it. A raw
 * IProtocolRequest reaches an IMessagingService or an IProtocolMessagingService, carrying its
 * verb, URI, user, browser, body stream and header access. Once configured, it becomes an
 * IRequest, which adds the media type, the serializer, the attached files and an IResponse. The
 * IResponse holds the outgoing feed, entry, XML or HTML, along with the status, diagnoses and
 * culture, and keeps its own IProtocolResponse for writing the status and headers directly.
 * IUserAuthentication checks credentials and reports an AuthenticationValidateResult, and
 * IProducerUserAuthentication supplies dataset passwords.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Net;
using System.Collections.Generic;

namespace Sage.Integration.Messaging.Model
{
  using Common.Syndication;

  /// <summary>
  /// Tells apart a body made of a whole feed from one made of a single feed entry.
  /// ServiceRequestTargetAttribute uses it for both the request and the response.
  /// </summary>
  public enum EnvelopeType
  {
    /// <summary>
    /// The zero value, so an EnvelopeType field that is never assigned reads as Feed.
    /// </summary>
    Feed,
    /// <summary>
    /// Has the value 1 by declaration order, so it must be chosen explicitly.
    /// </summary>
    FeedEntry
  }

  /// <summary>
  /// Describes the capabilties of the browser
  /// </summary>
  public interface IBrowserCapabilities
  {
    /// <summary>
    /// Classifies the client by the UserAgentType values declared below. Because Unknown is 0, an
    /// implementation that never sets a value reports Unknown.
    /// </summary>
    UserAgentType UserAgentType { get; }

    /// <summary>
    /// A plain string, kept separate from the UserAgents array on IRequest.
    /// </summary>
    string Product { get; }

    /// <summary>
    /// Exposes the System.Web HttpBrowserCapabilities object as it is, for any browser detail the
    /// two simpler members do not cover.
    /// </summary>
    System.Web.HttpBrowserCapabilities Capabilities { get; }
  }

  /// <summary>
  /// This is the entry point for inbound communications. 
  /// <remarks>
  /// To tell whether the request is a request for a resource (SDataService) or the protocol, the amount of path segments 
  /// in the path of the SDataUri are examined, it has been determined to be the protocol if the path contains only one
  /// segment, this segment being the contract name. Below is an example with a service named SalesOrderService:
  /// Request to the protocol: http://localhost:8015/SalesOrderService
  /// Request to an SDataService: http://localhost:8015/SalesOrderService/-/salesorder
  /// </remarks>
  /// </summary>
  public interface IMessagingService : Server.Model.IService, Server.Model.IServiceProvider
  {
    /// <summary>
    /// The request that needs to be processed.
    /// </summary>
    /// <param name="request">A protocol request containing details of the request</param>
    void Process(IProtocolRequest request);

    /// <summary>
    /// A request has been configured and is ready for processing.
    /// </summary>
    /// <param name="request">The request that needs to processed</param>
    void Process(IRequest request);

  }

  /// <summary>
  /// Used by the IMessagingService to get the password that the user used to connect to a dataset.
  /// For SDK/Corporate server this password will be the system account password.
  /// This password will be untampered in any way, it is not an encrypted password
  /// </summary>
  public interface IProducerUserAuthentication 
  {
    /// <summary>
    /// Get the password associated to the product and dataset.
    /// </summary>
    /// <param name="product">The name of the product eg. Platforms</param>
    /// <param name="companyDataset">The company dataset eg. SDK</param>
    string GetPassword(string product, string companyDataset);
  }
  
  ///
  /// Summary:
  ///   Processes the request from the client on the assumption that the request
  ///   is addressed to the protocol.
  public interface IProtocolMessagingService : Server.Model.IService, Server.Model.IServiceProvider
  {
    //
    // Summary:
    //   Process the protocol request.
    void Process(IProtocolRequest request);
  };

  //
  // Summary:
  //   This is the interface of the request object that 
  public interface IProtocolRequest
  {
    //
    // Summary:
    //   Get the HTTP verb associated with this request.
    RequestVerb Verb { get; }

    //
    // Summary:
    //   The URI of the request that is being processed.
    SDataUri Uri { get; }

    //
    // Summary:
    //   User and authentication for the request.
    IUserAuthentication User { get; }

    /// <summary>
    /// The same IBrowserCapabilities type that IRequest exposes, so browser details are available
    /// on the raw protocol request before it is configured into an IRequest.
    /// </summary>
    IBrowserCapabilities Browser { get; }

    //
    // Summary:
    //   Stream used to read the contents of the request, if there should be one.
    System.IO.Stream Stream { get; set; }

    /// <summary>
    /// The content type of the request.  This comes from the request Content-Type.
    /// </summary>
    MediaType ContentType { get; }

    //
    // Summary:
    //   Get the response for this request.
    IProtocolResponse Response { get; }

    //
    // Summary:
    //   Access to an HTTP request header.
    //
    // See also: 
    //   System.Net.HttpRequestHeader
    string GetKnownRequestHeader(System.Net.HttpRequestHeader index);

    //
    // Summary:
    //   Access to an HTTP request header.
    string GetUnknownRequestHeader(string name);
  };

  //
  // Summary:
  //   This interface is used to encapsulate the request for the protocol service.
  public interface IProtocolResponse
  {
    //
    // Summary:
    //   Get the stream that can be used to send contents to the process of the request.
    System.IO.Stream Stream { get; }

    /// <summary>
    /// Get or sets the status code.
    /// </summary>
    HttpStatusCode StatusCode { get; set; }

    /// <summary>
    /// Writes a header named by the System.Net HttpResponseHeader enum. The method below takes
    /// names outside that enum, mirroring the two header getters on IProtocolRequest.
    /// </summary>
    void SendKnownResponseHeader(System.Net.HttpResponseHeader index, string value);

    /// <summary>
    /// The header name is a free string, so the caller is responsible for its spelling.
    /// </summary>
    void SendUnknownResponseHeader(string name, string value);
  };

  /// <summary>
  /// Public infrastructure for the contract's structure. 
  /// </summary>
  /// <remarks>
  /// A request is made by a client software agent. The request is identified by the verb indicating the 
  /// action being requested, the URI of the resource for the action being requested, the authentication 
  /// credentials the agent is using to access the resource, and the source of the request. 
  /// A request can also carry a collection of parameters and their values.
  /// </remarks>
  public interface IRequest
  {
    /// <summary>
    /// Interface with the protocol.
    /// </summary>
    IMessagingService Messaging { get; }

    /// <summary>
    /// Determines the request's action.
    /// </summary>
    RequestVerb Verb { get; }

    /// <summary>
    /// The URI of the resource for the action being requested.
    /// </summary>
    SDataUri Uri { get; }

    /// <summary>
    /// The user and authentication.
    /// </summary>
    IUserAuthentication User { get; }

    /// <summary>
    /// Browser context.  
    /// </summary>
    IBrowserCapabilities Browser { get; }

    /// <summary>
    /// The userAgent(s) from the request.
    /// </summary>
    String[] UserAgents { get; }

    /// <summary>
    /// The stream.
    /// </summary>
    /// <remarks>
    /// The size of the content is determined by the content length header or 
    /// the chunked transfer encoding.
    /// </remarks>
    System.IO.Stream Stream { get; }

    /// <summary>
    /// The content type of the data.  The Body is serialized or deserialized according to this mediaType. The ContentType
    /// is used to determine the deserializer for the data.
    /// </summary>
    MediaType ContentType { get; }

    /// <summary>
    /// Serializer implementations for various media types.
    /// </summary>
    IMediaTypeSerializer Serializer { get; }

    /// <summary>
    /// List of files attached to the request.
    /// </summary>
    IList<AttachedFile> Files { get; }

    //
    // Summary:
    //   The protocol request.
    IProtocolRequest Protocol { get; }

    //
    // Summary:
    //   The response allows the service implementer to control the response sent back
    //   to the client. For example, you could send back entries that do not match the
    //   content type or alter the result if the request specification is supported.
    IResponse Response { get; }
  };

  /// <summary>
  /// The service generating a response notifies the client about the response with a numerical status code and associated status message.
  /// The response also contains headers and an optional body used to carry contents, typically having a
  /// body indicating the specific result of the request.
  /// </summary>
  public interface IResponse
  {
    /// <summary>
    /// The response's content type. 
    /// </summary>
    /// <remarks>
    /// The response body is serialized or deserialized according to this mediaType.
    /// </remarks>
    MediaType ContentType { get; set; }

    /// <summary>
    /// Serializer for the response's body. 
    /// </summary>
    /// <remarks>
    /// The body must be serializable or deserializable by this IMediaTypeSerializeProvider.
    /// </remarks>
    IMediaTypeSerializer Serializer { get; set; }

    /// <summary>
    /// Access to the body of the response.
    /// </summary>
    System.IO.Stream Stream { get; }

    /// <summary>
    /// The final response status code - a three member digit indicating the general class of response:
    /// 100-199   : Informational - Request received, continuing process.
    /// 200-299   : Success - The action was successfully received, understood and accepted.
    /// 300-399   : Redirection - Further action must be taken in order to complete the request.
    /// 400-499   : Client Error - The request contains bad syntax or cannot be fulfilled.
    /// 500-599   : Server Error - The server failed to fulfill an apparently valid request.
    /// Additional information in the standard HTTP/1.1 codes 
    /// in ftp://ds.internic.net/rfc/rfc2616.txt
    /// </summary>
    HttpStatusCode StatusCode { get; set; }

    /// <summary>
    /// Set the feed to received by client
    /// </summary>
    IFeed Feed { get; set; }


    /// <summary>
    /// The single-entry counterpart to Feed. Feed, FeedEntry, Xml and Html are alternative bodies a
    /// service can set, and this interface does not say which one is used when several are set.
    /// </summary>
    FeedEntry FeedEntry { get; set; }

    /// <summary>
    /// Typed as object, so any value can be assigned, and how it is written out is left to the
    /// implementation.
    /// </summary>
    object Xml { get; set; }

    /// <summary>
    /// Accepts a relative or full URL, the location of a stylesheet on the client.
    /// </summary>
    /// <example>
    /// //service?format=xml&amp;stylesheet=test.xsl
    /// </example>
    string XmlStyleSheet { get; set; }

    /// <summary>
    /// An HTML body held as a plain string.
    /// </summary>
    string Html { get; set; }

    /// <summary>
    /// Service tracking headers
    /// </summary>
    /// <remarks>
    /// Getting tracking information from the response is only necessary if the service does specific 
    /// tracing of requests itself. In most cases this is not necessary and should not be added to the
    /// response within a service implementation.
    /// </remarks>
    ITracking Tracking { get; set; }

    /// <summary>
    /// Diagnoses target id.
    /// </summary>
    /// <remarks>
    /// The messages are initially selected, if they exist, according to the cultuire requested by the client.
    /// The Response.Diagnoses on the server is the cultureinfo of the server request. Errors within the response
    /// may be overridden by the client.
    /// </remarks>
    Diagnoses Diagnoses { get; set; }

    /// <summary>
    /// List of files attached to the request.
    /// </summary>
    IList<AttachedFile> Files { get; }


    /// <summary>
    /// Gives a configured response access to the underlying protocol response, with its raw stream,
    /// status code and header methods. IRequest.Protocol gives the same access on the request side.
    /// </summary>
    IProtocolResponse Protocol { get; }

    //
    // Summary:
    //   Localization culture.
    System.Globalization.CultureInfo Culture { get; set; }

    //
    // Summary:
    //   Determine if the response is acceptable to the user.
    bool IsResponseAcceptable(MediaType mediaType);

    /// <summary>
    /// Sets the HTTP Response Status
    /// </summary>
    void SetStatusCode(HttpStatusCode statusCode, Diagnoses diagnoses);

  };

  //
  // Summary:
  //   Get the authentication for the specified request.
  public interface IUserAuthentication
  {
    //
    // Summary:
    //   The username that is supplied in the request credentials.
    string Username { get; }

    //
    // Summary:
    //   The IP domain of the sender.
    string Domain { get; }

    //
    // Summary:
    //   The domain assigned by the server.
    string Opaque { get; }

    //
    // Summary:
    //   Validate a message again the IP for this particular request.
    //
    // Returns:
    //   Returns why the request passed or failed.
    AuthenticationValidateResult Validate(string hash);

    //
    // Summary:
    //   Allow the service to generate it's own response for an unauthorized attempt.
    void RespondUnauthorized(AuthenticationValidateResult reason, string domain, string opaque, string message);

  };

  /// <summary>
  /// A broad kind of client. The explicit numbers fix the values 0, 1 and 2 whatever order the
  /// members appear in.
  /// </summary>
  public enum UserAgentType
  {
    /// <summary>
    /// Also the value of an unset UserAgentType field.
    /// </summary>
    Unknown = 0,

    Browser = 1,

    Application = 2,

    Xml = 3,

    Mobile = 4,
  };

  //
  // Summary:
  //   Enum with the results of testing cipher.
  public enum AuthenticationValidateResult
  {
    //
    // Summary:
    //   The hash matches the one encoded on the server.
    Passed,

    //
    // Summary:
    //   Another name for Passed.
    Valid = Passed,

    //
    // Summary:
    //   The nonce has expired. 
    Stale,

    //
    // Summary:
    //   Missing response (after challenge) has not been specified.
    UserNotSpecified,

    //
    // Summary:
    //   The user does not exist in the membership list.
    UserNotFound,

    //
    // Summary:
    //   The password computed does not match the one in the service.
    PasswordMismatch,

    //
    // Summary:
    //   Another name for PasswordMismatch.
    Invalid = PasswordMismatch,
  };
};
