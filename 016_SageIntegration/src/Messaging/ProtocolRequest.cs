/*
 * Builds an internal request that is both the request and its own response. It has its own URI,
 * verb, Accept type, response stream and status code. User, browser, body stream, content type and
 * most headers are forwarded to a wrapped outer request when one is present. Without one they fall
 * back to null, None or empty. The Accept header is always answered from the given media type.
 * Response headers are discarded.
 */
using System;
using System.IO;
using System.Net;
using Sage.Common.Syndication;
using Sage.Integration.Messaging.Model;

namespace Sage.Integration.Messaging
{
    public class ProtocolRequest : IProtocolRequest, IProtocolResponse
    {
        private IProtocolRequest _oRequest;
        private SDataUri _oUri;

        private MediaType _eResponseAccept;
        private Stream _oResponseStream;

        private HttpStatusCode _eStatusCode;
        private RequestVerb _eVerb;

        /// <summary>
        /// Wraps Request.Current.Protocol, so it must be called while a request is current.
        /// </summary>
        public ProtocolRequest(SDataUri uri, MediaType accept, Stream responseStream)
            : this(uri, Request.Current.Protocol, accept, responseStream)
        {
        }

        public ProtocolRequest(SDataUri uri, IProtocolRequest request, MediaType accept, Stream responseStream)
            : base()
        {
            _oUri = uri;
            _oRequest = request;
            _eResponseAccept = accept;
            _oResponseStream = responseStream;

            // The status starts at OK and the verb at None until it is set through the public Verb
            // property.
            _eStatusCode = HttpStatusCode.OK;
            _eVerb = RequestVerb.None;
        }

        public RequestVerb Verb
        {
            get { return _eVerb; }
            set { _eVerb = value; }
        }

        #region [IProtocolRequest]

        RequestVerb IProtocolRequest.Verb
        {
            get { return _eVerb; }
        }

        SDataUri IProtocolRequest.Uri
        {
            get { return _oUri; }
        }

        IUserAuthentication IProtocolRequest.User
        {
            get { return (_oRequest == null) ? null : _oRequest.User; }
        }

        IBrowserCapabilities IProtocolRequest.Browser
        {
            get { return (_oRequest == null) ? null : _oRequest.Browser; }
        }

        Stream IProtocolRequest.Stream
        {
            get { return (_oRequest == null) ? null : _oRequest.Stream; }
            // The set is ignored when there is no wrapped request.
            set { if (_oRequest != null) _oRequest.Stream = value; }
        }

        MediaType IProtocolRequest.ContentType
        {
            get { return (_oRequest == null) ? MediaType.None : _oRequest.ContentType; }
        }

        IProtocolResponse IProtocolRequest.Response
        {
            get { return this; }
        }

        /// <summary>
        /// Accept always reports the type given to the constructor. Other headers come from the
        /// wrapped request, or are empty without one.
        /// </summary>
        string IProtocolRequest.GetKnownRequestHeader(HttpRequestHeader index)
        {
            if (index == HttpRequestHeader.Accept)
                return MediaTypeNames.GetMediaType(_eResponseAccept);
            else
                return (_oRequest == null) ? String.Empty : _oRequest.GetKnownRequestHeader(index);
        }

        string IProtocolRequest.GetUnknownRequestHeader(string name)
        {
            // The name must match the lowercase "accept" exactly to be overridden. Any other
            // spelling is forwarded.
            if (name == "accept")
                return MediaTypeNames.GetMediaType(_eResponseAccept);
            else
                return (_oRequest == null) ? String.Empty : _oRequest.GetUnknownRequestHeader(name);
        }

        #endregion

        #region [IProtocolResponse]

        Stream IProtocolResponse.Stream
        {
            get { return _oResponseStream; }
        }

        HttpStatusCode IProtocolResponse.StatusCode
        {
            get { return _eStatusCode; }
            set { _eStatusCode = value; }
        }

        /// <summary>
        /// Both header methods do nothing, so a content type sent through them never reaches the
        /// caller.
        /// </summary>
        void IProtocolResponse.SendKnownResponseHeader(HttpResponseHeader index, string value)
        {
        }

        void IProtocolResponse.SendUnknownResponseHeader(string name, string value)
        {
        }

        #endregion
    }
}
