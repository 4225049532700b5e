/*
 * Describes one file attached to a request or response as a content type, a content disposition
 * and a stream. These objects fill the Files lists of IRequest and IResponse. A file is built
 * either from a received MimePart or from a content type, name and stream supplied by code. The
 * values are fixed at construction, and the stream is kept as a reference that this class never
 * reads or closes.
 */
namespace Sage.Integration.Messaging.Model
{
    using System.IO;
    using System.Net.Mime;
    using Sage.Common.Syndication;

    /// <summary>
    /// Helper class that describes a file.
    /// </summary>
    public class AttachedFile
    {
        /// <summary>
        /// The content type of the attached file
        /// </summary>
        private readonly string _contentType;
        /// <summary>
        /// The content disposition of the attached file.
        /// </summary>
        private readonly ContentDisposition _contentDisposition;
        /// <summary>
        /// The stream.
        /// </summary>
        private readonly Stream _stream;

        /// <summary>
        /// Create a new instance of AttachedFile from a MimePart
        /// </summary>
        /// <param name="part">The attached part.</param>
        public AttachedFile(MimePart part)
        {
            // Takes all three values straight from the part, without checking them.
            _contentType = part.ContentType;
            _contentDisposition = part.ContentDisposition;
            _stream = part.Content;
        }

        /// <summary>
        /// Create a file based on key value pairs.
        /// </summary>
        /// <param name="contentType">The type of content.</param>
        /// <param name="fileName">The file name.</param>
        /// <param name="stream">The stream to read content from.</param>
        public AttachedFile(string contentType, string fileName, Stream stream)
        {
            _contentType = contentType;
            // The disposition type is always "attachment" here, and the file name is stored inside
            // the disposition, which is where FileName reads it back.
            _contentDisposition = new ContentDisposition("attachment")
            {
                FileName = fileName
            };
            // The caller's stream reference is kept as is, so its position and lifetime remain the
            // caller's concern.
            _stream = stream;
        }

        public string ContentType
        {
            get { return _contentType; }
        }

        public ContentDisposition ContentDisposition
        {
            get { return _contentDisposition; }
        }

        /// <summary>
        /// The file name.
        /// </summary>
        public string FileName
        {
            get { return _contentDisposition.FileName; }
        }

        /// <summary>
        /// Get the underlying stream that contains the part.
        /// </summary>
        /// <value>The stream.</value>
        public Stream Stream
        {
            get { return _stream; }
        }
    }
}
