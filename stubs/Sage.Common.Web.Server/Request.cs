// Stand-in for the Sage.Common.Web.Server library: one HTTP request and its response, with the
// HttpWorkerRequest-style members the service uses (header indices follow HttpWorkerRequest).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace Sage.Common.Web.Server
{
    public class Request
    {
        private readonly Server _server;
        private HttpStatusCode _status = HttpStatusCode.OK;
        private string _statusDescription;
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private readonly MemoryStream _body = new MemoryStream();
        private bool _flushed;
        private HttpBrowserCapabilities _browser;

        public Request(Server server, Host host, Connection connection)
        {
            _server = server;
            Connection = connection;
        }

        public Connection Connection { get; private set; }

        /// <summary>The client's browser, as far as its User-Agent tells.</summary>
        public HttpBrowserCapabilities Browser
        {
            get
            {
                if (_browser == null)
                {
                    string agent = GetKnownRequestHeader(HttpWorkerRequest.HeaderUserAgent) ?? string.Empty;
                    string name = "Unknown";
                    foreach (var known in new[] { "Edge", "OPR", "Chrome", "Firefox", "Safari", "MSIE", "Trident", "Opera" })
                        if (agent.IndexOf(known, StringComparison.OrdinalIgnoreCase) >= 0) { name = known == "Trident" ? "IE" : known == "MSIE" ? "IE" : known; break; }
                    _browser = new HttpBrowserCapabilities();
                    _browser.Capabilities = new Hashtable(StringComparer.OrdinalIgnoreCase)
                    {
                        { "browser", name },
                        { "type", name },
                        { "useragent", agent },
                        { "ismobiledevice", (agent.IndexOf("Mobile", StringComparison.OrdinalIgnoreCase) >= 0).ToString().ToLowerInvariant() },
                        { "crawler", "false" },
                    };
                }
                return _browser;
            }
        }

        internal void Process()
        {
            OnProcess();
            if (!_flushed)
                FlushResponse(!Connection.KeepAlive);
        }

        /// <summary>Handles the request; true when the server answered it itself.</summary>
        protected virtual bool OnProcess()
        {
            return false;
        }

        public string GetHttpVerbName() { return Connection.Verb; }

        public string GetPathInfo() { return string.Empty; }

        public string GetUriPath()
        {
            string url = Connection.RawUrl;
            int query = url.IndexOf('?');
            return Uri.UnescapeDataString(query < 0 ? url : url.Substring(0, query));
        }

        public string GetQueryString()
        {
            int query = Connection.RawUrl.IndexOf('?');
            return query < 0 ? string.Empty : Connection.RawUrl.Substring(query + 1);
        }

        public string GetKnownRequestHeader(int index)
        {
            return GetUnknownRequestHeader(HttpWorkerRequest.GetKnownRequestHeaderName(index));
        }

        public string GetUnknownRequestHeader(string name)
        {
            string value;
            return Connection.Headers.TryGetValue(name, out value) ? value : null;
        }

        public byte[] GetPreloadedEntityBody() { return Connection.Preloaded; }

        public int ReadEntityBody(byte[] buffer, int offset, int size)
        {
            return Connection.ReadBody(buffer, offset, size);
        }

        public HttpStatusCode GetStatus() { return _status; }

        public void SendStatus(HttpStatusCode status)
        {
            _status = status;
            _statusDescription = null;
        }

        /// <summary>Sets the status with its description; the description is also the body when asked.</summary>
        public void SendStatus(HttpStatusCode status, string description, bool sendAsBody)
        {
            _status = status;
            _statusDescription = description;
            if (sendAsBody && description != null)
            {
                SendUnknownResponseHeader("Content-Type", "text/plain; charset=utf-8");
                var bytes = Encoding.UTF8.GetBytes(description);
                _body.Write(bytes, 0, bytes.Length);
            }
        }

        public void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(HttpWorkerRequest.GetKnownResponseHeaderName(index), value);
        }

        public void SendUnknownResponseHeader(string name, string value)
        {
            _headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase) && !string.Equals(name, "Set-Cookie", StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public void SendResponseFromMemory(byte[] data, int length)
        {
            _body.Write(data, 0, length);
        }

        /// <summary>Sends the status, headers and body; closes the connection when asked.</summary>
        public void FlushResponse(bool closeConnection)
        {
            if (_flushed)
                return;
            _flushed = true;
            // Skip what the handler left unread, so the next request on this connection starts clean.
            var skip = new byte[8192];
            while (!closeConnection && Connection.BodyRemaining > 0 && Connection.ReadBody(skip, 0, skip.Length) > 0) { }

            string description = _statusDescription ?? HttpWorkerRequest.GetStatusDescription((int)_status);
            var head = new StringBuilder();
            head.AppendFormat("HTTP/1.1 {0} {1}\r\n", (int)_status, description.Replace("\r", " ").Replace("\n", " "));
            head.AppendFormat("Server: {0}\r\n", _server.ServerName);
            head.AppendFormat("Date: {0:R}\r\n", DateTime.UtcNow);
            foreach (var header in _headers)
                if (!string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                    head.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
            head.AppendFormat("Content-Length: {0}\r\n", _body.Length);
            if (closeConnection)
                head.Append("Connection: close\r\n");
            head.Append("\r\n");
            Connection.Write(Encoding.ASCII.GetBytes(head.ToString()));
            Connection.Write(_body.ToArray());
            if (closeConnection)
                Connection.Close();
        }
    }
}
