/*
 * Builds one HTTP request from a URI and a list of operations, sends it either synchronously or on
 * a thread-pool thread, and turns the response into a status code, an ETag, a Location, diagnoses
 * and, on success, a serializer plus body stream. Every send path runs through SendWorker. It
 * writes the operation with SendOperation, retries 401 responses with Windows logon or prompted
 * credentials, and records status, headers and diagnoses on the instance. The typed Request
 * methods set Accept when needed, call Send and hand the stream to a feed, XML or tracking
 * serializer. RequestFirstPageFeed also polls 202 responses through SkipAcceptedResponse until a
 * final result arrives. A static, lock-guarded cache maps host names to certificates found in the
 * machine store or in certificate files.
 */
namespace Sage.Integration.Client
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Globalization;
  using System.IO;
  using System.Net;
  using System.Net.Mime;
  using System.Security.Cryptography.X509Certificates;
  using System.Threading;
  using System.Xml;
  using Sage.Common.Syndication;
  using Sage.Integration.Client.Model;
  using Sage.Integration.Client.Properties;
  using Sage.Integration.Client.UI;
  using Sage.Integration.Diagnostics;
  using Sage.Integration.Messaging.Model;
  using System.Windows.Forms;
  using Trace = Sage.Integration.Diagnostics.Trace;
  using MediaTypeNames = Sage.Common.Syndication.MediaTypeNames;

  /// <summary>
  /// Holds the request settings together with the results of the last send (status, ETag, Location,
  /// diagnoses, attachments) in instance fields. Each send overwrites those results, so read them
  /// before sending again.
  /// </summary>
  public class SDataRequest
  {
    private const string ALT = "alt";

    // WWW-Authenticate response header keys
    private const string DigestKey = "Digest";
    private const string RealmKey = "realm";
    private const string UsernameKey = "username";
    private const string NonceKey = "nonce";
    private const string CNonceKey = "cnonce";
    private const string OpaqueKey = "opaque";
    private const string ResponseKey = "response";
    private const string UriKey = "uri";
    private const string RetryCountKey = "nc";
    private const string DomainKey = "domain";
    private const string AlgorithmKey = "algorithm";
    private const string QopKey = "qop";
    private const string StaleKey = "stale";
    /// <summary>
    /// Not taken from the header: GetAuthenticationResponse always sets this entry from the host of
    /// the response URI.
    /// </summary>
    private const string ServerKey = "server";
    private const string AuthTypeKey = "authtype";

    /// <summary>
    /// Subfolder of Configuration.SettingsFolder that GetCertificate searches for per-host and
    /// default certificate files.
    /// </summary>
    private const string CertificateFolder = @"certificates";
    private const string DefaultCertificateFilename = @"sage.sdata.cer";
    /// <summary>
    /// A per-host file is named host plus this extension, so host "srv1" looks for "srv1.cer".
    /// </summary>
    private const string DefaultCertificateFilenameExtension = @".cer";
    public const string DefaultUserAgent = "SData";
    /// <summary>
    /// SendWorker prepends this prefix to any non-empty user agent that contains no backslash.
    /// </summary>
    public const string UserAgentPrefix = @"Sage\";
    private const StoreName CertficateStore = StoreName.My;
    private const StoreLocation CertificateLocation = StoreLocation.LocalMachine;
    /// <summary>
    /// Subject format matched against store certificates; host "srv1" gives "CN=srv1", compared
    /// case-insensitively.
    /// </summary>
    private const string SDataSubject = @"CN={0}";

    /// <summary>
    /// Shared by all instances and keyed case-insensitively by host. A failed lookup stores null,
    /// so a host with no certificate is not searched again for the life of the process.
    /// </summary>
    private static Dictionary<string, X509Certificate2> _oHostToCertificate = new Dictionary<string, X509Certificate2>(StringComparer.InvariantCultureIgnoreCase);
    private Uri _oUri;
    private RequestOperationCollection _oOperations;
    /// <summary>
    /// When null, SendOperation sends no Accept header; the typed Request methods fill it in before
    /// sending.
    /// </summary>
    private MediaType[] _eAccept;
    private MediaType _eResponseContentType;
    /// <summary>
    /// Milliseconds, applied to both the connect/response timeout and the read/write timeout of
    /// every attempt.
    /// </summary>
    private int _iTimeout;
    private IWebProxy _oProxy;
    private string _strUserAgent;
    private string _strUsername;
    private string _strPassword;
    private X509Certificate _oClientCertificate;
    /// <summary>
    /// Parent window for the credentials dialog; captured from Form.ActiveForm at construction,
    /// which may be null when no form is active.
    /// </summary>
    private IWin32Window _oOwner;
    private Diagnoses _oDiagnoses;
    private HttpStatusCode _eHttpStatusCode;
    private string _strETag;
    private string _strLocation;
    /// <summary>
    /// Stays null until Send(out, out) succeeds, then holds the non-payload parts of a multipart
    /// response.
    /// </summary>
    private IList<AttachedFile> _oFiles;

    public SDataRequest() : this(null) { }
    public SDataRequest(Uri uri) : this(uri, new RequestOperation(RequestVerb.Read)) { }
    public SDataRequest(Uri uri, string userAgent) : this(uri, new RequestOperation(RequestVerb.Read), userAgent) { }
    public SDataRequest(Uri uri, FeedEntry feedEntry) : this(uri, feedEntry, RequestVerb.Create) { }
    public SDataRequest(Uri uri, FeedEntry feedEntry, RequestVerb verb) : this(uri, new RequestOperation(verb, feedEntry)) { }
    public SDataRequest(Uri uri, IFeed feed) : this(uri, feed, RequestVerb.Create) { }
    public SDataRequest(Uri uri, IFeed feed, RequestVerb verb) : this(uri, new RequestOperation(verb, feed)) { }
    public SDataRequest(Uri uri, RequestVerb verb) : this(uri, new RequestOperation(verb)) { }

    public SDataRequest(Uri uri, RequestOperation operation) : this(uri, operation, DefaultUserAgent) { }

    private bool _bAllowPromptForCredentials = true;

    /// <summary>
    /// A null operation leaves the collection empty; SendWorker then sets no method or body, so the
    /// request goes out as a plain GET.
    /// </summary>
    public SDataRequest(Uri uri, RequestOperation operation, string userAgent)
    {
      _oOperations = new RequestOperationCollection();
      if (operation != null)
        _oOperations.Add(operation);
      _oUri = uri;
      _strUserAgent = userAgent;
      // Atom stays the assumed response type until SendWorker reads a Content-Type from a
      // response.
      _eResponseContentType = MediaType.Atom;  // Set default value !!
      _iTimeout = Settings.Default.Timeout;
      _oOwner = Form.ActiveForm;
    }

    public Uri Uri
    {
      get { return _oUri; }
      set { _oUri = value; }
    }

    public RequestOperationCollection Operations
    {
      get { return _oOperations; }
    }

    public int Timeout
    {
      get { return _iTimeout; }
      set { _iTimeout = value; }
    }

    public IWebProxy Proxy
    {
      get { return _oProxy; }
      set { _oProxy = value; }
    }

    public MediaType[] Accept
    {
      get { return _eAccept; }
      set { _eAccept = value; }
    }

    public MediaType ResponseContentType
    {
      get { return _eResponseContentType; }
      set { _eResponseContentType = value; }
    }

    public string UserAgent
    {
      get { return _strUserAgent; }
      set { _strUserAgent = value; }
    }

    public string Username
    {
      get { return _strUsername; }
      set { _strUsername = value; }
    }

    public string Password
    {
      get { return _strPassword; }
      set { _strPassword = value; }
    }

    public X509Certificate ClientCertificate
    {
      get { return _oClientCertificate; }
      set { _oClientCertificate = value; }
    }

    public IWin32Window Owner
    {
      get { return _oOwner; }
      set { _oOwner = value; }
    }

    /// <summary>
    /// Returns only the first loaded diagnosis, or null when none were loaded.
    /// </summary>
    [Obsolete]
    public Diagnosis Diagnosis
    {
      get
      {
        if (_oDiagnoses == null || _oDiagnoses.Count == 0)
          return null;
        return _oDiagnoses[0];
      }
    }

    public ReadOnlyCollection<Diagnosis> Diagnoses
    {
      // Empty until a send has loaded diagnoses, because the list is created only in
      // LoadDiagnosis.
      get { return (_oDiagnoses ?? new Diagnoses()).AsReadOnly(); }
    }

    public HttpStatusCode HttpStatusCode
    {
      get { return _eHttpStatusCode; }
    }

    /// <summary>
    /// Taken from the ETag header of the last response, or null when that header was absent.
    /// </summary>
    public string ETag
    {
      get { return _strETag; }
    }

    public string Location
    {
      get { return _strLocation; }
    }

    public bool AllowPromptForCredentials
    {
      get { return _bAllowPromptForCredentials; }
      set { _bAllowPromptForCredentials = value; }
    }

    public IList<AttachedFile> Files
    {
      get { return _oFiles; }
    }

    /// <summary>
    /// True when the last status code is a success code for the verb of the first operation; the
    /// verbs of any later operations are ignored.
    /// </summary>
    public bool IsStatusValidForVerb
    {
      get
      {
        bool bReply = false;

        if (_oOperations != null)
        {
          // Read accepts 200 or 304 (304 can follow an If-None-Match ETag), Create accepts 201 or
          // 202, and Update or Delete accept 200 or 204.
          switch (_oOperations[0].Verb)
          {
          case RequestVerb.Read:
            bReply = _eHttpStatusCode == HttpStatusCode.OK || _eHttpStatusCode == HttpStatusCode.NotModified;
            break;
          // Options counts as valid on 200 or 304.
          case RequestVerb.Options:
            bReply = _eHttpStatusCode == HttpStatusCode.OK || _eHttpStatusCode == HttpStatusCode.NotModified;
            break;
          case RequestVerb.Create:
            bReply = _eHttpStatusCode == HttpStatusCode.Created || _eHttpStatusCode == HttpStatusCode.Accepted;
            break;
          case RequestVerb.Update:
          case RequestVerb.Delete:
            bReply = _eHttpStatusCode == HttpStatusCode.OK || _eHttpStatusCode == HttpStatusCode.NoContent;
            break;
          // An unknown verb fails the assert in debug builds and otherwise yields false.
          default:
            System.Diagnostics.Debug.Assert(false, "Unknown verb type in SDataRequest::IsStatusValidForVerb");
            break;
          }
        }

        return bReply;
      }
    }

    #region AsyncResult

    /// <summary>
    /// Runs SendWorker on a thread-pool thread and exposes the outcome through IAsyncResult. The
    /// response or the exception is stored before the completion event is set.
    /// </summary>
    private class AsyncResult : IAsyncResult, IDisposable
    {
      private SDataRequest _oRequest;
      private ManualResetEvent _oCompleted;
      private HttpWebResponse _oResponse;
      private SendCompleted _oCallback;
      private Exception _oException;

      public AsyncResult(SDataRequest request, SendCompleted callback)
      {
        _oCompleted = new ManualResetEvent(false);
        _oRequest = request;
        _oCallback = callback;
      }

      public void Start()
      {
        ThreadPool.QueueUserWorkItem(RequestThread);
      }

      /// <summary>
      /// Blocks until the worker finishes. It returns null if SendWorker threw, and the exception
      /// is then available only through the Exception property.
      /// </summary>
      public HttpWebResponse WaitForCompletion()
      {
        _oCompleted.WaitOne();
        return _oResponse;
      }

      public HttpWebResponse Response
      {
        get { return _oResponse; }
      }

      public Exception Exception
      {
        get { return _oException; }
      }

      private void RequestThread(object stateInfo)
      {
        // Thread pool thread

        try
        {
          // SendWorker also writes the status, ETag, Location and diagnoses of the owning request
          // from this thread.
          _oResponse = _oRequest.SendWorker();
        }
        catch (Exception e)
        {
          _oException = e;
        }

        // The event is set before the callback runs, so a callback that calls EndSend returns at
        // once instead of blocking.
        _oCompleted.Set();

        if (_oCallback != null)
          _oCallback(this);
      }

      #region Implementation of IAsyncResult

      public object AsyncState
      {
        // Returns the request itself, not a caller-supplied state object.
        get { return _oRequest; }
      }
      public WaitHandle AsyncWaitHandle
      {
        get { return _oCompleted; }
      }
      public bool CompletedSynchronously
      {
        get { return false; }
      }
      public bool IsCompleted
      {
        // A zero-timeout wait only polls the event and never blocks.
        get { return _oCompleted.WaitOne(0, true); }
      }

      #endregion

      #region Implementation of IDisposable

      public void Dispose()
      {
        if( _oCompleted != null )
        {
          _oCompleted.Close();
          _oCompleted = null;
        }
      }

      #endregion
    }

    #endregion

    #region Methods

    // Send methods:

    public IAsyncResult BeginSend(SendCompleted callback)
    {
      // Work starts immediately; the caller must pass the result to EndSend to get the response,
      // which the caller then owns and must close.
      AsyncResult oReply = new AsyncResult(this, callback);
      oReply.Start();
      return oReply;
    }

    public static HttpWebResponse EndSend(IAsyncResult asyncResult)
    {
      // The cast throws InvalidCastException for any IAsyncResult that BeginSend did not create. A
      // failed send yields null rather than rethrowing.
      AsyncResult oResult = (AsyncResult)asyncResult;
      return oResult.WaitForCompletion();
    }

    /// <summary>
    /// Sends to the stored URI exactly as given, unlike Send(out, out), which first normalises it
    /// through GetUri. The response is closed, so only the status and headers survive.
    /// </summary>
    public HttpStatusCode Send()
    {
      HttpWebResponse oResponse = SendWorker();

      _eHttpStatusCode = oResponse.StatusCode;

      oResponse.Close();

      return _eHttpStatusCode;
    }

    /// <summary>
    /// Sends the request and, on a success status for the verb, returns the body stream and a
    /// serializer for its media type. On any other status, both are null and the response is
    /// closed.
    /// </summary>
    public HttpStatusCode Send(out IMediaTypeSerializer serializer, out Stream stream)
    {
      serializer = null;
      stream = null;

      // SDataUri rebuilds the URI before sending; the stored URI itself is left unchanged.
      Uri uri = GetUri();
      HttpWebResponse oResponse = SendWorker(uri);

      _eHttpStatusCode = oResponse.StatusCode;

      if (IsStatusValidForVerb)
      {
        stream = oResponse.GetResponseStream();

        // Get any attachments
        _oFiles = new List<AttachedFile>();
        // A 204 has no body, so the attachment list stays empty and the raw stream is returned.
        if (_eHttpStatusCode != HttpStatusCode.NoContent)
        {
          string boundary;
          // MIME parsing happens only when the response was typed as multipart and its
          // Content-Type carries a non-empty boundary parameter; otherwise the whole body is
          // treated as the payload.
          if (_eResponseContentType == MediaType.Multipart && TryGetMultipartBoundary(oResponse.ContentType, out boundary))
          {
            MimeMessage message = MimeMessage.Parse(stream, boundary);

            // The first part is the payload, which we treat specially
            bool isFirstPart = true;

            foreach (MimePart part in message)
            {
              // The first MIME part replaces the raw stream and redefines the response content
              // type, so the serializer created below matches the payload rather than the
              // multipart envelope.
              if (isFirstPart)
              {
                // Detect the content type of the payload
                _eResponseContentType = MediaTypeNames.GetMediaType(part.ContentType);

                // This stream has been read, so close it before setting to a new stream
                stream.Close();

                stream = part.Content;
                isFirstPart = false;
              }
              else
              {
                // Every later part becomes an attachment exposed through Files.
                _oFiles.Add(new AttachedFile(part));
              }
            }
          }
        }

        // The serializer choice uses the content type possibly updated from the first part, for
        // example Atom inside a multipart response.
        serializer = MediaTypeSerializer.CreateInstance(_eResponseContentType);
      }
      else
        oResponse.Close();

      return _eHttpStatusCode;
    }

    /// <summary>
    /// Example: "multipart/related; boundary=abc" yields "abc" and true. A header that ContentType
    /// rejects, or one with no boundary, yields false.
    /// </summary>
    private static bool TryGetMultipartBoundary(string contentType, out string boundary)
    {
      try
      {
        ContentType type = new ContentType(contentType);
        boundary = type.Boundary;
        return !string.IsNullOrEmpty(boundary);
      }
      catch (FormatException)
      {
        boundary = null;
        return false;
      }
    }

    // Request convenience methods

    public HttpStatusCode RequestFeed<T>(Feed<T> feed) where T : FeedEntry, new()
    {
      // Atom is requested only when the caller has not chosen Accept types already.
      if (Accept == null)
        Accept = new MediaType[] { MediaType.Atom };

      IMediaTypeSerializer serializer;
      Stream stream;
      _eHttpStatusCode = Send(out serializer, out stream);
      try
      {
        if (IsStatusValidForVerb)
        {
          IFeedSerializer feedSerializer = serializer as IFeedSerializer;
          if (feedSerializer == null)
          {
            // A successful status with a non-feed body is reported as 415. The stream is still
            // closed by the finally block.
            _eHttpStatusCode = HttpStatusCode.UnsupportedMediaType;
          }
          else
          {
            feedSerializer.LoadFromStream(feed, stream);
          }
        }
      }
      finally
      {
        // Send leaves the stream null on unsuccessful statuses and has already closed the
        // response, so there is nothing to release then.
        if (stream != null) stream.Close();
      }

      return _eHttpStatusCode;
    }

    public HttpStatusCode RequestFeedEntry<T>(T feedEntry) where T : FeedEntry
    {
      if (Accept == null)
        Accept = new MediaType[] { MediaType.Entry };

      IMediaTypeSerializer serializer;
      Stream stream;
      _eHttpStatusCode = Send(out serializer, out stream);

      // A using block accepts a null stream, so the unsuccessful paths need no separate check.
      using (stream)
      {
        if (IsStatusValidForVerb)
        {
          IFeedSerializer feedSerializer = serializer as IFeedSerializer;
          if (feedSerializer == null)
          {
            _eHttpStatusCode = HttpStatusCode.UnsupportedMediaType;
          }
          else
          {
            feedSerializer.LoadFromStream(feedEntry, stream);
          }
        }
      }

      return _eHttpStatusCode;
    }

    /// <summary>
    /// Location is returned only when the first response was 202; in that case it is the polling
    /// URL that SkipAcceptedResponse followed.
    /// </summary>
    public HttpStatusCode RequestFirstPageFeed<T>(Feed<T> feed, out string location) where T : FeedEntry, new()
    {
      Uri uri = GetUri();
      HttpWebResponse oResponse = SendWorker(uri);

      // Set here so the out parameter is null on every path that does not hit a 202.
      location = null;

      _eHttpStatusCode = oResponse.StatusCode;

      // Save off our content type, because skipping the Accepted result may invalidate it.
      MediaType contentType = _eResponseContentType;

      // If 202 then we need to wait for completion:
      if (_eHttpStatusCode == HttpStatusCode.Accepted)
      {
        location = oResponse.Headers[HttpResponseHeader.Location];
        oResponse = SkipAcceptedResponse(oResponse, location, ref contentType);
        _eHttpStatusCode = oResponse.StatusCode;
      }

      // Only a final 200 is parsed; 304 or any other status closes the response and returns that
      // status.
      if (_eHttpStatusCode == HttpStatusCode.OK)
      {
        IMediaTypeSerializer serializer = MediaTypeSerializer.CreateInstance(contentType);

        using (Stream stream = oResponse.GetResponseStream())
        {
          if (!(serializer is IFeedSerializer))
          {
            _eHttpStatusCode = HttpStatusCode.UnsupportedMediaType;
          }
          else
          {
            IFeedSerializer feedSerializer = (IFeedSerializer)serializer;
            feedSerializer.LoadFromStream(feed, stream);
          }
        }
      }
      else
        oResponse.Close();

      return _eHttpStatusCode;
    }

    /// <summary>
    /// Always replaces Accept with XML, unlike the feed methods, which keep a caller's choice.
    /// </summary>
    public HttpStatusCode RequestXml<T>(T component, TextEncoding encoding)
    {
      Accept = new MediaType[] { MediaType.Xml };

      IMediaTypeSerializer serializer;
      Stream stream;
      _eHttpStatusCode = Send(out serializer, out stream);

      using (stream)
      {
        // Only 200 is parsed here; IsStatusValidForVerb is not used, so a 304 for a read returns
        // with the component left untouched.
        if (_eHttpStatusCode == HttpStatusCode.OK)
        {
          if (!(serializer is IXmlSerializer))
          {
            _eHttpStatusCode = HttpStatusCode.UnsupportedMediaType;
          }
          else
          {
            IXmlSerializer xmlSerializer = (IXmlSerializer)serializer;
            xmlSerializer.LoadFromStream(component, stream, encoding);
          }
        }
      }

      return _eHttpStatusCode;
    }

    /// <summary>
    /// Tracking stays null unless the status is 200.
    /// </summary>
    public HttpStatusCode RequestTracking(out ITracking tracking)
    {
      tracking = null;

      Accept = new MediaType[] { MediaType.Xml };

      IMediaTypeSerializer serializer;
      Stream stream;
      _eHttpStatusCode = Send(out serializer, out stream);

      using (stream)
      {
        if (_eHttpStatusCode == HttpStatusCode.OK)
        {
          // Any non-tracking serializer is replaced with TrackingSerializer, so a 200 always
          // attempts a tracking parse whatever the content type.
          if (!(serializer is ITrackingSerializer))
          {
            serializer = new TrackingSerializer();
          }

          ITrackingSerializer trackingSerializer = (ITrackingSerializer)serializer;
          tracking = trackingSerializer.LoadFromStream(stream);
        }
      }

      return _eHttpStatusCode;
    }

    /// <summary>
    /// Matches stored producer credentials by the consumer's product, dataset and user together
    /// with the product and dataset parsed from this request's URI. Any exception inside the try is
    /// swallowed and leaves Username and Password unchanged.
    /// </summary>
    public void FindCredentials(IConsumerManagementService consumer)
    {
      // Extract the host key
      SDataUri parts = new SDataUri(Uri);

      try
      {
        IConsumerUserCredentialsCollection users = consumer.Users;
        if (users != null)
        {
          IConsumerUserCredentials credentials = users.Find(consumer.Product,
                                                            consumer.CompanyDataset,
                                                            consumer.Username,
                                                            parts.Product,
                                                            parts.CompanyDataset);
          if (credentials != null)
          {
            Username = credentials.ProducerUsername;
            // Only a match overwrites the credentials, and the stored password is passed through
            // Scrambler.Unscramble before use.
            Password = Scrambler.Unscramble(credentials.ProducerPassword);
          }
        }
      }
      catch { }
    }

    // Helper methods

    private HttpWebResponse SkipAcceptedResponse(HttpWebResponse response, string location, ref MediaType responseContentType)
    {
      // Polls until a response other than 202 arrives and returns that response, which the caller
      // must close. Each 202 body is read as a Tracking document to find the polling interval.
      while (response.StatusCode == HttpStatusCode.Accepted)
      {
        Stream ss = response.GetResponseStream();
        // The tracking body is parsed using the media type of the response being polled.
        IXmlSerializer serializer = MediaTypeSerializer.CreateInstance(responseContentType) as IXmlSerializer;
        Tracking tracking = new Tracking();

        try
        {
          if (serializer == null)
          {
            _eHttpStatusCode = HttpStatusCode.UnsupportedMediaType;
          }
          else
          {
            serializer.LoadFromStream(tracking, ss, TextEncoding.Utf8);
          }
        }
        finally
        {
          if (ss != null) ss.Close();
        }

        int sleeptime;
        // A PollingMillis value inside 100..10000 is used as given; anything else waits 500 ms.
        // For example, 2000 waits 2000 ms and 50 waits 500 ms.
        if (tracking.PollingMillis <= 10000 && tracking.PollingMillis >= 100)
          sleeptime = tracking.PollingMillis;
        else
          sleeptime = 500;

        Thread.Sleep(sleeptime);

        // Make the request to the Polling URL
        SDataRequest req = new SDataRequest(new Uri(location));
        req.Username = Username;
        req.Password = Password;

        response = req.SendWorker();
        // The polled response's type is used to parse the next tracking body and is handed back to
        // the caller by reference.
        responseContentType = req.ResponseContentType;
      }

      return response;
    }

    /// <summary>
    /// Round-trips the stored URI through SDataUri and returns the URI that class rebuilds.
    /// </summary>
    private Uri GetUri()
    {
      SDataUri parts = new SDataUri(_oUri);
      return parts.Uri;
    }

    /// <summary>
    /// Sends to the stored URI without the SDataUri normalisation that GetUri applies.
    /// </summary>
    private HttpWebResponse SendWorker()
    {
      return SendWorker(_oUri);
    }

    /// <summary>
    /// Sends the request, retrying on 401: the first retry uses the Windows logon credentials, and
    /// later retries prompt the user for a name and password. The loop ends on any non-401 response,
    /// or when prompting is disabled or cancelled; the last
    /// response is returned either way.
    /// </summary>
    private HttpWebResponse SendWorker(Uri uri)
    {
      // Set the protocols to TLS 1.0, 1.1 and 1.2 irrespective of the original value; the highest one the server supports is negotiated
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;

      string authType = DigestKey;
      HttpWebRequest oRequest;
      HttpWebResponse oResponse;

      // Trace without a username: the first 401 only bumps retryCount, the second attempt uses
      // Windows logon credentials, and a further 401 prompts. With a username, the first 401
      // prompts at once.
      bool shouldRetryWithCredentials = !string.IsNullOrEmpty(_strUsername);
      int retryCount = 0;

      for (; ; )
      {
        // A fresh HttpWebRequest is built on every pass, because a request object can be sent only
        // once.
        oRequest = (HttpWebRequest)WebRequest.Create(uri);
        oRequest.Timeout = _iTimeout;
        oRequest.ReadWriteTimeout = _iTimeout;

        string prefix;
        // For example, the default agent gains UserAgentPrefix, while an agent that already
        // contains a backslash, or an empty one, is sent unchanged.
        if (!string.IsNullOrEmpty(UserAgent) && !UserAgent.Contains(@"\"))
          prefix = UserAgentPrefix;
        else
          prefix = string.Empty;

        oRequest.UserAgent = prefix + UserAgent;
        // HTTP/1.0 without keep-alive opens a new connection for each attempt.
        oRequest.PreAuthenticate = true;
        oRequest.KeepAlive = false;
        oRequest.ProtocolVersion = HttpVersion.Version10;
        // Redirects are not followed: a 3xx comes back to the caller, with its Location header
        // stored below.
        oRequest.AllowAutoRedirect = false;

        if (_oClientCertificate != null)
          oRequest.ClientCertificates.Add(_oClientCertificate);

        // Reached only on the first retry without a username, and at most once, because
        // shouldRetryWithCredentials then stays true.
        if (retryCount > 0 && !shouldRetryWithCredentials)
        {
          oRequest.UseDefaultCredentials = true;

          shouldRetryWithCredentials = true;
        }
        else
        {
          if (!string.IsNullOrEmpty(_strUsername))
            oRequest.Credentials = new NetworkCredential(_strUsername, _strPassword);
        }

        if (_oProxy != null)
          oRequest.Proxy = _oProxy;

        // More than one operation goes to BatchSendOperations, which throws. With no operations,
        // no method or body is set.
        if (_oOperations.Count > 1)
          BatchSendOperations(oRequest, _oOperations);
        else if (_oOperations.Count == 1)
          SendOperation(oRequest, _oOperations[0]);

        oResponse = null;

        try
        {
          oResponse = (HttpWebResponse)oRequest.GetResponse();
        }
        catch (WebException webException)
        {
          // HttpWebRequest throws WebException for error statuses, but the exception still carries
          // the response. Failures with no response, such as a timeout or DNS error, are rethrown.
          oResponse = (HttpWebResponse)webException.Response;
          if (oResponse == null)
            throw;
        }

        _eHttpStatusCode = oResponse.StatusCode;
        _strETag = oResponse.Headers[HttpResponseHeader.ETag];
        _strLocation = oResponse.Headers[HttpResponseHeader.Location];

        MediaTypeNames.TryGetMediaType(oResponse.ContentType, out _eResponseContentType);

        // Any response other than a 401 ends the loop here.
        if (oResponse.StatusCode != HttpStatusCode.Unauthorized)
        {
          if (oResponse.StatusCode != HttpStatusCode.NoContent)
          {
            // Attempt to load diagnosis; GetResponse() checks for failure status and throws exception.
            LoadDiagnosis(oResponse);
          }

          break;
        }

        // On the first 401 without a username neither condition holds, so the loop just closes the
        // response and retries with default credentials.
        if (retryCount > 0 || shouldRetryWithCredentials)
        {
          Dictionary<string, string> values = GetAuthenticationResponse(oResponse);
          string server;
          string realm;
          string domain;

          if (!values.TryGetValue(ServerKey, out server))
            server = null;

          if (!values.TryGetValue(RealmKey, out realm))
            realm = null;

          if (!values.TryGetValue(DomainKey, out domain))
            domain = null;

          if (!values.TryGetValue(AuthTypeKey, out authType))
            authType = DigestKey;

          // The loop stops when prompting is disabled or the dialog is refused, and the 401
          // response is returned open. A confirmed dialog writes straight into the username and
          // password fields, so later sends reuse them.
          if (!AllowPromptForCredentials ||
              !PromptForCredentials(server, realm, domain, ref _strUsername, ref _strPassword))
          {
            break;
          }

          shouldRetryWithCredentials = true;
        }

        // Each rejected response is closed before the next attempt, so only the final response
        // reaches the caller.
        oResponse.Close();
        retryCount++;
      }

      return oResponse;
    }

    /// <summary>
    /// Replaces the diagnosis list on every send, so Diagnoses reflects only the last response; the
    /// list is empty unless the body qualifies.
    /// </summary>
    private void LoadDiagnosis(HttpWebResponse response)
    {
      _oDiagnoses = new Diagnoses();

      // Only error-like responses (not 200 or 202) typed as XML are parsed; their body is consumed
      // here.
      if (response.StatusCode != HttpStatusCode.OK &&
          response.StatusCode != HttpStatusCode.Accepted &&
          _eResponseContentType == MediaType.Xml
         )
      {
        XmlDocument document = new XmlDocument();
        // A null resolver stops external DTDs and entities from being fetched while the body
        // loads.
        document.XmlResolver = null;

        using (Stream stream = response.GetResponseStream())
        {
          document.Load(stream);
          stream.Close();
        }

        XmlNodeList nodes;

        // If the root is itself a diagnosis, "*" on the document selects that root alone.
        // Otherwise each child of the root is a diagnosis, so a root with two diagnosis children
        // yields two entries.
        if (document.DocumentElement.Name.Equals("diagnosis"))
          nodes = document.SelectNodes("*");
        else
          nodes = document.DocumentElement.SelectNodes("*");

        foreach (XmlNode node in nodes)
        {
          using (MemoryStream ms = new MemoryStream())
          {
            using (StreamWriter sw = new StreamWriter(ms))
            {
              // Each node is re-serialised behind the document's XML declaration, when present,
              // so the serializer sees a standalone document.
              if (document.FirstChild is XmlDeclaration)
                sw.Write(document.FirstChild.OuterXml);
              sw.Write(node.OuterXml);
              sw.Flush();

              ms.Seek(0, SeekOrigin.Begin);

              Diagnosis diagnosis = new Diagnosis();
              // The cast to IXmlSerializer relies on the XML check above, which guarantees an XML
              // media type.
              IXmlSerializer serializer = (IXmlSerializer)MediaTypeSerializer.CreateInstance(_eResponseContentType);
              serializer.LoadFromStream(diagnosis, ms, TextEncoding.Utf8);

              _oDiagnoses.Add(diagnosis);

              sw.Close();
            }

            ms.Close();
          }
        }
      }
    }

    /// <summary>
    /// Sets method, Accept, conditional headers and body for a single operation. The Content-Type
    /// is assigned before the request stream is obtained; with attachments it becomes
    /// multipart/related.
    /// </summary>
    private void SendOperation(HttpWebRequest request, RequestOperation operation)
    {
      // Method, Accept and ETag headers are set for every verb; a body is written only for verbs
      // other than Read.
      request.Method = RequestOperation.GetVerbName(operation.Verb);

      string contentType = MediaTypeNames.GetMediaType(operation.MediaType);

      if (_eAccept != null)
      {
        // Accept becomes a comma-separated list; for example, Atom and XML produce two media type
        // strings joined by a comma.
        request.Accept = string.Join(",", Array.ConvertAll(_eAccept, type => MediaTypeNames.GetMediaType(type)));
      }

      if (!string.IsNullOrEmpty(operation.ETag))
      {
        // A read with an ETag sends If-None-Match, which lets the server answer 304; other verbs
        // send If-Match.
        HttpRequestHeader header = (operation.Verb == RequestVerb.Read) ? HttpRequestHeader.IfNoneMatch : HttpRequestHeader.IfMatch;
        request.Headers[header] = operation.ETag;
      }

      /*
       * For read operations we don't need to do anything
       */
      if (operation.Verb != RequestVerb.Read)
      {
        // Get access to the request body;
        Stream requestStream = null;
        // With attachments, the payload is buffered in memory so it can later become the first
        // MIME part. Otherwise it is written straight into the request stream.
        Stream payloadStream = operation.Files.Count > 0 ? (Stream) new MemoryStream() : null;
        if (payloadStream == null)
        {
          // Content-Type has to be set before GetRequestStream, because headers cannot change once
          // the body stream is open.
          request.ContentType = contentType;
          payloadStream = requestStream = request.GetRequestStream();
        }

        IMediaTypeSerializer s = MediaTypeSerializer.CreateInstance(operation.MediaType);

        ISerializationSettings settings = new SerializationSettings(CultureInfo.InvariantCulture);
        InclusionNode inclusion = new InclusionNode(InclusionNode.InclusionLevel.Shallow);

        if (operation.FeedEntry != null)
        {
          // Write feed entry into the request
          IFeedSerializer feedSerializer = s as IFeedSerializer;
          if (feedSerializer != null)
            feedSerializer.SaveToStream(operation.FeedEntry, payloadStream, settings, inclusion);
        }
        else if (operation.Feed != null)
        {
          // Write feed into the request
          IFeedSerializer feedSerializer = s as IFeedSerializer;
          if (feedSerializer != null)
            feedSerializer.SaveToStream(operation.Feed, payloadStream, settings, inclusion);
        }
        else if (!string.IsNullOrEmpty(operation.Text))
        {
          // Write text operation
          ITextSerializer textSerializer = s as ITextSerializer;

          // Text falls back to TextSerializer when the operation's media type has no text
          // serializer.
          if (textSerializer == null)
          {
            textSerializer = new TextSerializer();
          }

          if (textSerializer != null)
            textSerializer.SaveToStream(operation.Text, payloadStream, operation.TextEncoding);
        }

        if (operation.Files.Count > 0)
        {
          // The buffered payload is rewound so the MIME part reads it from the start.
          payloadStream.Seek(0, SeekOrigin.Begin);

          MimePart payload = new MimePart(payloadStream) {ContentType = contentType};
          MimeMessage message = new MimeMessage(new[] {payload});

          using (message)
          {
            // The outgoing Content-Type becomes multipart/related with the message's boundary and
            // replaces the payload's own type, which stays on the first part.
            contentType = (new ContentType("multipart/related") {Boundary = message.Boundary}).ToString();
            request.ContentType = contentType;
            requestStream = request.GetRequestStream();

            foreach (AttachedFile file in operation.Files)
            {
              // An attachment without a content type is sent as application/octet-stream.
              string part1ContentType = !string.IsNullOrEmpty(file.ContentType) ? file.ContentType : "application/octet-stream";

              payload = new MimePart(file.Stream) {ContentType = part1ContentType, ContentTransferEncoding = "binary", ContentDisposition = file.ContentDisposition};
              message.Add(payload);
            }

            message.WriteTo(requestStream);
          }
        }

        // If we're sending something, we have to get the request stream, then let it go.
        if( requestStream != null )
          requestStream.Close();
      }
    }

    /// <summary>
    /// Sets the method to the Create verb and then throws NotSupportedException, so any request
    /// with more than one operation fails before anything is sent.
    /// </summary>
    private void BatchSendOperations(HttpWebRequest request, RequestOperationCollection operations)
    {
      request.Method = RequestOperation.GetVerbName(RequestVerb.Create);
      throw new NotSupportedException();
    }

    /// <summary>
    /// Returns the WWW-Authenticate Digest parameters in a case-insensitive dictionary; the
    /// dictionary is empty apart from the server entry when the header is missing or has no Digest.
    /// </summary>
    private Dictionary<string, string> GetAuthenticationResponse(HttpWebResponse response)
    {
      Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
      string wwwAuthenticate = response.Headers[HttpResponseHeader.WwwAuthenticate];

      if (!string.IsNullOrEmpty(wwwAuthenticate))
      {
        int index = wwwAuthenticate.IndexOf(DigestKey, StringComparison.InvariantCultureIgnoreCase);

        if (index != -1)
        {
          // Skips the word Digest plus one separator character. For 'Digest realm="x", nonce="y"',
          // the text from realm onward is parsed as comma-separated pairs.
          index += DigestKey.Length + 1;

          UriQueryParser.Parse(values, wwwAuthenticate.Substring(index), ",");
        }
      }

      // Always overwrites any server entry parsed from the header with the host of the response
      // URI.
      values[ServerKey] = response.ResponseUri.Host;

      return values;
    }

    // Prompt for authentication
    private bool PromptForCredentials(string server, string realm, string domain, ref string username, ref string password)
    {
      // Non-interactive processes never show the dialog, so SendWorker returns the 401 response
      // instead.
      if (!Environment.UserInteractive)
        return false;

      if (string.IsNullOrEmpty(server)) server = Resource.Unknown;
      if (string.IsNullOrEmpty(realm))
      {
        realm = Resource.Unknown;
      }
      else
      {
        // Strips the first and last characters when the value starts with a quote; for example,
        // "\"corp\"" becomes "corp". The same rule applies to domain below.
        if (realm.StartsWith("\""))
          realm = realm.Substring(1, realm.Length - 2);
      }
      if (string.IsNullOrEmpty(domain))
      {
        domain = Resource.Unknown;
      }
      else
      {
        if (domain.StartsWith("\""))
          domain = domain.Substring(1, domain.Length - 2);
      }

      GetUserCredentials dialog = new GetUserCredentials(server, realm, domain);
      dialog.Username = username;
      // The current username pre-fills the dialog; the ref values change only when the user
      // confirms.
      if (dialog.ShowDialog(_oOwner) == DialogResult.OK)
      {
        username = dialog.Username;
        password = dialog.Password;
        return true;
      }

      return false;
    }

    #endregion

    /// <summary>
    /// Search order is the cache, then the machine's personal store, then a per-host .cer file,
    /// then the default certificate file. Whatever is found, including null, is cached for the
    /// host.
    /// </summary>
    public static X509Certificate2 GetCertificate(string host)
    {
      X509Certificate2 certificate;
      // The lock is held through the store and file reads, so concurrent callers for any host wait
      // on one another.
      lock (_oHostToCertificate)
      {
        Trace.WriteLine(Category.Debug, "Looking in certificate cache for: " + host);

        if (!_oHostToCertificate.TryGetValue(host, out certificate))
        {
          Trace.WriteLine(Category.Debug, "No certificate found in cache");

          certificate = null;
          X509Store store = new X509Store(CertficateStore, CertificateLocation);

          try
          {
            store.Open(OpenFlags.ReadOnly);

            string subject = string.Format(SDataSubject, host);
            foreach (X509Certificate2 cert in store.Certificates)
            {
              // A store certificate must have exactly the configured root authority as its issuer
              // and a subject of the form CN=host.
              if (cert.Issuer != Settings.Default.RootAuthority)
                continue;

              if (string.Compare(cert.Subject, subject, true) == 0)
              {
                Trace.WriteLine(Category.Debug, "Found Certificate");
                certificate = cert;
                break;
              }
            }
          }
          catch (Exception exception)
          {
            // Store errors are logged, and the search falls through to the certificate files.
            Trace.TraceError(Category.Exception, string.Format("Enumerating certificate stores: {0}", exception.Message));
          }
          finally
          {
            store.Close();
          }

          // Try for a server specific file
          if (certificate == null)
          {
            // The per-host file lives in the certificates subfolder of the settings folder; for
            // example, host "srv1" maps to srv1.cer there.
            string serverSpecificFilename = Path.Combine(Path.Combine(Configuration.SettingsFolder, CertificateFolder), host + DefaultCertificateFilenameExtension);

            Trace.WriteLine(Category.Debug, "Trying server specific filename: " + serverSpecificFilename);

            if (File.Exists(serverSpecificFilename))
            {
              try
              {
                certificate = new X509Certificate2(serverSpecificFilename);
              }
              catch (Exception exception)
              {
                Trace.TraceError(Category.Warning,
                                 string.Format(Resource.ErrorLoadingCertficiate, host, exception.Message));
              }
            }

            if (certificate == null)
            {
              string defaultFilename = Path.Combine(Path.Combine(Configuration.SettingsFolder, CertificateFolder),
                                                    DefaultCertificateFilename);

              Trace.WriteLine(Category.Debug, "Trying default filename: sage.sdata.cer");

              if (File.Exists(defaultFilename))
              {
                try
                {
                  certificate = new X509Certificate2(defaultFilename);
                }
                catch (Exception exception)
                {
                  Trace.TraceError(Category.Warning,
                                   string.Format(Resource.ErrorLoadingCertficiate, host, exception.Message));
                }
              }
              else
              {
                Trace.WriteLine(Category.Debug, "DefaultCertificateFilename does not exist");
              }
            }
          }

          // Null is stored too, so later calls for the same host skip the search.
          _oHostToCertificate[host] = certificate;
        }

        return certificate;
      }
    }
  }
}
