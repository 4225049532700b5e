/*
 * Runs a request entirely in process: the object is its own request, response and protocol
 * response, and keeps every response value in fields instead of sending it anywhere. A
 * CreateRequest overload builds it from an existing request by taking that request's messaging
 * service and protocol request and pairing them with a new URI. The generic overload also puts a
 * JSON form of an entry in the request stream. Handlers then read and write response state through
 * the explicit IResponse and IProtocolResponse members, which share the same status and stream
 * fields.
 */
#region Using directives

using Sage.Common.Syndication;
using Sage.Integration.Messaging.Model;

using HttpStatusCode = System.Net.HttpStatusCode;
using HttpResponseHeader = System.Net.HttpResponseHeader;

#endregion

namespace Sage.Integration.Messaging {
  /// <summary>
  /// Implements an internal only request.
  /// </summary>

  public class LocalRequest : Request, IRequest, IResponse, IProtocolResponse {

    #region Fields

    IMediaTypeSerializer _oResponseSerializer;
    System.IO.Stream _oResponseStream;
    IFeed _oResponseFeed;
    FeedEntry _oResponseFeedEntry;
    object _oResponseXml;
    Diagnoses _oResponseDiagnoses;
    string _strResponseXmlStyleSheet;
    string _oResponseHtml;
    ITracking _oResponseTracking;
    HttpStatusCode _eStatusCode;
    #endregion

    #region Constructors
    /// <summary>
    /// Creates a new instance of <see cref="LocalRequest"/>.
    /// </summary>
    public LocalRequest() {
      
    }

    /// <summary>
    /// Base initialisation runs first, then the response fields are set. The status starts as OK,
    /// so a handler that never sets one leaves a 200 result.
    /// </summary>
    internal void Initialise(SDataUri uri, IMessagingService messaging, IProtocolRequest request, IMediaTypeSerializer responseSerializer, System.IO.Stream responseStream)
     {
      base.Initialise(messaging, request, uri);

      _oResponseSerializer = responseSerializer;
      _oResponseStream = responseStream;

      _eStatusCode = HttpStatusCode.OK;
    }

    #endregion
    #region Public Members

    /// <summary>
    /// Create a new request
    /// </summary>
    public static LocalRequest CreateRequest(SDataUri uri, IRequest request) {
      // No response serializer or stream is given, so both response stream properties return null;
      // only the serializer can be supplied later, through IResponse.Serializer.
      return CreateRequest(uri, request, null, null);
    }

    /// <summary>
    /// Create a new request
    /// </summary>
    public static LocalRequest CreateRequest<T>(T entry, SDataUri uri, IRequest request)
      where T:FeedEntry, new() {

      LocalRequest oRequest = CreateRequest(uri, request, null, null);

      // The entry is written as JSON into a fresh memory stream, passing the URI's inclusion tree
      // to the serializer.
      FeedSerializer oSerializer = new FeedSerializer(MediaType.Json);
      oRequest.Stream = new System.IO.MemoryStream();
      oSerializer.SaveToStream(entry, oRequest.Stream, null, uri.InclusionTree);
      // Rewinds to the start; without this, a reader of the request stream would begin at the end
      // of the written data and read nothing.
      oRequest.Stream.Seek(0, System.IO.SeekOrigin.Begin);

      return oRequest;
    }

    /// <summary>
    /// Create a new request
    /// </summary>
    public static LocalRequest CreateRequest(SDataUri uri, IRequest request, IMediaTypeSerializer responseSerializer, System.IO.Stream responseStream) {

      LocalRequest oRequest = new LocalRequest();

      // Only Messaging and Protocol are taken from the source request; its URI is replaced by the
      // one given here.
      oRequest.Initialise(uri, request.Messaging, request.Protocol, responseSerializer, responseStream);

      return oRequest;
    }
    #endregion

    #region Public Properties

    /// <summary>
    /// The verb of the request.
    /// </summary>
    public RequestVerb Verb {
      get {
        return base.Verb;
      }
      // Writes the inherited _eVerb field directly, while the getter reads base.Verb.
      set {
        _eVerb = value;
      }
    }
    #endregion

    #region IResponse Members

    IMediaTypeSerializer IResponse.Serializer {
      get {
        return _oResponseSerializer;
      }
      set {
        _oResponseSerializer = value;
      }
    }

    System.IO.Stream IResponse.Stream {
      get { return _oResponseStream; }
    }

    HttpStatusCode IResponse.StatusCode {
      get {
        return _eStatusCode;
      }
      set {
        _eStatusCode = value;
      }
    }

    IFeed IResponse.Feed {
      get {
        return _oResponseFeed;
      }
      set {
        _oResponseFeed = value;
      }
    }

    FeedEntry IResponse.FeedEntry {
      get {
        return _oResponseFeedEntry;
      }
      set {
        _oResponseFeedEntry = value;
      }
    }

    object IResponse.Xml {
      get {
        return _oResponseXml;
      }
      set {
        _oResponseXml = value;
      }
    }

    string IResponse.XmlStyleSheet {
      get {
        return _strResponseXmlStyleSheet;
      }
      set {
        _strResponseXmlStyleSheet = value;
      }
    }

    string IResponse.Html {
      get {
        return _oResponseHtml;
      }
      set {
        _oResponseHtml = value;
      }
    }

    ITracking IResponse.Tracking {
      get {
        return _oResponseTracking;
      }
      set {
        _oResponseTracking = value;
      }
    }

    Diagnoses IResponse.Diagnoses {
      get {
        return _oResponseDiagnoses;
      }
      set {
        _oResponseDiagnoses = value;
      }
    }

    /// <summary>
    /// Returns this object, so both response interfaces read and write the same stream and status
    /// fields.
    /// </summary>
    IProtocolResponse IResponse.Protocol {
      get { return this; }
    }

    /// <summary>
    /// Accepts every media type, so any response format a handler picks is allowed.
    /// </summary>
    bool IResponse.IsResponseAcceptable(MediaType mediaType) {
      return true;
    }

    /// <summary>
    /// Sets status and diagnoses together; setting StatusCode alone leaves any earlier diagnoses in
    /// place.
    /// </summary>
    void IResponse.SetStatusCode(HttpStatusCode statusCode, Diagnoses diagnoses) {
      _eStatusCode = statusCode;
      _oResponseDiagnoses = diagnoses;
    }

    #endregion

    #region IProtocolResponse Members

    System.IO.Stream IProtocolResponse.Stream {
      get { return _oResponseStream; }
    }

    HttpStatusCode IProtocolResponse.StatusCode {
      get {
        return _eStatusCode;
      }
      set {
        _eStatusCode = value;
      }
    }

    /// <summary>
    /// Headers are dropped, since no HTTP transport receives this response.
    /// </summary>
    void IProtocolResponse.SendKnownResponseHeader(HttpResponseHeader index, string value) {
    }

    void IProtocolResponse.SendUnknownResponseHeader(string name, string value) {
    }

    #endregion
  }
}
