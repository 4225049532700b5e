// Stand-in for the Sage.Common.Web.Server library (the service's embedded web server): a small
// HTTP/1.1 server over TcpListener, with SslStream for HTTPS, that hands each request to the
// Request object its Host creates. Only the members the service calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Sage.Common.Web.Server
{
    public class Server
    {
        private readonly IPAddress _address;
        private readonly int _port;
        private readonly Host _host;
        private TcpListener _listener;
        private Thread _acceptThread;
        private readonly List<Connection> _connections = new List<Connection>();

        public Server(IPAddress address, int port, string server, string webAppPath, Type hostType, object messaging)
        {
            _address = address;
            _port = port;
            ServerName = server;
            WebAppPath = webAppPath;
            _host = (Host)Activator.CreateInstance(hostType, messaging);
        }

        public string ServerName { get; private set; }

        public string WebAppPath { get; private set; }

        public int Port { get { return _port; } }

        /// <summary>Certificates by site name; "*" serves every site. Set one to make this an HTTPS server.</summary>
        public Dictionary<string, X509Certificate2> ServerCertificates { get; set; }

        public void Start()
        {
            _listener = new TcpListener(_address, _port);
            if (_address.AddressFamily == AddressFamily.InterNetworkV6)
                _listener.Server.DualMode = true;
            _listener.Start();
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "Web server :" + _port };
            _acceptThread.Start();
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener != null)
                listener.Stop();
            lock (_connections)
            {
                foreach (var connection in _connections.ToArray())
                    connection.Close();
                _connections.Clear();
            }
        }

        private void AcceptLoop()
        {
            while (_listener != null)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (SocketException) { break; }
                catch (ObjectDisposedException) { break; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            Connection connection = null;
            try
            {
                System.IO.Stream stream = client.GetStream();
                X509Certificate2 certificate;
                bool ssl = ServerCertificates != null && ServerCertificates.TryGetValue("*", out certificate);
                if (ssl)
                {
                    var sslStream = new SslStream(stream, false);
                    sslStream.AuthenticateAsServer(ServerCertificates["*"], false, System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls, false);
                    stream = sslStream;
                }
                connection = new Connection(client, stream, ssl);
                lock (_connections) _connections.Add(connection);
                while (connection.ReadRequestHead())
                {
                    var request = _host.CreateRequest(this, connection);
                    request.Process();
                    if (!connection.KeepAlive || connection.IsClosed)
                        break;
                }
            }
            catch (Exception)
            {
                // The client went away or sent what is not HTTP: drop the connection.
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                    lock (_connections) _connections.Remove(connection);
                }
                else
                    client.Close();
            }
        }
    }

    /// <summary>Creates the request objects for a server; the service derives its own.</summary>
    public abstract class Host
    {
        protected Host()
        {
        }

        protected virtual Request OnCreateRequestInstance(Server server, Connection connection)
        {
            return new Request(server, this, connection);
        }

        internal Request CreateRequest(Server server, Connection connection)
        {
            return OnCreateRequestInstance(server, connection);
        }
    }
}
