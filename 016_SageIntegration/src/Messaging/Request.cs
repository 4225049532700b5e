/*
 * Wraps one incoming protocol request and serves as both its request view and its response view.
 * Initialise copies the verb, URI and content type, and splits a multipart encapsulation body into
 * a root body plus attached files. Process sets the thread-static Current, checks the request and
 * response formats against the invoker and runs the target. It then serializes whatever the target
 * left on the response (feed, entry, XML, HTML or tracking) into a memory buffer and copies that
 * buffer to the protocol response, wrapped in a multipart/related message when response files
 * exist. Response content type and culture are resolved lazily from the URI and the Accept and
 * Accept-Language headers, then cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Xml;
using Sage.Common.Syndication;
using Sage.Integration.Messaging.Model;
using Sage.Common.Metadata;

namespace Sage.Integration.Messaging
{
    /// <summary>
    /// One instance plays both roles, so Response returns this; the explicitly implemented
    /// IResponse members keep their own content type, serializer, stream and files, separate from
    /// the request members of the same name.
    /// </summary>
    public class Request : IRequest, IResponse, IDisposable
    {
        #region Private consts
        /// <summary>
        /// Accept value meaning any media type; it selects the shared all-types set instead of
        /// parsing the header.
        /// </summary>
        private const string AllAccept = "*/*";
        /// <summary>
        /// Prefix tested on the text before a semicolon in an Accept entry; when it matches, the
        /// text after the semicolon is taken as the media type.
        /// </summary>
        private const string AcceptParam = "q=";
        /// <summary>
        /// Pseudo language code which, if found first in the combined language list, selects the
        /// invariant culture.
        /// </summary>
        private const string InvariantCulture = "invariant";
        /// <summary>
        /// The static constructor casts each integer from 0 up to this count minus one to MediaType
        /// and marks it acceptable.
        /// </summary>
        private const int AllMediaTypesCount = 13;
        private static readonly char[] AcceptLanguageSeparators = new char[] { ',' };
        private static readonly char[] LanguageCodeSeparators = new char[] { '-' };
        #endregion Private consts

        #region Private static
        static IDictionary<MediaType, bool> _oAllMediaTypes;
        /// <summary>
        /// Shared empty result for requests without a User-Agent header, so the cache is non-null
        /// and the header is read only once.
        /// </summary>
        private static string[] EmptyUserAgents = new string[0];

        static Request()
        {
            // Only ContainsKey is ever asked of this set, so the stored true values carry no
            // meaning beyond presence.
            _oAllMediaTypes = new Dictionary<MediaType, bool>();
            for (int i = 0; i < AllMediaTypesCount; i++)
                _oAllMediaTypes[(MediaType)i] = true;
        }
        #endregion Private static

        #region Private members
        protected SDataUri _oUri;
        protected RequestVerb _eVerb;
        /// <summary>
        /// Starts as the protocol request's type and is replaced by the root part's type when a
        /// multipart body is split.
        /// </summary>
        protected MediaType _eContentType;

        private IMessagingService _oMessaging;
        private IProtocolRequest _oRequest;

        private IFeed _oResponseFeed;
        private FeedEntry _oResponseFeedEntry;
        /// <summary>
        /// Typed as object; ProcessResponse hands it to an XML serializer, and the $schema path
        /// stores a schema string here.
        /// </summary>
        private object _oResponseXml;
        private string _strResponseXmlStyleSheet;
        private string _strResponseHtml;
        private ITracking _oResponseTracking;
        private Diagnoses _oResponseDiagnoses;
        private IMediaTypeSerializer _oResponseSerializer;
        /// <summary>
        /// Buffer that the response is serialized into. OnPostProcessRequest disposes it and sets
        /// it to null after writing it out, which stops Dispose from copying it a second time.
        /// </summary>
        private Stream _oResponseStream;
        private IList<AttachedFile> _oResponseFiles;

        private CultureInfo _oResponseCulture;
        /// <summary>
        /// Null means not yet resolved; filled by the IResponse.ContentType getter or set directly
        /// by its setter.
        /// </summary>
        private MediaType? _eResponseContentType;
        /// <summary>
        /// Built on the first IsResponseAcceptable call from the Accept header, then reused for
        /// every later call on this request.
        /// </summary>
        private IDictionary<MediaType, bool> _oAcceptable;
        private string[] _oUserAgents;

        private IMediaTypeSerializer _oRequestSerializer;
        private Stream _oRequestStream;
        /// <summary>
        /// Parsed multipart body, kept so it can be disposed once the response is written or the
        /// request is disposed.
        /// </summary>
        private MimeMessage _oMultipart;
        private IList<AttachedFile> _oFiles;
        #endregion Private members

        #region Properties for IRequest
        /// <summary>
        /// Each thread sees its own Current; Process saves the previous value and restores it in a
        /// finally block, so a nested Process on the same thread gives the outer request back.
        /// </summary>
        [ThreadStatic]
        static IRequest _oCurrent;
        public static IRequest Current { get { return _oCurrent; } internal set { _oCurrent = value; } }

        public Request(IMessagingService messaging, IProtocolRequest request)
        {
            Initialise(messaging, request);
        }

        public Request(IMessagingService messaging, IProtocolRequest request, SDataUri uri)
        {
            Initialise(messaging, request, uri);
        }

        /// <summary>
        /// Leaves every field unset; Initialise has to run before most members are used, since many
        /// of them dereference _oRequest.
        /// </summary>
        public Request()
        {
        }


        //NOTE: This is used for unit testing so you can test request functionality
        //      without having to start a full messaging service.
        internal void Initialise(IMessagingService messaging, IProtocolRequest request)
        {
            // Uses the protocol request's own URI as the requested URI.
            Initialise(messaging, request, request.Uri);
        }

        internal void Initialise(IMessagingService messaging, IProtocolRequest request, SDataUri uri)
        {
            _oMessaging = messaging;
            _oRequest = request;
            // Builds a new URI object from the given one, rather than storing the caller's
            // instance.
            _oUri = new SDataUri(uri);
            _eVerb = request.Verb;
            _eContentType = request.ContentType;
            _oRequestStream = request.Stream;

            string boundary;
            string contentType = request.GetKnownRequestHeader(HttpRequestHeader.ContentType);
            // The body is split only when the media type is Encapsulation and the Content-Type
            // header carries a non-empty boundary; otherwise the raw request stream stays the
            // body.
            if (_eContentType == MediaType.Encapsulation && TryGetMultipartBoundary(contentType, out boundary))
            {
                _oMultipart = MimeMessage.Parse(_oRequestStream, boundary);
                bool isFirst = true;
                if (_oMultipart.Count > 0)
                {
                    foreach (MimePart part in _oMultipart)
                    {
                        // The first part becomes the request body only if it has no
                        // Content-Disposition; every other part, including a first part that has
                        // one, goes to Files. Example: parts [root document, file A] give the root
                        // as the body and A as the single file.
                        if (isFirst && part.ContentDisposition == null)
                        {
                            _eContentType = MediaTypeNames.GetMediaType(part.ContentType);
                            _oRequestStream = part.Content;
                        }
                        else
                        {
                            Files.Add(new AttachedFile(part));
                        }
                        isFirst = false;
                    }
                    // In case of empty root use a new empty request stream
                    if (_oRequestStream == request.Stream)
                    {
                        _oRequestStream = new MemoryStream();
                    }
                }
                else
                {
                    // A multipart body with no parts at all leaves the target an empty body rather
                    // than the raw stream.
                    _oRequestStream = new MemoryStream();
                }
            }
            // Every request gets a fresh buffer; nothing is written to the protocol response until
            // post-processing or Dispose.
            _oResponseStream = new MemoryStream();
        }
        /// <summary>
        /// A malformed header makes the ContentType constructor throw FormatException, which is
        /// turned into false. A header without a boundary parameter also returns false.
        /// </summary>
        static bool TryGetMultipartBoundary(string contentType, out string boundary)
        {
            try
            {
                var type = new System.Net.Mime.ContentType(contentType);
                boundary = type.Boundary;
                return !String.IsNullOrEmpty(boundary);
            }
            catch (System.FormatException)
            {
                boundary = null;
                return false;
            }
        }

        /// <summary>
        /// The implementation of the messaging service on which this request is being handled.
        /// </summary>
        public IMessagingService Messaging { get { return _oMessaging; } }

        /// <summary>
        /// The HTTP verb being used to make this request.
        /// </summary>
        public RequestVerb Verb { get { return _eVerb;} }

        /// <summary>
        /// The requested URI.
        /// </summary>
        public SDataUri Uri { get { return _oUri; } }

        /// <summary>
        /// The user who has made this request
        /// </summary>
        public IUserAuthentication User { get { return _oRequest.User; } }

        ///<summary>
        ///  Browser is only required if the user agents is a browser.
        ///  If the user agent is a server it may not be able to give us 
        ///  a browser object
        ///</summary>
        public IBrowserCapabilities Browser { get { return _oRequest == null ? null : _oRequest.Browser; } }

        /// <summary>
        /// The response object for this request.
        /// </summary>
        public IResponse Response { get { return this; } }

        /// <summary>
        /// Gives direct access to the underlying protocol request, for example its headers and its
        /// response.
        /// </summary>
        public IProtocolRequest Protocol { get { return _oRequest; } }

        /// <summary>
        /// Splits the User-Agent header on semicolons and trims each piece, e.g. "a; b" gives ["a",
        /// "b"]. The result is cached for the life of the request.
        /// </summary>
        public string[] UserAgents { get
        {
            if (_oUserAgents == null)
            {
                string agent = _oRequest.GetKnownRequestHeader(HttpRequestHeader.UserAgent);
                if (!String.IsNullOrEmpty(agent))
                {
                    List<string> agents = new List<string>();
                    foreach (string a in agent.Split(';'))
                        agents.Add(a.Trim());
                    _oUserAgents = agents.ToArray();
                }
                else
                {
                    _oUserAgents = EmptyUserAgents;
                }
            }
            return _oUserAgents;
        } }

        /// <summary>
        /// Stream used to read the content sent with the request.
        /// </summary>
        public Stream Stream { get { return _oRequestStream; } set { _oRequestStream = value; } }

        /// <summary>
        /// Content type of request.
        /// </summary>
        public MediaType ContentType { get { return _eContentType;} }
        /// <summary>
        /// Created once from the request content type. That type does not change after Initialise,
        /// so the cached serializer stays consistent with it.
        /// </summary>
        public IMediaTypeSerializer Serializer { get {
            if (_oRequestSerializer == null) _oRequestSerializer = MediaTypeSerializer.CreateInstance(_eContentType);
            return _oRequestSerializer;
        } }

        /// <summary>
        /// Created on first access, which lets Initialise call Files.Add without any prior setup.
        /// </summary>
        public IList<AttachedFile> Files { get { return _oFiles ?? (_oFiles = new List<AttachedFile>()); } }
        #endregion Properties for IRequest

        #region Properties for IResponse
        /// <summary>
        /// Resolution order: with no "format" query parameter, a single Accept value that maps to a
        /// MediaType wins; in every other case the URI's Format is used. Example: an Accept of "a,
        /// b" contains a comma, so it is ignored here and the URI format applies. The setter
        /// overrides the cached choice.
        /// </summary>
        MediaType IResponse.ContentType { get {
            if (!_eResponseContentType.HasValue)
            {
                //First look at the format in the query string.
                if (_oUri["format"] == null)
                {
                    string strAccept = _oRequest.GetKnownRequestHeader(HttpRequestHeader.Accept);
                    // A list of types is never interpreted here; only IsResponseAcceptable parses
                    // comma-separated Accept lists.
                    if (!String.IsNullOrEmpty(strAccept) && !strAccept.Contains(","))
                    {
                        MediaType eAccept;
                        if (MediaTypeNames.TryGetMediaType(strAccept, out eAccept))
                        {
                            _eResponseContentType = eAccept;
                        }
                    }
                }

                //if there is no accept header or it cannot be mapped to our types use the format from the uri
                if (!_eResponseContentType.HasValue)
                {
                    _eResponseContentType = _oUri.Format;
                }
            }
            return _eResponseContentType.Value;
        } set
        {
            _eResponseContentType = value;
        } }
        IMediaTypeSerializer IResponse.Serializer { get {
            // Built from the response content type as it stands on first access and then kept.
            // Changing ContentType later does not replace it, which is why OnPreProcessRequest
            // sets both.
            if (_oResponseSerializer == null) _oResponseSerializer = MediaTypeSerializer.CreateInstance(Response.ContentType);
            return _oResponseSerializer;
        } set {
            _oResponseSerializer = value;
        } }
        Stream IResponse.Stream { get { return _oResponseStream; } }
        /// <summary>
        /// The status code lives on the protocol response, not on this object.
        /// </summary>
        HttpStatusCode IResponse.StatusCode { get { return _oRequest.Response.StatusCode; } set { _oRequest.Response.StatusCode = value; } }
        IFeed IResponse.Feed { get { return _oResponseFeed; } set { _oResponseFeed = value; } }
        object IResponse.Xml { get { return _oResponseXml; } set { _oResponseXml = value; } }
        string IResponse.XmlStyleSheet { get { return _strResponseXmlStyleSheet; } set { _strResponseXmlStyleSheet = value; } }
        string IResponse.Html { get { return _strResponseHtml; } set { _strResponseHtml = value; } }
        ITracking IResponse.Tracking { get { return _oResponseTracking; } set { _oResponseTracking = value; } }
        FeedEntry IResponse.FeedEntry { get { return _oResponseFeedEntry; } set { _oResponseFeedEntry = value; } }
        Diagnoses IResponse.Diagnoses { get { return _oResponseDiagnoses; } set { _oResponseDiagnoses = value; } }
        /// <summary>
        /// Created on first access; OnPostProcessRequest reads the field directly, so checking for
        /// files never creates an empty list.
        /// </summary>
        IList<AttachedFile> IResponse.Files { get { return _oResponseFiles ?? (_oResponseFiles = new List<AttachedFile>()); } }
        IProtocolResponse IResponse.Protocol { get { return _oRequest.Response; } }
        /// <summary>
        /// Candidates come from the URI language first, then Accept-Language. The first candidate
        /// that is "invariant" or names a known culture wins; none gives the invariant culture, and
        /// a neutral culture is made specific. Example: no URI language and a header of "fr,en-gb"
        /// give ["fr", "en-GB"]; "fr" is neutral, so CreateSpecificCulture("fr") is returned.
        /// </summary>
        CultureInfo IResponse.Culture { get {
            if (_oResponseCulture == null)
            {
                //Compose list of accept-language values in the order they should be considered.  This basically means the
                //filtered list (i.e {en-GB} for a URI ending in [en-GB]), with the accept-language
                //header values appended to the end
                string strLanguage = _oUri.Language;
                string strAcceptLanguage = _oRequest.GetKnownRequestHeader(HttpRequestHeader.AcceptLanguage);
                List<string> lstLanguageCodes = new List<string>();
                CultureInfo oCultureInfo = null;
                AddLanguageCodesToList(strLanguage, lstLanguageCodes);
                AddLanguageCodesToList(strAcceptLanguage, lstLanguageCodes);

                foreach (string strLanguageCode in lstLanguageCodes)
                {
                    if (strLanguageCode == InvariantCulture)
                    {
                        oCultureInfo = CultureInfo.InvariantCulture;
                        break;
                    }

                    try
                    {
                        // Unknown names make GetCultureInfo throw an ArgumentException-derived
                        // exception, which the catch swallows so the next candidate is tried. An
                        // entry such as "en;q=0.8" keeps its parameter text and ends up skipped
                        // this way.
                        oCultureInfo = CultureInfo.GetCultureInfo(strLanguageCode);
                        if (oCultureInfo != null)
                        {
                            break;
                        }
                    }
                    catch (ArgumentException) { }    // Ignore gracefully
                }

                //Ensure we always return a culture info by defaulting to invariant if the language info doesn't create a culture info
                if (oCultureInfo == null)
                {
                    _oResponseCulture = CultureInfo.InvariantCulture;
                }
                else if (oCultureInfo.IsNeutralCulture)
                {
                    //We might be building a culture info of e.g en-* from a header of 'en', but we need to ensure a specific
                    //culture so we can format things in a predictable way for the client, while still representing the
                    //right culture in the header  (i.e we want to say to the client: 'your 'en' request has been fulfilled by
                    //'en-US' and will be formatted as such'
                    _oResponseCulture = CultureInfo.CreateSpecificCulture(oCultureInfo.Name);
                }
                else
                {
                    _oResponseCulture = oCultureInfo;
                }

            }
            return _oResponseCulture;
        } set {
            // Null maps to the invariant culture, so the getter never hands back null once it has
            // been set.
            if (value != null) _oResponseCulture = value;
            else _oResponseCulture = CultureInfo.InvariantCulture;
        } }

        bool IResponse.IsResponseAcceptable(MediaType mediaType)
        {
            if (_oAcceptable == null)
            {
                string strAccept = _oRequest.GetKnownRequestHeader(HttpRequestHeader.Accept);
                if (strAccept == Request.AllAccept || String.IsNullOrEmpty(strAccept))
                {
                    //If user can accept every kind then it's true
                    _oAcceptable = _oAllMediaTypes;
                }
                else
                {
                    _oAcceptable = new Dictionary<MediaType, bool>();
                    foreach (string mediaTypes in strAccept.Split(','))
                    {
                        string strMediaType;
                        int semicolonIndex = mediaTypes.IndexOf(';');
                        if (semicolonIndex != -1)
                        {
                            string testMediaType = mediaTypes.Substring(0, semicolonIndex).Trim();
                            string param = mediaTypes.Substring(semicolonIndex + 1).Trim();

                            // The text before the semicolon is used unless it starts with "q=", in
                            // which case the parameter text after the semicolon is used as the
                            // type.
                            strMediaType = testMediaType.StartsWith(Request.AcceptParam) ? param : testMediaType;

                            MediaType eVal;
                            // The whole trimmed entry, parameters included, is also tried as a
                            // media type name and recorded if it maps.
                            if (semicolonIndex != -1 && MediaTypeNames.TryGetMediaType(mediaTypes.Trim(), out eVal))
                                _oAcceptable[eVal] = true;
                        }
                        else
                        {
                            strMediaType = mediaTypes.Trim();
                        }
                        if (strMediaType == Request.AllAccept)
                        {
                            _oAcceptable = _oAllMediaTypes;
                            break;
                        }
                        MediaType eMediaType;
                        if (MediaTypeNames.TryGetMediaType(strMediaType, out eMediaType))
                            _oAcceptable[eMediaType] = true;
                    }
                }
            }
            // Entries that do not map to a MediaType are never added, so they can never match.
            return _oAcceptable.ContainsKey(mediaType);
        }

        /// <summary>
        /// Sets the protocol status and the diagnoses together, for callers reporting a failure
        /// through the response.
        /// </summary>
        void IResponse.SetStatusCode(HttpStatusCode statusCode, Diagnoses diagnoses)
        {
            _oRequest.Response.StatusCode = statusCode;
            _oResponseDiagnoses = diagnoses;
        }

        /// <summary>
        /// Copies any response buffer not yet written out to the protocol response, then releases
        /// the multipart body. After a normal Process the buffer is already null, so only the
        /// multipart disposal remains.
        /// </summary>
        public void Dispose()
        {
            if (_oResponseStream != null)
            {
                // Serializers leave the position at the end, so the buffer is rewound before
                // copying.
                _oResponseStream.Seek(0, SeekOrigin.Begin);
                CopyStream(_oResponseStream, _oRequest.Response.Stream);
            }
            if (_oMultipart != null)
            {
                _oMultipart.Dispose();
                _oMultipart = null;
            }
        }
        #endregion Properties for IResponse

        #region internal methods
        /// <summary>
        /// Current points at this request during pre-processing, the target call and
        /// post-processing, and the finally block restores the previous value even when one of them
        /// throws.
        /// </summary>
        internal void Process(RequestTargetRegistration.RequestTargetInvoker invoker)
        {
            IRequest oOld = Current;
            Current = this;
            try
            {
                // A false result means pre-processing already produced the whole response (the
                // $schema case), so the target is not invoked.
                if (OnPreProcessRequest(invoker))
                {
                    invoker.Invoke(this);
                    OnPostProcessRequest();
                }
            }
            finally
            {
                Current = oOld;
            }
        }
        #endregion internal methods

        #region private methods
        /// <summary>
        /// Rejects a request body type the invoker cannot read with 415. If the invoker cannot
        /// produce the chosen response type, it falls back to the invoker's default, or fails with
        /// 406 when the client does not accept that default. It presets the status to Created for
        /// POST and OK otherwise.
        /// </summary>
        private bool OnPreProcessRequest(RequestTargetRegistration.RequestTargetInvoker invoker)
        {
            if (!invoker.IsRequestAcceptable(ContentType))
                throw new DiagnosesException(Severity.Error, String.Format(Sage.Integration.Server.Properties.Resources.ErrorRequestFormatNotAcceptable, ContentType.ToString()), DiagnosisCode.Unsupported, HttpStatusCode.UnsupportedMediaType);
            if (!invoker.IsResponseAcceptable(Response.ContentType))
            {
                MediaType defType = invoker.DefaultAccept;
                if (!Response.IsResponseAcceptable(defType))
                    throw new DiagnosesException(Severity.Error, String.Format(Sage.Integration.Server.Properties.Resources.ErrorResponseFormatNotAcceptable, defType.ToString()), DiagnosisCode.Unsupported, HttpStatusCode.NotAcceptable);
                Response.ContentType = defType;
                // The serializer is replaced along with the content type because the cached one
                // may have been built for the rejected type.
                Response.Serializer = MediaTypeSerializer.CreateInstance(defType);
            }
            if (Verb == RequestVerb.POST)
                Response.StatusCode = HttpStatusCode.Created;
            else
                Response.StatusCode = HttpStatusCode.OK;
            
            // A final path segment of "$schema" on a target with a schema type answers with that
            // schema as XML instead of calling the target.
            if (invoker.TargetMethod != null && invoker.TargetMethod.SchemaType != null &&
                Uri.PathSegments[Uri.PathSegments.Length-1].Text == "$schema")
            {
                string schema = MetadataManager.GetSchema(invoker.TargetMethod.SchemaType);
                Response.ContentType = MediaType.Xml;
                Response.Xml = schema;
                // Writes the schema out right away; returning false then skips the target and the
                // second post-processing call.
                OnPostProcessRequest();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Serializes the response into the buffer, rewinds it, and sends it either as the root of
        /// a multipart/related message (when response files exist) or as a plain copy. The
        /// request's multipart body is disposed in the finally block even if writing fails.
        /// </summary>
        private void OnPostProcessRequest()
        {
            try
            {
                ProcessResponse(Response, this);
                _oResponseStream.Seek(0, SeekOrigin.Begin);
                if (_oResponseFiles != null && _oResponseFiles.Count > 0)
                {
                    // The root part takes the response content type, while the header sent becomes
                    // multipart/related with the message's boundary. ProcessResponse skips its own
                    // Content-Type header when files exist, so this is the only one sent.
                    string strResponseContentType = MediaTypeNames.GetMediaType(((IResponse)this).ContentType);
                    using (MimeMessage message = new MimeMessage(new MimePart(_oResponseStream) { ContentType = strResponseContentType }))
                    {
                        System.Net.Mime.ContentType multipartType = new System.Net.Mime.ContentType("multipart/related");
                        multipartType.Boundary = message.Boundary;
                        strResponseContentType = multipartType.ToString();
                        foreach (AttachedFile file in _oResponseFiles)
                        {
                            // Files without a content type are sent as application/octet-stream.
                            string ct = !String.IsNullOrEmpty(file.ContentType) ? file.ContentType : "application/octet-stream";
                            MimePart part = new MimePart(file.Stream)
                                                {
                                                    ContentType = ct,
                                                    ContentTransferEncoding = "binary",
                                                    ContentDisposition = file.ContentDisposition
                                                };
                            message.Add(part);
                        }
                        message.WriteTo(_oRequest.Response.Stream);
                        _oRequest.Response.SendKnownResponseHeader(HttpResponseHeader.ContentType, strResponseContentType);
                    }
                }
                else
                {
                    CopyStream(_oResponseStream, _oRequest.Response.Stream);
                }
                _oResponseStream.Dispose();
                _oResponseStream = null;
            }
            finally
            {
                if (_oMultipart != null)
                {
                    _oMultipart.Dispose();
                    _oMultipart = null;
                }
            }
        }

        /// <summary>
        /// Copies from the input's current position to its end in 4096-byte chunks; it neither
        /// rewinds the input nor flushes the output.
        /// </summary>
        private static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[4096];
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Unused status means none was set: the entry's own status is used if it has one,
        /// otherwise Created for POST and OK for other verbs. Location and ETag headers come from
        /// the feed entry. The first non-null of feed or entry, Xml, Html and Tracking is
        /// serialized; if all are null it returns without sending a Content-Type.
        /// </summary>
        public static void ProcessResponse(IResponse response, IRequest request)
        {
            if (response.StatusCode == HttpStatusCode.Unused)
            {
                if (response.FeedEntry != null && response.FeedEntry.HttpStatusCode != HttpStatusCode.Unused)
                {
                    response.StatusCode = response.FeedEntry.HttpStatusCode;
                }
                else
                {
                    if (request.Verb == RequestVerb.POST)
                        response.StatusCode = HttpStatusCode.Created;
                    else
                        response.StatusCode = HttpStatusCode.OK;
                }
            }

            if (response.FeedEntry != null)
            {
                if (!string.IsNullOrEmpty(response.FeedEntry.HttpLocation))
                {
                    response.Protocol.SendKnownResponseHeader(HttpResponseHeader.Location, response.FeedEntry.HttpLocation);
                }
                if (!string.IsNullOrEmpty(response.FeedEntry.HttpETag))
                {
                    response.Protocol.SendKnownResponseHeader(HttpResponseHeader.ETag, response.FeedEntry.HttpETag);
                }
            }

            Sage.Integration.Presentation.ContentGenerator.Process(request);
            if (response.Feed != null || response.FeedEntry != null)
            {
                ProcessResponseFeed(response);
                // A browser user agent that would receive Atom gets the AtomXhtml media type
                // instead.
                if (request.Browser != null && request.Browser.UserAgentType == UserAgentType.Browser 
                    && response.ContentType == MediaType.Atom)
                {
                        response.ContentType = MediaType.AtomXhtml;
                }
                // The response serializer is used only if it implements the needed interface;
                // otherwise a default serializer of that kind is created.
                IFeedSerializer oResponseSerializer = response.Serializer as IFeedSerializer;
                if (oResponseSerializer == null)
                    oResponseSerializer = new Sage.Common.Syndication.FeedSerializer();
                oResponseSerializer.MediaType = response.ContentType;
                // Only the feed branch checks for a missing stream; the other branches write to
                // response.Stream unconditionally.
                if (response.Stream != null)
                {
                    ISerializationSettings oSettings = GetSerializationSettings(request);
                    if (response.Feed != null)
                        oResponseSerializer.SaveToStream(response.Feed, response.Stream, oSettings, request.Uri.InclusionTree);
                    else if (response.FeedEntry != null)
                        oResponseSerializer.SaveToStream(response.FeedEntry, response.Stream, oSettings, request.Uri.InclusionTree);
                }
            }
            else if (response.Xml != null)
            {
                IXmlSerializer oResponseSerializer = response.Serializer as IXmlSerializer;
                if (oResponseSerializer == null)
                    oResponseSerializer = new Sage.Common.Syndication.XmlSerializer();
                // XML and tracking output always go out as MediaType.Xml, and HTML as
                // MediaType.Html, whatever type was chosen before.
                response.ContentType = MediaType.Xml;
                oResponseSerializer.MediaType = response.ContentType;
                oResponseSerializer.SaveToStream(response.Xml, response.XmlStyleSheet, response.Stream, TextEncoding.Default);
            }
            else if (response.Html != null)
            {
                IHtmlSerializer oResponseSerializer = response.Serializer as IHtmlSerializer;
                if (oResponseSerializer == null)
                    oResponseSerializer = new Sage.Common.Syndication.HtmlSerializer();
                response.ContentType = MediaType.Html;
                oResponseSerializer.MediaType = response.ContentType;
                oResponseSerializer.SaveToStream(response.Html, response.Stream, TextEncoding.Default);
            }
            else if (response.Tracking != null)
            {
                ITrackingSerializer oResponseSerializer = response.Serializer as ITrackingSerializer;
                if (oResponseSerializer == null)
                    oResponseSerializer = new Sage.Common.Syndication.TrackingSerializer();
                response.ContentType = MediaType.Xml;
                oResponseSerializer.MediaType = response.ContentType;
                oResponseSerializer.SaveToStream(response.Tracking, response.Stream);
            }
            else
            {
                return;
            }

            // When response files exist, OnPostProcessRequest sends the multipart Content-Type
            // header instead.
            if(response.Files == null || response.Files.Count == 0)
            {
                string strResponseContentType = MediaTypeNames.GetMediaType(response.ContentType);
                response.Protocol.SendKnownResponseHeader(HttpResponseHeader.ContentType, strResponseContentType);
            }
        }

        /// <summary>
        /// The request argument is not read; every response uses the invariant culture with the
        /// flag set to true.
        /// </summary>
        private static ISerializationSettings GetSerializationSettings(IRequest request)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            return new SerializationSettings(culture, true);
        }

        /// <summary>
        /// Stamps entries that have no status with the response status and copies the feed author
        /// onto entries without one. Last-Modified becomes the latest Updated time among them, sent
        /// in RFC 1123 format; it is omitted when no entry has an Updated value.
        /// </summary>
        private static void ProcessResponseFeed(IResponse response)
        {
            DateTime lastModified = DateTime.MinValue;
            if (response.Feed != null)
            {
                FeedAuthor author = response.Feed.Author;
                foreach (var entry in response.Feed.Entries)
                {
                    lastModified = ProcessResponseFeedEntry(lastModified, entry, response);
                    if (author != null && entry.Author == null)
                        entry.Author = author;
                }
            }
            if (response.FeedEntry != null)
            {
                lastModified = ProcessResponseFeedEntry(lastModified, response.FeedEntry, response);
            }
            if (lastModified != DateTime.MinValue)
                response.Protocol.SendKnownResponseHeader(HttpResponseHeader.LastModified, lastModified.ToString("R"));
        }

        private static DateTime ProcessResponseFeedEntry(DateTime lastModified, FeedEntry feedEntry, IResponse response)
        {
            UpdateStatus(feedEntry, response);
            return UpdateLastModified(lastModified, feedEntry.Updated);
        }

        /// <summary>
        /// MinValue means "no time". Example: starting from MinValue, an update at 10:00 gives
        /// 10:00, and a later 09:00 leaves 10:00.
        /// </summary>
        private static DateTime UpdateLastModified(DateTime lastModified, DateTime updated)
        {
            if (updated != DateTime.MinValue)
            {
                if (lastModified == DateTime.MinValue || updated > lastModified)
                    lastModified = updated;
            }
            return lastModified;
        }

        /// <summary>
        /// Entries that already carry a status keep it; only Unused ones take the response status.
        /// </summary>
        private static void UpdateStatus(FeedEntry entry, IResponse response)
        {
            if (entry != null && entry.HttpStatusCode == HttpStatusCode.Unused)
                entry.HttpStatusCode = response.StatusCode;
        }

        /// <summary>
        /// Splits on commas, then on hyphens; the language subtag is lower-cased and the region
        /// upper-cased, and any further subtags are dropped. No trimming is done, so spaces stay in
        /// the codes. Example: "en-gb,FR,zh-hant-tw" gives "en-GB", "fr", "zh-HANT".
        /// </summary>
        private void AddLanguageCodesToList(string languageArgument, List<string> list)
        {
            if (String.IsNullOrEmpty(languageArgument)) 
                return;

            string [] languageCodesGroup = languageArgument.Split(Request.AcceptLanguageSeparators);
            foreach (string currentLanguageCode in languageCodesGroup)
            {
                String [] specifier = currentLanguageCode.Split(Request.LanguageCodeSeparators);
                // Split never returns an empty array, so this mainly skips entries such as ",," or
                // "-GB" whose language part is empty.
                if (specifier.Length == 0 || specifier[0].Length == 0)
                {
                    continue;
                }
                String code;
                // A trailing hyphen, as in "en-", yields just the language code "en".
                if (specifier.Length == 1 || (specifier.Length > 1 && specifier[1].Length == 0))
                {
                    code = specifier[0].ToLower();
                }
                else
                {
                    code = String.Format("{0}-{1}", specifier[0].ToLower(), specifier[1].ToUpper());
                }

                list.Add(code);
            }
        }
        #endregion private methods
    }
}
