/*
 * Handles each HTTP request the service's web servers accept. Host creates a ProtocolRequest for
 * every request; ProtocolRequest works out the verb, the SData URI and the content type, then
 * hands itself to the messaging service. While that runs, the messaging service can read the body
 * through a RequestStream and write a response into a memory buffer; both are created only when
 * first asked for. Authentication is parsed from the request when the User property is first read.
 * A failed check sends a Basic or Digest challenge and throws UnauthorizedAccessException, which
 * OnProcess catches so it can finish the response. Program is the process entry point that runs
 * SDataService.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.ServiceProcess;

using Sage.Integration.Messaging.Model;
using Sage.Utilities;
using Diagnostics = Sage.Integration.Diagnostics;
using Syndication = Sage.Common.Syndication;

namespace Sage.SData.Service
{
    /// <summary>
    /// Holds the credentials parsed from one request and checks them. The constructor parses them
    /// at once, so every field is fixed after construction; fields the request did not supply stay
    /// null.
    /// </summary>
    class UserAuthentication : Integration.Messaging.Model.IUserAuthentication, IProducerUserAuthentication
    {
        /// <summary>
        /// Stays Unknown when no credentials were found, and Validate then always returns Invalid.
        /// </summary>
        enum AuthenticationType
        {
            Unknown,
            Digest,
            Basic,
        }

        private const string DigestKey = "Digest";
        private const string BasicKey = "Basic";

        private const string RealmKey = "realm";
        private const string UsernameKey = "username";
        private const string NonceKey = "nonce";
        private const string CNonceKey = "cnonce";
        private const string OpaqueKey = "opaque";
        private const string ResponseKey = "response";
        private const string UriKey = "uri";
        /// <summary>
        /// Under the digest standard, "nc" is the nonce count. It is stored as sent and fed
        /// unchanged into the response hash.
        /// </summary>
        private const string RetryCountKey = "nc";
        private const string DomainKey = "domain";
        private const string AlgorithmKey = "algorithm";
        private const string QopKey = "qop";
        
        private const string StaleKey = "stale";

        //Known values
        private const string AlgorithmValue = "MD5";
        private const string QopValue = "auth";

        //Query keys
        private const string Username = "username";
        private const string Password = "password";
       
        //Digest responses by the service
        private static string DigestResponse = "Digest realm=\"sdata\", domain=\"{0}\", nonce=\"{1}\", opaque=\"{2}\", stale=\"{3}\", algorithm=MD5, qop=\"auth\"";
        /// <summary>
        /// Sent instead of the digest challenge when SSL is on or basic authentication is enabled
        /// in settings.
        /// </summary>
        private static string BasicResponse = "Basic realm=\"sdata\"";

        private ProtocolRequest _oRequest;
        private AuthenticationType _eAuthenticationType = AuthenticationType.Unknown;
        private string _strRealm;
        private string _strUsername;
        private string _strNonce;
        private string _strCNonce;
        private string _strOpaque;
        private string _strResponse;
        private string _strDomain;
        private string _strAlgorithm;
        private string _strQop;
        private string _strUri;
        private string _strRetryCount;
        /// <summary>
        /// Set only for Basic credentials, taken from the Authorization header or from the SSL
        /// query string. Basic validation and GetPassword both compare against or return this value
        /// directly.
        /// </summary>
        private string _strPassword; //holds the inflight password until we get the compute to the users password
        private bool _bIsSSLEnabled;

        //Constructor
        public UserAuthentication(ProtocolRequest request, bool isSSLEnabled)
        {
            _oRequest = request;
            _bIsSSLEnabled = isSSLEnabled;

            //Parse the header
            ParseRequest();

        }

        private bool IsSSLEnabled
        {
            get { return _bIsSSLEnabled; }
        }

        #region IUserAuthentication Members

        string IUserAuthentication.Username
        {
            get { return _strUsername; }
        }

        string IUserAuthentication.Domain
        {
            get { return _strDomain; }
        }

        string IUserAuthentication.Opaque
        {
            get { return _strOpaque; }
        }

        /// <summary>
        /// Returns Invalid unless the password is not null, a username was parsed and the realm
        /// equals "sdata" ignoring case. Digest requests also need qop "auth". Basic requests need
        /// an exact, case-sensitive match with the password sent by the client.
        /// </summary>
        AuthenticationValidateResult IUserAuthentication.Validate(string password)
        {
            if (password != null && !String.IsNullOrEmpty(_strUsername))
            {
                if (String.Compare(_strRealm, "sdata", true) == 0)
                {
                    switch (_eAuthenticationType)
                    {
                        case AuthenticationType.Digest:
                            if (String.Compare(_strQop, QopValue, true) == 0)
                                return ValidateDigest(password);
                            break;

                        case AuthenticationType.Basic:
                            if (password == _strPassword)
                                return AuthenticationValidateResult.Valid;
                            break;
                    }
                }
            }

            return AuthenticationValidateResult.Invalid;
        }

        /// <summary>
        /// The argument is used directly as HA1, so callers must pass the stored hash rather than
        /// the plain password. A stale nonce is reported before any hashing, so RespondUnauthorized
        /// can set stale="true" and the client can retry with the same credentials.
        /// </summary>
        private AuthenticationValidateResult ValidateDigest(string hash)
        {
            //Check to see if the nonce is stale
            if (DigestManagement.IsStale(_oRequest, _strNonce))
                return AuthenticationValidateResult.Stale;

            // HA1 = MD5(username:realm:password), already computed and stored for the user.
            string a1 = hash; // MD5(username:realm:password)
            // HA2 = MD5(method:uri), using the verb of this request and the uri value the client
            // put in its header.
            string a2 = HashHelper.ComputeHash(_oRequest.GetHttpVerbName() + ":" + _strUri);
            // This is the digest formula for qop=auth: MD5(HA1:nonce:nc:cnonce:qop:HA2), built
            // from the header values exactly as the client sent them.
            string response = HashHelper.ComputeHash(a1 + ":" + _strNonce + ":" + _strRetryCount + ":" + _strCNonce + ":" + _strQop + ":" + a2);

            // Plain ordinal string equality, so the computed hex text must match the client's
            // response character for character.
            return response == _strResponse ? AuthenticationValidateResult.Valid : AuthenticationValidateResult.Invalid;
        }

        /// <summary>
        /// Writes the WWW-Authenticate challenge and a 401 status, then never returns normally. The
        /// thrown exception is what stops the messaging pipeline.
        /// </summary>
        void IUserAuthentication.RespondUnauthorized(AuthenticationValidateResult reason, string domain, string opaque, string message)
        {
            // Basic is chosen over Digest whenever SSL is on, or when the
            // EnableBasicAuthentication setting is true.
            if (IsSSLEnabled || Sage.SData.Service.Properties.Settings.Default.EnableBasicAuthentication)
            {
                //We'll access the service using the basic details
                string resp = BasicResponse;
                ((IProtocolResponse)_oRequest).SendKnownResponseHeader(System.Net.HttpResponseHeader.WwwAuthenticate, resp);
            }
            else
            {
                // Creates a fresh nonce for the challenge. The opaque value passed in is given to
                // DigestManagement, which returns the opaque value to send.
                DigestManagement.DigestDetails details = DigestManagement.NewDigest(_oRequest, opaque);
                // The stale flag is "true" only when validation failed because the nonce had
                // expired. Any other reason sends "false".
                string resp = String.Format(DigestResponse, domain, details.UnauthorizedNonce, details.Opaque, (reason == AuthenticationValidateResult.Stale) ? "true" : "false");
                ((IProtocolResponse)_oRequest).SendKnownResponseHeader(System.Net.HttpResponseHeader.WwwAuthenticate, resp);
            }

            // The final argument is false here, while OnProcess's error path passes true; its
            // meaning sits in the base Request class.
            _oRequest.SendStatus(System.Net.HttpStatusCode.Unauthorized, message, false);
            // ProtocolRequest.OnProcess catches this and flushes the 401 response. It closes the
            // connection when keep-alive was not requested.
            throw new System.UnauthorizedAccessException();
        }

        #endregion

        #region IProducerUserAuthentication Members
        /// <summary>
        /// For Basic requests this returns the password the client sent. For Digest requests it
        /// returns the user's stored hash, which is the HA1 that ValidateDigest expects. It returns
        /// null when there is no username or no matching credentials.
        /// </summary>
        string IProducerUserAuthentication.GetPassword(string product, string companyDataset)
        {
            // Basic credentials carry the password itself, so no lookup is needed.
            if (_eAuthenticationType == AuthenticationType.Basic)
                return _strPassword;

            if (!String.IsNullOrEmpty(_strUsername))
            {
                //Find the password for the current user
                using (Integration.Client.ClientManager manager = new Integration.Client.ClientManager(product, String.Empty, String.Empty))
                {

                    // The lookup is skipped, and null is returned, when the client manager does
                    // not supply a producer management service.
                    Integration.Client.Model.IProducerManagementService managementService = manager.GetService(typeof(Integration.Client.Model.IProducerManagementService)) as Integration.Client.Model.IProducerManagementService;
                    if (managementService != null)
                    {
                        managementService.Product = product;
                        managementService.CompanyDataset = companyDataset;
                        Integration.Client.Model.IProducerUserCredentialsCollection users = managementService.Users;
                        if (users != null)
                        {
                            // Credentials are matched on product, company dataset and username
                            // together.
                            Integration.Client.Model.IProducerUserCredentials oCredentials = users.Find(product, companyDataset, _strUsername);
                            if (oCredentials != null)
                                return oCredentials.Hash;
                        }
                    }
                }
            }

            return null;
        }


        #endregion

        /// <summary>
        /// Fills the credential fields from the request. Over SSL a "username" query argument takes
        /// priority and makes the request Basic. Otherwise the Authorization header is read, and
        /// "Digest" is searched for before "Basic". Finding neither leaves the type Unknown.
        /// </summary>
        private void ParseRequest()
        {
            IProtocolRequest oRequest = _oRequest;

            // The service may allow us to authenticate using the various HTTP schemes
            if (IsSSLEnabled)
            {
                if (oRequest != null)
                {
                    // Only reached when SSL is enabled. A missing password query argument becomes
                    // an empty string, so a Basic comparison can still run.
                    if (oRequest.Uri.QueryArgs.TryGetValue("username", out _strUsername))
                    {
                        if (!oRequest.Uri.QueryArgs.TryGetValue(Password, out _strPassword))
                            _strPassword = string.Empty;

                        _eAuthenticationType = AuthenticationType.Basic;
                        _strRealm = "sdata";
                        return;
                    }
                }
            }

            // A null request, or a request with no Authorization header, yields no credentials;
            // the type stays Unknown.
            if (oRequest == null)
                return;

            string strAuthentication = oRequest.GetKnownRequestHeader(System.Net.HttpRequestHeader.Authorization);
            if (String.IsNullOrEmpty(strAuthentication))
                return;

            // Check if digest authentication and create the Digest object if it is
            int iIndex = strAuthentication.IndexOf(DigestKey, StringComparison.InvariantCultureIgnoreCase);
            // "Digest" is matched anywhere in the header, ignoring case, so it wins even if
            // "Basic" also appears.
            if (iIndex == -1)
            {
                // Adding the length of "Basic" plus one skips the scheme name and a single
                // separator. For "Basic <token>" the index goes from 0 to 6, the start of the
                // token.
                iIndex = strAuthentication.IndexOf(BasicKey, StringComparison.InvariantCultureIgnoreCase);
                if (iIndex != -1)
                {
                    //Skip over the "Basic" part
                    iIndex += BasicKey.Length + 1;
                    string sCredentials = strAuthentication.Substring(iIndex);
                    // The token is base64-decoded and read as ASCII. A malformed token throws a
                    // FormatException out of the constructor.
                    sCredentials = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(sCredentials));

                    //Username will be split on :
                    int iLocation = sCredentials.IndexOf(':');
                    // Only the first colon separates the two parts, so a password may itself
                    // contain colons. With no colon the whole string is the username and the
                    // password stays null.
                    if (iLocation != -1)
                    {
                        _strUsername = sCredentials.Substring(0, iLocation);
                        _strPassword = sCredentials.Substring(iLocation + 1);
                    }
                    else
                    {
                        _strUsername = sCredentials;
                    }

                    _eAuthenticationType = AuthenticationType.Basic;
                    _strRealm = "sdata";
                }
            }
            else
            {
                // The Digest type is set before parsing, so even an empty parameter list counts as
                // a Digest attempt.
                _eAuthenticationType = AuthenticationType.Digest;

                //Skip over the "Digest" part
                iIndex += DigestKey.Length + 1;
                // Parameters are split on commas by the syndication query parser, starting right
                // after "Digest" and one separator character.
                Dictionary<string, string> digestParameters = Syndication.UriQueryParser.Parse(strAuthentication.Substring(iIndex), ",");

                foreach (KeyValuePair<string, string> entry in digestParameters)
                {
                    string value = entry.Value;
                    if (value != null)
                    {
                        // Strips one leading and one trailing character when the value starts with
                        // a quote. For "\"abc\"" this gives "abc".
                        if (value.StartsWith("\"")) value = value.Substring(1, value.Length - 2);
                    }

                    // Keys are lower-cased before matching, so "Realm" and "REALM" both match.
                    // Unknown keys are ignored, and a repeated key keeps its last value.
                    switch (entry.Key.ToLower())
                    {
                        case RealmKey:
                            _strRealm = value;
                            break;

                        case UsernameKey:
                            _strUsername = value;
                            break;

                        case NonceKey:
                            _strNonce = value;
                            break;

                        case CNonceKey:
                            _strCNonce = value;
                            break;

                        case OpaqueKey:
                            _strOpaque = value;
                            break;

                        case ResponseKey:
                            _strResponse = value;
                            break;

                        case DomainKey:
                            _strDomain = value;
                            break;

                        case UriKey:
                            _strUri = value;
                            break;

                        case AlgorithmKey:
                            _strAlgorithm = value;
                            break;

                        case QopKey:
                            _strQop = value;
                            break;

                        case RetryCountKey:
                            _strRetryCount = value;
                            break;

                    }
                }
            }
        }
    }

    /// <summary>
    /// Connects the web server to the messaging service. It is passed as a type to the server
    /// constructor in SDataService, together with the messaging service it receives.
    /// </summary>
    public class Host : Common.Web.Server.Host
    {
        private Integration.Messaging.Model.IMessagingService _oMessaging;

        public Host(Integration.Messaging.Model.IMessagingService messaging)
        {
            _oMessaging = messaging;
        }

        public Integration.Messaging.Model.IMessagingService Messaging
        {
            get { return _oMessaging; }
        }

        /// <summary>
        /// Runs the whole SData pipeline on this request. Exceptions pass through to
        /// ProtocolRequest.OnProcess.
        /// </summary>
        internal void ProcessRequest(ProtocolRequest request)
        {
            _oMessaging.Process(request);
        }

        /// <summary>
        /// Every incoming request becomes a ProtocolRequest, so the protocol interfaces are always
        /// available on it.
        /// </summary>
        protected override Common.Web.Server.Request OnCreateRequestInstance(Common.Web.Server.Server server, Common.Web.Server.Connection connection)
        {
            return new ProtocolRequest(server, this, connection);
        }

    }

    /// <summary>
    /// One HTTP request, exposed to the messaging layer both as request and as response. The
    /// response is the same object, returned by the Response property.
    /// </summary>
    class ProtocolRequest : Common.Web.Server.Request, IProtocolRequest, IProtocolResponse
    {
        private const string GET = "GET";
        private const string PUT = "PUT";
        private const string POST = "POST";
        private const string DELETE = "DELETE";
        private const string ALT = "alt";

        /// <summary>
        /// Case-insensitive map shared by all requests and filled once in the static constructor.
        /// Verbs missing from it get 501 in OnPreProcess.
        /// </summary>
        private static IDictionary<string, RequestVerb> _oNameToVerb;

        /// <summary>
        /// Initializes the <see cref="ProtocolRequest"/> class.
        /// </summary>
        static ProtocolRequest()
        {
            //Map verb to the request type
            _oNameToVerb = new Dictionary<string, RequestVerb>(StringComparer.InvariantCultureIgnoreCase);
            // GET maps to Query, PUT to Update, POST to Create and DELETE to Delete; every other
            // verb is refused.
            _oNameToVerb[GET] = RequestVerb.Query;
            _oNameToVerb[PUT] = RequestVerb.Update;
            _oNameToVerb[POST] = RequestVerb.Create;
            _oNameToVerb[DELETE] = RequestVerb.Delete;
        }


        private RequestVerb _eVerb;
        private Syndication.SDataUri _oUri;
        private Host _oHost;
        private System.IO.Stream _oRequestStream;
        private Syndication.MediaType _eRequestContentType;
        private System.IO.MemoryStream _oResponseStream;
        private UserAuthentication _oUser;
        private BrowserCapabilities _oBrowser;

        public ProtocolRequest(Common.Web.Server.Server server, Common.Web.Server.Host host, Common.Web.Server.Connection connection)
            : base(server, host, connection)
        {
            _oHost = (Host)host;
        }

        /// <summary>
        /// Returns true only when the base class fully handled the request. Every other path
        /// returns false after writing a response.
        /// </summary>
        protected override bool OnProcess()
        {
            // Always call the base class first (necessary to ensure the verb does not cause an exception)
            try
            {
                // The base class goes first; if it reports the request handled, the SData pipeline
                // is skipped.
                if (base.OnProcess())
                    return true;

                // When pre-processing fails it has already sent an error status, so nothing else
                // is written here.
                if (!OnPreProcess())
                    return false;

                // Pass to the message service
                _oHost.ProcessRequest(this);

                OnPostProcess();

            }
            catch (UnauthorizedAccessException)
            {
                //The user has not provided a valid password, we need to complete this request and close down the connection
                // so they can try again on a different connection
                try
                {
                    // Passing true closes the connection. After a challenge that happens only when
                    // the client did not ask for keep-alive, and the client should
                    // re-authenticate.
                    FlushResponse(!Connection.KeepAlive); //Flush if they don't want to keep-alive, client should re-authenticate
                }
                catch
                {
                    //The connection may have been terminated by the client, don't cause an exception
                }
            }
            catch (Exception e)
            {
                // The error text lists the verb and the URI. The URI is empty when the failure
                // came before OnPreProcess built it.
                var sb = new System.Text.StringBuilder(Properties.Resources.ErrorExceptionCaught);
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.AppendFormat(Properties.Resources.ErrorVerb, _eVerb);
                sb.Append(Environment.NewLine);
                sb.AppendFormat(Properties.Resources.ErrorUri, _oUri != null ? _oUri.ToString() : String.Empty);

                var message = ExceptionHelper.FormatMessage(sb.ToString(), e);
                Diagnostics.Trace.TraceError(Diagnostics.Category.General, message);

                // Any other exception becomes a 500 response whose body is the formatted message,
                // including the exception details.
                SendStatus(System.Net.HttpStatusCode.InternalServerError, message, true);
            }
            finally
            {
                // Clean up resources
                if (_oRequestStream != null)
                {
                    // Both streams are released on every path, so a stream handed to the messaging
                    // layer must not be used after OnProcess returns.
                    _oRequestStream.Close();
                    _oRequestStream.Dispose();
                    _oRequestStream = null;
                }

                if (_oResponseStream != null)
                {
                    _oResponseStream.Close();
                    _oResponseStream.Dispose();
                    _oResponseStream = null;
                }
            }

            // Reached both after normal processing and after a caught exception.
            return false;
        }

        /// <summary>
        /// Fills the verb, URI and content type. Returns false after sending 501 for an unmapped
        /// verb, or 406 for an unrecognised Content-Type.
        /// </summary>
        private bool OnPreProcess()
        {
            // This writes a static configuration value on every request, so it reflects whichever
            // request set it last.
            Syndication.Configuration.UseSSL = Connection.IsSSL;

            // Get verb
            if (!_oNameToVerb.TryGetValue(GetHttpVerbName(), out _eVerb))
            {
                Diagnostics.Trace.TraceWarning(Diagnostics.Category.Issue, String.Format(Properties.Resources.ErrorUnknownVerb, GetHttpVerbName()));
                SendStatus(System.Net.HttpStatusCode.NotImplemented);
                return false;
            }

            // Get URI
            var path = GetPathInfo();
            // Without path info, the first segment of the URI path is dropped.
            if (String.IsNullOrEmpty(path))
            {
                // For example "/sdata/app/contract" has its next "/" at index 6, which leaves
                // "/app/contract"; the leading slash is stripped below.
                path = GetUriPath();

                // We may be encoded anywhere within the uri
                var i = path.IndexOf("/", 1);
                if (i != -1)
                    path = path.Substring(i);
            }

            // Path info and the trimmed path both lose their leading slash, so BuildLocalPath gets
            // "app/contract".
            if (path.StartsWith("/"))
                path = path.Substring(1);

            _oUri = new Syndication.SDataUri();
            _oUri.BuildLocalPath(path);
            _oUri.Query = GetQueryString();

            // Get content type (defaults to 'unknown' which means we'll have to interpret ourselves)
            _eRequestContentType = Syndication.MediaType.Unknown;
            // No Content-Type leaves the type Unknown, and the body format is then left for later
            // code to work out.
            string type = ((IProtocolRequest)this).GetKnownRequestHeader(System.Net.HttpRequestHeader.ContentType);
            if (!String.IsNullOrEmpty(type))
            {
                // An unrecognised Content-Type is refused with 406 rather than treated as Unknown.
                if (!Syndication.MediaTypeNames.TryGetMediaType(type, out _eRequestContentType))
                {
                    Diagnostics.Trace.TraceWarning(Diagnostics.Category.Issue, String.Format(Properties.Resources.ErrorRequestFormatUnknown, type));
                    SendStatus(System.Net.HttpStatusCode.NotAcceptable);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends the buffered body, if one was created, and then flushes. The connection closes
        /// when keep-alive was not requested or the status is not 200.
        /// </summary>
        private void OnPostProcess()
        {
            // Write buffered response content (if any written to the message context)
            if (_oResponseStream != null)
                SendResponseFromMemory(_oResponseStream.GetBuffer(), (int)_oResponseStream.Length);

            // Flush the response (and keep the connection if specified)
            FlushResponse(!Connection.KeepAlive || GetStatus() != System.Net.HttpStatusCode.OK);
        }

        #region IProtocolRequest Members

        RequestVerb Integration.Messaging.Model.IProtocolRequest.Verb
        {
            get { return _eVerb; }
        }

        Syndication.SDataUri Integration.Messaging.Model.IProtocolRequest.Uri
        {
            get { return _oUri; }
        }

        /// <summary>
        /// Created on first use from this request, with SSL taken from the parsed URI. It needs
        /// OnPreProcess to have set _oUri first.
        /// </summary>
        IUserAuthentication Integration.Messaging.Model.IProtocolRequest.User
        {
            get
            {
                if (_oUser == null)
                {
                    Integration.Server.Model.IIntegrationServer server = _oHost.Messaging.GetService(typeof(Sage.Integration.Server.Model.IIntegrationServer)) as Sage.Integration.Server.Model.IIntegrationServer;
                    _oUser = new UserAuthentication(this, _oUri.UseSSL);
                }

                return _oUser;
            }
        }

        IBrowserCapabilities Integration.Messaging.Model.IProtocolRequest.Browser
        {
            get
            {
                if (_oBrowser == null)
                {
                    _oBrowser = new BrowserCapabilities(Browser);
                }
                return _oBrowser;
            }
        }

        IProtocolResponse Integration.Messaging.Model.IProtocolRequest.Response
        {
            get { return this; }
        }

        /// <summary>
        /// The setter replaces the body stream; OnProcess closes whatever stream is set when it
        /// finishes.
        /// </summary>
        public System.IO.Stream Stream
        {
            set
            {
                _oRequestStream = value;
            }
            get
            {
                // Return the stream only if something has requested it
                if (_oRequestStream == null)
                {
                    // Created only when asked for, so requests whose body is never read never
                    // build a RequestStream.
                    _oRequestStream = new RequestStream(this);
                }
                return _oRequestStream;
            }
        }

        Syndication.MediaType IProtocolRequest.ContentType
        {
            get { return _eRequestContentType; }
        }

        string IProtocolRequest.GetKnownRequestHeader(System.Net.HttpRequestHeader index)
        {
            return GetKnownRequestHeader((int)index);
        }

        string IProtocolRequest.GetUnknownRequestHeader(string name)
        {
            return GetUnknownRequestHeader(name);
        }

        #endregion

        #region IProtocolResponse Members

        /// <summary>
        /// Everything written here is held in memory until OnPostProcess sends it in a single call.
        /// </summary>
        System.IO.Stream IProtocolResponse.Stream
        {
            get
            {
                // Return the stream only if something has requested it and its not explicitly enabled
                if (_oResponseStream == null)
                    _oResponseStream = new System.IO.MemoryStream();

                return _oResponseStream;
            }
        }

        System.Net.HttpStatusCode IProtocolResponse.StatusCode
        {
            get { return GetStatus(); }
            // Setting the status sends it straight away through SendStatus.
            set { SendStatus(value); }
        }

        void IProtocolResponse.SendKnownResponseHeader(System.Net.HttpResponseHeader index, String value)
        {
            SendKnownResponseHeader((int)index, value);
        }

        void IProtocolResponse.SendUnknownResponseHeader(String name, String value)
        {
            SendUnknownResponseHeader(name, value);
        }
        #endregion
    }

    /// <summary>
    /// Read-only, forward-only body stream. It returns the preloaded entity body first, then reads
    /// the rest from the connection, stopping at Content-Length.
    /// </summary>
    class RequestStream : System.IO.Stream
    {
        private ProtocolRequest _oRequest;
        private Int64 _lPos = 0;
        private Int64 _lLength;
        private byte[] _oPreloaded;
        private int _iPreloadedLength;

        /// <summary>
        /// Initializes a new instance of the <see cref="RequestStream"/> class.
        /// </summary>
        /// <param name="request">The request.</param>
        public RequestStream(ProtocolRequest request)
        {
            _oRequest = request;

            // Without a Content-Length header the length is -1. Read then returns 0 at once,
            // because the position 0 is already at or past -1. A non-numeric header makes
            // Int64.Parse throw.
            string type = _oRequest.GetKnownRequestHeader((int)System.Net.HttpRequestHeader.ContentLength);
            if (String.IsNullOrEmpty(type))
                _lLength = -1; //We don't know!
            else
                _lLength = Int64.Parse(type);

            // A null preload counts as zero preloaded bytes.
            _oPreloaded = request.GetPreloadedEntityBody();
            _iPreloadedLength = (_oPreloaded == null) ? 0 : _oPreloaded.Length;

        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void Flush()
        {
            //Do nothing
        }

        public override long Length
        {
            get { return _lLength; }
        }

        public override long Position
        {
            get
            {
                return _lPos;
            }

            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        /// <summary>
        /// Returns up to count bytes, never reading past Content-Length. It can return fewer bytes
        /// when the connection yields no more data. For example, with length 100, 40 preloaded
        /// bytes and count 100, the first pass copies 40 bytes and the next pass asks the
        /// connection for the remaining 60.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            //No more to read...
            if (_lPos >= _lLength)
                return 0;

            // Caps the request at the bytes left. With length 100, position 90 and count 50, count
            // becomes 10.
            if (_lPos + count > _lLength)
                count = (int)(_lLength - _lPos);

            int iTotalBytesRead = 0;
            // Loops until the capped count is filled or a read returns nothing.
            while (count > 0)
            {
                //The preload headers may return 0 length data, we need to let the preloaded headers get to the end of the
                //stream before we pull the actual content over.
                int iRead = 0;
                // The position doubles as the index into the preloaded array, since those bytes
                // are the start of the body.
                if (_oPreloaded != null)
                {
                    // Bytes of preload left to copy. Zero or less means the preload has been used
                    // up.
                    iRead = (int)(_oPreloaded.Length - _lPos);
                    if (iRead > 0)
                    {
                        if (count < iRead)
                            iRead = count;

                        // Copies no more than the requested count from the preload at the current
                        // position.
                        Array.Copy(_oPreloaded, _lPos, buffer, offset, iRead);
                    }
                    else
                    {
                        // Once the preload is used up it is dropped, so later passes go straight
                        // to the connection.
                        _oPreloaded = null;
                        iRead = 0;
                    }
                }

                //No preloaded content was read so read the standard content
                if (iRead == 0)
                    iRead = _oRequest.ReadEntityBody(buffer, offset, count);

                // Offset, remaining count and position all advance by the same amount, so the next
                // pass continues where this one ended.
                offset += iRead;
                count -= iRead;
                _lPos += iRead;

                //Cant add the count, because the read might have returned 0 which causes an infinite loop
                iTotalBytesRead += iRead;

                // A zero-byte read means the connection has no more data, so the loop ends with a
                // short result.
                if (iRead == 0)
                    break;
            }

            return iTotalBytesRead;
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void SetLength(long value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }


    /// <summary>
    /// Process entry point.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new SDataService() };
            // Blocks while the Service Control Manager drives the service's start, stop, pause and
            // power callbacks.
            ServiceBase.Run(ServicesToRun);

        }
    }
}
