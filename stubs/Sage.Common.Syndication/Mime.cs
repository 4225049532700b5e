// Stand-in for the MIME multipart (multipart/related) reader and writer of the outside
// Sage.Common.Syndication library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mime;
using System.Text;

namespace Sage.Common.Syndication
{
    /// <summary>One body part: its headers and content.</summary>
    public class MimePart
    {
        public MimePart(Stream content) { Content = content; }

        public Stream Content { get; private set; }
        public string ContentType { get; set; }
        public string ContentTransferEncoding { get; set; }
        public ContentDisposition ContentDisposition { get; set; }
    }

    /// <summary>A multipart message: parsed from a stream with its boundary, or built and written.</summary>
    public class MimeMessage : List<MimePart>, IDisposable
    {
        static readonly Encoding HeaderEncoding = Encoding.UTF8;

        public MimeMessage() : this(new MimePart[0]) { }

        public MimeMessage(params MimePart[] parts)
        {
            AddRange(parts);
            Boundary = "boundary_" + Guid.NewGuid().ToString("N");
        }

        public string Boundary { get; private set; }

        /// <summary>Splits the stream at the boundary lines; each part's content is a copy in memory.</summary>
        public static MimeMessage Parse(Stream stream, string boundary)
        {
            MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            byte[] data = buffer.ToArray();
            byte[] delimiter = HeaderEncoding.GetBytes("--" + boundary);
            MimeMessage message = new MimeMessage { Boundary = boundary };

            int pos = IndexOf(data, delimiter, 0);
            while (pos >= 0)
            {
                int lineEnd = pos + delimiter.Length;
                if (lineEnd + 1 < data.Length && data[lineEnd] == '-' && data[lineEnd + 1] == '-')
                    break; // closing delimiter
                int start = IndexOf(data, new byte[] { (byte)'\n' }, lineEnd);
                if (start < 0) break;
                start++;
                int next = IndexOf(data, delimiter, start);
                if (next < 0) break;
                // the CRLF before a delimiter belongs to the delimiter
                int end = next;
                if (end > start && data[end - 1] == '\n') end--;
                if (end > start && data[end - 1] == '\r') end--;
                message.Add(ParsePart(data, start, end));
                pos = next;
            }
            return message;
        }

        static MimePart ParsePart(byte[] data, int start, int end)
        {
            int bodyStart = start;
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (bodyStart < end)
            {
                int lineEnd = IndexOf(data, new byte[] { (byte)'\n' }, bodyStart);
                if (lineEnd < 0 || lineEnd > end) lineEnd = end;
                string line = HeaderEncoding.GetString(data, bodyStart, lineEnd - bodyStart).TrimEnd('\r');
                bodyStart = Math.Min(lineEnd + 1, end);
                if (line.Length == 0) break;
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            MimePart part = new MimePart(new MemoryStream(data, bodyStart, end - bodyStart, false));
            string value;
            if (headers.TryGetValue("Content-Type", out value)) part.ContentType = value;
            if (headers.TryGetValue("Content-Transfer-Encoding", out value)) part.ContentTransferEncoding = value;
            if (headers.TryGetValue("Content-Disposition", out value)) part.ContentDisposition = new ContentDisposition(value);
            return part;
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        /// <summary>Writes every part with its headers between boundary lines, then the closing boundary.</summary>
        public void WriteTo(Stream stream)
        {
            foreach (MimePart part in this)
            {
                StringBuilder headers = new StringBuilder();
                headers.Append("--").Append(Boundary).Append("\r\n");
                if (part.ContentType != null) headers.Append("Content-Type: ").Append(part.ContentType).Append("\r\n");
                if (part.ContentTransferEncoding != null) headers.Append("Content-Transfer-Encoding: ").Append(part.ContentTransferEncoding).Append("\r\n");
                if (part.ContentDisposition != null) headers.Append("Content-Disposition: ").Append(part.ContentDisposition).Append("\r\n");
                headers.Append("\r\n");
                byte[] bytes = HeaderEncoding.GetBytes(headers.ToString());
                stream.Write(bytes, 0, bytes.Length);
                if (part.Content != null) part.Content.CopyTo(stream);
                stream.Write(new byte[] { (byte)'\r', (byte)'\n' }, 0, 2);
            }
            byte[] close = HeaderEncoding.GetBytes("--" + Boundary + "--\r\n");
            stream.Write(close, 0, close.Length);
        }

        public void Dispose()
        {
            foreach (MimePart part in this)
                if (part.Content != null) part.Content.Dispose();
        }
    }
}
