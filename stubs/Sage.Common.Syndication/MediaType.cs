// Stand-in for the media types of the outside Sage.Common.Syndication library: the formats the
// service reads and writes, and their MIME names.
using System;
using System.Collections.Generic;

namespace Sage.Common.Syndication
{
    /// <summary>
    /// The formats. Values 0 to 12 are the ones a client accepting "*/*" gets (the service counts
    /// 13); the upper-case and long names are aliases of the same value.
    /// </summary>
    public enum MediaType
    {
        Atom = 0, ATOM = Atom,
        Entry = 1, AtomEntry = Entry,
        AtomXhtml = 2,
        Xml = 3, XML = Xml,
        XmlPayload = 4,
        Json = 5, JSON = Json,
        JsonArray = 6,
        Html = 7, HTML = Html,
        XHTML = 8,
        XSL = 9, Xslt = XSL,
        Text = 10,
        Encapsulation = 11, Multipart = Encapsulation,
        Unknown = 12,
        None = -1,
    }

    public enum TextEncoding
    {
        Default, Utf8, UTF8 = Utf8, Xml
    }

    /// <summary>Maps media types to MIME names (and URI format names) and back.</summary>
    public static class MediaTypeNames
    {
        static readonly Dictionary<MediaType, string> _oNames = new Dictionary<MediaType, string>
        {
            { MediaType.Atom, "application/atom+xml" },
            { MediaType.Entry, "application/atom+xml;type=entry" },
            { MediaType.AtomXhtml, "application/xhtml+xml" },
            { MediaType.Xml, "application/xml" },
            { MediaType.XmlPayload, "application/xml;type=payload" },
            { MediaType.Json, "application/json" },
            { MediaType.JsonArray, "application/json;type=array" },
            { MediaType.Html, "text/html" },
            { MediaType.XHTML, "application/xhtml+xml;type=entry" },
            { MediaType.XSL, "text/xsl" },
            { MediaType.Text, "text/plain" },
            { MediaType.Encapsulation, "multipart/related" },
            { MediaType.Unknown, "application/octet-stream" },
        };

        static readonly Dictionary<string, MediaType> _oTypes = new Dictionary<string, MediaType>(StringComparer.OrdinalIgnoreCase)
        {
            // other names the same formats go by, and the short names of the URI "format" argument
            { "text/xml", MediaType.Xml }, { "application/xslt+xml", MediaType.XSL }, { "multipart/mixed", MediaType.Encapsulation },
            { "entry", MediaType.Entry }, { "xslt", MediaType.XSL },
        };

        // the names of the URI "format" argument
        static readonly Dictionary<MediaType, string> _oFormats = new Dictionary<MediaType, string>
        {
            { MediaType.Atom, "atom" }, { MediaType.Entry, "atomentry" }, { MediaType.AtomXhtml, "atomxhtml" },
            { MediaType.Xml, "xml" }, { MediaType.XmlPayload, "xmlpayload" }, { MediaType.Json, "json" },
            { MediaType.JsonArray, "jsonarray" }, { MediaType.Html, "html" }, { MediaType.XHTML, "xhtml" },
            { MediaType.XSL, "xsl" }, { MediaType.Text, "text" }, { MediaType.Encapsulation, "multipart" },
        };

        static MediaTypeNames()
        {
            foreach (KeyValuePair<MediaType, string> pair in _oNames)
                _oTypes[pair.Value] = pair.Key;
            foreach (KeyValuePair<MediaType, string> pair in _oFormats)
                _oTypes[pair.Value] = pair.Key;
        }

        internal static string GetFormatName(MediaType mediaType)
        {
            string name;
            return _oFormats.TryGetValue(mediaType, out name) ? name : null;
        }

        public static string GetMediaType(MediaType mediaType)
        {
            string name;
            return _oNames.TryGetValue(mediaType, out name) ? name : _oNames[MediaType.Unknown];
        }

        /// <summary>Unknown names give MediaType.Unknown.</summary>
        public static MediaType GetMediaType(string name)
        {
            MediaType mediaType;
            return TryGetMediaType(name, out mediaType) ? mediaType : MediaType.Unknown;
        }

        /// <summary>
        /// Matches the whole name first ("application/atom+xml;type=entry"), then the name without
        /// parameters other than "type" (charset, boundary, q...).
        /// </summary>
        public static bool TryGetMediaType(string name, out MediaType mediaType)
        {
            mediaType = MediaType.Unknown;
            if (String.IsNullOrEmpty(name))
                return false;
            name = name.Trim();
            if (_oTypes.TryGetValue(name, out mediaType))
                return true;
            string[] parts = name.Split(';');
            string bare = parts[0].Trim();
            foreach (string parameter in parts)
            {
                string p = parameter.Replace(" ", "");
                if (p.StartsWith("type=", StringComparison.OrdinalIgnoreCase) && _oTypes.TryGetValue(bare + ";" + p.Trim('"'), out mediaType))
                    return true;
            }
            if (_oTypes.TryGetValue(bare, out mediaType))
                return true;
            mediaType = MediaType.Unknown;
            return false;
        }
    }
}
