/*
 * Wraps a protocol request so that code in another application domain can use it through .NET
 * remoting. The outer wrapper and its three nested wrappers derive from MarshalByRefObject, so a
 * caller in another domain holds a proxy, and each call is forwarded to the wrapped object in the
 * domain where it lives. The constructor builds the user, browser and response wrappers once.
 * Verb, Uri, ContentType, Stream and header lookups are read from the inner request on every
 * access. Each wrapper returns null from InitializeLifetimeService, so its remoting lease does not
 * expire.
 */
using System;
using System.Runtime.Remoting;
using System.Web;
using System.Net;
using System.IO;
using Sage.Common.Syndication;
using Sage.Integration.Messaging.Model;

namespace Sage.Integration.Messaging
{
    public class MarshalByRefProtocolRequest : MarshalByRefObject, IProtocolRequest
    {
        private IProtocolRequest _oRequest;
        private MarshalByRefUserAuthentication _oUser;
        private MarshalByRefBrowserCapabilities _oBrowser;
        private MarshalByRefProtocolResponse _oResponse;

        /// <summary>
        /// The request is stored first because the user and browser wrappers below read from it.
        /// </summary>
        public MarshalByRefProtocolRequest(IProtocolRequest request)
        {
            _oRequest = request;

            // If the User getter throws, the exception is swallowed and _oUser stays null, so
            // construction still succeeds for anonymous requests.
            try
            {
                // A null user from the inner request is not wrapped, so User stays null.
                IUserAuthentication user = _oRequest.User;
                if (user != null)
                    _oUser = new MarshalByRefUserAuthentication(user);
            }
            catch
            {
                // User may not be authenticated
            }

            // If the Browser getter throws, _oBrowser stays null. A null browser that is returned
            // without an exception is still wrapped, so Browser then returns a wrapper object
            // rather than null.
            try
            {
                _oBrowser = new MarshalByRefBrowserCapabilities(_oRequest.Browser);
            }
            catch
            {
                // May not have a browser object
            }

            // This step has no try block, so an exception from the inner Response getter
            // propagates out of the constructor. The response is always wrapped.
            _oResponse = new MarshalByRefProtocolResponse(request.Response);
        }

        /// <summary>
        /// A null lease means the remoting infrastructure never disconnects this object for being
        /// idle, so a proxy held in another domain stays usable for as long as the caller keeps it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }


        public RequestVerb Verb
        {
            get { return _oRequest.Verb; }
        }

        public SDataUri Uri
        {
            get { return _oRequest.Uri; }
        }

        /// <summary>
        /// Returns the wrapper captured in the constructor, not a fresh read of the inner request's
        /// User.
        /// </summary>
        public IUserAuthentication User
        {
            get { return _oUser; }
        }

        public IBrowserCapabilities Browser
        {
            get { return _oBrowser; }
        }

        /// <summary>
        /// The setter writes through, so a replacement stream is also seen by the original request
        /// object.
        /// </summary>
        public Stream Stream
        {
            get { return _oRequest.Stream; }
            set { _oRequest.Stream = value; }
        }

        public MediaType ContentType
        {
            get { return _oRequest.ContentType; }
         }


        public IProtocolResponse Response
        {
            get { return _oResponse; }
        }

        public string GetKnownRequestHeader(HttpRequestHeader index)
        {
            return _oRequest.GetKnownRequestHeader(index);
        }

        public string GetUnknownRequestHeader(string name)
        {
            return _oRequest.GetUnknownRequestHeader(name);
        }

        
        /// <summary>
        /// The members are implemented explicitly, so they can be reached only through an
        /// IBrowserCapabilities reference or proxy.
        /// </summary>
        private class MarshalByRefBrowserCapabilities : MarshalByRefObject, IBrowserCapabilities
        {
            private IBrowserCapabilities _oBrowser;

            public MarshalByRefBrowserCapabilities(IBrowserCapabilities browser)
            {
                _oBrowser = browser;
            }

            public override object InitializeLifetimeService()
            {
                return null;
            }


            UserAgentType IBrowserCapabilities.UserAgentType
            {
                get { return _oBrowser.UserAgentType; }
            }

            string IBrowserCapabilities.Product
            {
                get { return _oBrowser.Product; }
            }

            System.Web.HttpBrowserCapabilities IBrowserCapabilities.Capabilities
            {
                get { return _oBrowser.Capabilities; }
            }
        }



        /// <summary>
        /// Implements both authentication interfaces so that a caller can cast the proxy to either
        /// one.
        /// </summary>
        private class MarshalByRefUserAuthentication : MarshalByRefObject, IUserAuthentication, IProducerUserAuthentication
        {
            private IUserAuthentication _oUser;

            public MarshalByRefUserAuthentication(IUserAuthentication user)
            {
                _oUser = user;
            }

            public override object InitializeLifetimeService()
            {
                return null;
            }


            string IUserAuthentication.Username
            {
                get { return _oUser.Username; }
            }

            string IUserAuthentication.Domain
            {
                get { return _oUser.Domain; }
            }

            string IUserAuthentication.Opaque
            {
                get { return _oUser.Opaque; }
            }

            /// <summary>
            /// The hash check runs on the inner user in its own domain, and its result is returned
            /// unchanged.
            /// </summary>
            AuthenticationValidateResult IUserAuthentication.Validate(string hash)
            {
                return _oUser.Validate(hash);
            }

            void IUserAuthentication.RespondUnauthorized(AuthenticationValidateResult reason, string domain, string opaque, string message)
            {
                _oUser.RespondUnauthorized(reason, domain, opaque, message);
            }

            /// <summary>
            /// The cast throws InvalidCastException if the wrapped user does not implement
            /// IProducerUserAuthentication, even though this wrapper always claims to implement it.
            /// </summary>
            string IProducerUserAuthentication.GetPassword(string product, string companyDataset)
            {
                return ((IProducerUserAuthentication)_oUser).GetPassword(product, companyDataset);
            }
        }


        /// <summary>
        /// Simple remotable wrapper around a IProtocolResponse object.  Allows it to be used across
        /// appdomains.
        /// </summary>
        private class MarshalByRefProtocolResponse : MarshalByRefObject, IProtocolResponse
        {
            private IProtocolResponse _oResponse;

            public MarshalByRefProtocolResponse(IProtocolResponse response)
            {
                _oResponse = response;
            }

            public override object InitializeLifetimeService()
            {
                return null;
            }


            Stream IProtocolResponse.Stream
            {
                get { return _oResponse.Stream; }
            }

            /// <summary>
            /// The setter writes through, so a status set across the domain boundary is the one the
            /// inner response holds.
            /// </summary>
            HttpStatusCode IProtocolResponse.StatusCode
            {
                get { return _oResponse.StatusCode; }
                set { _oResponse.StatusCode = value; }
            }

            /// <summary>
            /// Headers are forwarded one at a time to the inner response, so they are applied in
            /// the order the caller sends them.
            /// </summary>
            void IProtocolResponse.SendKnownResponseHeader(HttpResponseHeader index, string value)
            {
                _oResponse.SendKnownResponseHeader(index, value);
            }

            void IProtocolResponse.SendUnknownResponseHeader(string name, string value)
            {
                _oResponse.SendUnknownResponseHeader(name, value);
            }
        }
    }
}
