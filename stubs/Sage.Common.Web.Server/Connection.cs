// Stand-in for the Sage.Common.Web.Server library: one client connection and the head of the
// request it is sending.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Sage.Common.Web.Server
{
    public class Connection
    {
        private readonly TcpClient _client;
        private byte[] _carry = new byte[0];

        internal Connection(TcpClient client, Stream stream, bool isSSL)
        {
            _client = client;
            Stream = stream;
            IsSSL = isSSL;
        }

        public bool IsSSL { get; private set; }

        /// <summary>Whether the client asked to keep the connection open after this request.</summary>
        public bool KeepAlive { get; private set; }

        internal bool IsClosed { get; private set; }
        internal Stream Stream { get; private set; }
        internal string Verb { get; private set; }
        internal string RawUrl { get; private set; }
        internal string Version { get; private set; }
        internal Dictionary<string, string> Headers { get; private set; }
        internal byte[] Preloaded { get; private set; }
        internal long BodyRemaining { get; set; }

        /// <summary>Reads the request line and headers; false when the client closed the connection.</summary>
        internal bool ReadRequestHead()
        {
            var buffer = new MemoryStream();
            buffer.Write(_carry, 0, _carry.Length);
            int end;
            var chunk = new byte[8192];
            while ((end = IndexOfHeadEnd(buffer.GetBuffer(), (int)buffer.Length)) < 0)
            {
                int read = Stream.Read(chunk, 0, chunk.Length);
                if (read <= 0)
                    return false;
                buffer.Write(chunk, 0, read);
                if (buffer.Length > 1 << 20)
                    return false;
            }
            var all = buffer.ToArray();
            var lines = Encoding.ASCII.GetString(all, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            if (first.Length < 3)
                return false;
            Verb = first[0];
            RawUrl = first[1];
            Version = first[2];
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    string name = lines[i].Substring(0, colon).Trim(), value = lines[i].Substring(colon + 1).Trim();
                    string existing;
                    Headers[name] = Headers.TryGetValue(name, out existing) ? existing + ", " + value : value;
                }
            }
            string connection;
            Headers.TryGetValue("Connection", out connection);
            KeepAlive = Version == "HTTP/1.1"
                ? !string.Equals(connection, "close", StringComparison.OrdinalIgnoreCase)
                : string.Equals(connection, "keep-alive", StringComparison.OrdinalIgnoreCase);

            string length;
            BodyRemaining = Headers.TryGetValue("Content-Length", out length) ? long.Parse(length) : 0;
            int bodyStart = end + 4;
            int preloaded = (int)Math.Min(BodyRemaining, all.Length - bodyStart);
            Preloaded = new byte[preloaded];
            Array.Copy(all, bodyStart, Preloaded, 0, preloaded);
            BodyRemaining -= preloaded;
            _carry = new byte[all.Length - bodyStart - preloaded];
            Array.Copy(all, bodyStart + preloaded, _carry, 0, _carry.Length);

            string expect;
            if (BodyRemaining > 0 && Headers.TryGetValue("Expect", out expect) && expect.StartsWith("100", StringComparison.Ordinal))
                Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            return true;
        }

        internal int ReadBody(byte[] buffer, int offset, int count)
        {
            if (BodyRemaining <= 0)
                return 0;
            int read = Stream.Read(buffer, offset, (int)Math.Min(count, BodyRemaining));
            BodyRemaining -= read;
            return read;
        }

        internal void Write(byte[] data)
        {
            Stream.Write(data, 0, data.Length);
            Stream.Flush();
        }

        internal void Close()
        {
            if (IsClosed)
                return;
            IsClosed = true;
            try { Stream.Close(); } catch (IOException) { }
            _client.Close();
        }

        private static int IndexOfHeadEnd(byte[] data, int length)
        {
            for (int i = 0; i + 3 < length; i++)
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                    return i;
            return -1;
        }
    }
}
