/*
 * Adapts ASP.NET's HttpBrowserCapabilities for a request to the messaging layer's
 * IBrowserCapabilities, sorting the client into one of four user-agent types and passing the
 * browser name through as Product.
 */
using System;
using System.Web;
using Sage.Integration.Messaging.Model;

namespace Sage.SData.Service
{
    /// <summary>
    /// The capabilities of the client that sent a request, as the messaging layer sees them.
    /// </summary>
    class BrowserCapabilities : IBrowserCapabilities
    {
        private HttpBrowserCapabilities _oCapabilities;

        public BrowserCapabilities(HttpBrowserCapabilities capabilities)
        {
            _oCapabilities = capabilities;
        }

        public UserAgentType UserAgentType
        {
            get
            {
                // Checks run in order: no capabilities gives Unknown, a mobile device is Mobile
                // whatever its browser name, a named browser is Browser, and an empty name or
                // "Unknown" in any case leaves Application.
                if (_oCapabilities == null)
                    return UserAgentType.Unknown;
                if (_oCapabilities.IsMobileDevice)
                    return UserAgentType.Mobile;
                if (!String.IsNullOrEmpty(_oCapabilities.Browser) && !String.Equals(_oCapabilities.Browser, "Unknown", StringComparison.OrdinalIgnoreCase))
                    return UserAgentType.Browser;
                return UserAgentType.Application;
            }
        }

        public string Product
        {
            get { return _oCapabilities == null ? null : _oCapabilities.Browser; }
        }

        public HttpBrowserCapabilities Capabilities
        {
            get { return _oCapabilities; }
        }
    }
}
