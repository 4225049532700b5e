// Stand-in for the serializers of the outside Sage.Common.Syndication library: Atom feeds and
// entries (both ways), XML with a stylesheet, HTML, JSON, tracking and plain text.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Sage.Common.Syndication
{
    public interface ISerializationSettings
    {
        bool Indent { get; }
    }

    /// <summary>Values are written culture-invariant whatever the culture; indent spreads the XML over lines.</summary>
    public class SerializationSettings : ISerializationSettings
    {
        public SerializationSettings(CultureInfo culture) : this(culture, false) { }
        public SerializationSettings(CultureInfo culture, bool indent) { Indent = indent; }
        public bool Indent { get; private set; }
    }

    /// <summary>Reads and writes feeds and entries in the format of its MediaType.</summary>
    public interface IFeedSerializer
    {
        MediaType MediaType { get; set; }
        void LoadFromStream<T>(Feed<T> feed, Stream stream) where T : FeedEntry, new();
        void LoadFromStream<T>(T entry, Stream stream) where T : FeedEntry;
        void SaveToStream(IFeed feed, Stream stream, ISerializationSettings settings, InclusionNode inclusion);
        void SaveToStream(FeedEntry entry, Stream stream, ISerializationSettings settings, InclusionNode inclusion);
    }

    /// <summary>A serializer of a media type; every one also carries feeds and entries (Atom, XML or JSON).</summary>
    public interface IMediaTypeSerializer : IFeedSerializer
    {
    }

    public interface IXmlSerializer : IMediaTypeSerializer
    {
        void SaveToStream(object value, string styleSheet, Stream stream, TextEncoding encoding);
        void SaveToStream(object value, Stream stream, TextEncoding encoding);
        void LoadFromStream(object value, Stream stream, TextEncoding encoding);
    }

    public interface IHtmlSerializer : IMediaTypeSerializer
    {
        void SaveToStream(string html, Stream stream, TextEncoding encoding);
    }

    public interface IJsonSerializer : IMediaTypeSerializer
    {
        void SaveToStream(object value, Stream stream, TextEncoding encoding);
    }

    public interface ITrackingSerializer : IMediaTypeSerializer
    {
        void SaveToStream(ITracking tracking, Stream stream);
        ITracking LoadFromStream(Stream stream);
    }

    public interface ITextSerializer : IMediaTypeSerializer
    {
        void SaveToStream(string text, Stream stream, TextEncoding encoding);
    }

    public abstract class MediaTypeSerializer : IMediaTypeSerializer
    {
        protected static readonly Encoding Utf8 = new UTF8Encoding(false);

        protected MediaTypeSerializer(MediaType mediaType) { MediaType = mediaType; }

        public MediaType MediaType { get; set; }

        /// <summary>The serializer of a media type; null for a type no serializer reads or writes.</summary>
        public static IMediaTypeSerializer CreateInstance(MediaType mediaType)
        {
            switch (mediaType)
            {
                case MediaType.Atom:
                case MediaType.Entry:
                case MediaType.AtomXhtml:
                case MediaType.Unknown:
                    return new FeedSerializer { MediaType = mediaType };
                case MediaType.Xml:
                case MediaType.XmlPayload:
                case MediaType.XSL:
                    return new XmlSerializer { MediaType = mediaType };
                case MediaType.Html:
                case MediaType.XHTML:
                    return new HtmlSerializer { MediaType = mediaType };
                case MediaType.Json:
                case MediaType.JsonArray:
                    return new JsonSerializer { MediaType = mediaType };
                case MediaType.Text:
                    return new TextSerializer();
                default:
                    return null;
            }
        }

        bool IsXml { get { return MediaType == MediaType.Xml || MediaType == MediaType.XmlPayload; } }
        bool IsJson { get { return MediaType == MediaType.Json || MediaType == MediaType.JsonArray; } }

        /// <summary>Atom, or for XML the payloads under one element, or for JSON the payloads.</summary>
        public void SaveToStream(IFeed feed, Stream stream, ISerializationSettings settings, InclusionNode inclusion)
        {
            bool indent = settings != null && settings.Indent;
            if (IsJson)
                JsonSerializer.Write(PayloadXml.ToElement(feed, "feed"), true, stream);
            else if (IsXml)
                WriteDocument(new XDocument(PayloadXml.ToElement(feed, PayloadXml.GetRootName(feed.GetType()))), stream, indent);
            else
                WriteDocument(new XDocument(AtomXml.ToElement(feed)), stream, indent);
        }

        public void SaveToStream(FeedEntry entry, Stream stream, ISerializationSettings settings, InclusionNode inclusion)
        {
            bool indent = settings != null && settings.Indent;
            XElement payload = PayloadXml.ToElement(entry, PayloadXml.GetRootName(entry.GetType()));
            if (IsJson)
                JsonSerializer.Write(payload, false, stream);
            else if (IsXml)
                WriteDocument(new XDocument(payload), stream, indent);
            else
                WriteDocument(new XDocument(AtomXml.ToElement(entry)), stream, indent);
        }

        public void LoadFromStream<T>(Feed<T> feed, Stream stream) where T : FeedEntry, new()
        {
            XElement root = Load(stream);
            if (IsXml) PayloadXml.ReadInto(root, feed);
            else AtomXml.LoadFeed(feed, root);
        }

        public void LoadFromStream<T>(T entry, Stream stream) where T : FeedEntry
        {
            XElement root = Load(stream);
            if (IsXml) PayloadXml.ReadInto(root, entry);
            else AtomXml.LoadEntry(entry, root);
        }

        XElement Load(Stream stream)
        {
            if (IsJson)
                throw new NotSupportedException(MediaTypeNames.GetMediaType(MediaType) + " content cannot be read as a feed or entry");
            return XDocument.Load(stream).Root;
        }

        protected static void WriteText(string text, Stream stream)
        {
            byte[] bytes = Utf8.GetBytes(text ?? "");
            stream.Write(bytes, 0, bytes.Length);
        }

        protected static void WriteDocument(XDocument document, Stream stream, bool indent)
        {
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = Utf8, Indent = indent }))
                document.Save(writer);
        }
    }

    public class FeedSerializer : MediaTypeSerializer
    {
        public FeedSerializer() : this(MediaType.Atom) { }
        public FeedSerializer(MediaType mediaType) : base(mediaType) { }
    }

    /// <summary>Atom feeds and entries with the SData payload, HTTP and UUID extensions.</summary>
    internal static class AtomXml
    {
        static readonly XNamespace Atom = Namespaces.Atom, SData = Namespaces.SData, Http = Namespaces.Http;
        static readonly string[] LinkRelations = { "self", "via", "related", "edit", "alternate", "context", "schema" };

        public static XElement ToElement(IFeed feed)
        {
            XElement root = new XElement(Atom + "feed", Declarations());
            AddCommon(root, feed.Id ?? feed.Url, null, DateTime.MinValue, feed.Author, feed.Links, feed.Url);
            foreach (FeedEntry entry in feed.Entries)
                root.Add(ToElement(entry, false));
            return root;
        }

        static object[] Declarations()
        {
            return new object[] { new XAttribute(XNamespace.Xmlns + "sdata", SData), new XAttribute(XNamespace.Xmlns + "http", Http) };
        }

        static void AddCommon(XElement element, string id, string title, DateTime updated, FeedAuthor author, FeedLinkCollection links, string self)
        {
            element.Add(new XElement(Atom + "id", id ?? ""), new XElement(Atom + "title", title ?? ""));
            if (updated != DateTime.MinValue)
                element.Add(new XElement(Atom + "updated", PayloadXml.ToText(updated)));
            if (author != null)
                element.Add(new XElement(Atom + "author", new XElement(Atom + "name", author.Name ?? "")));
            if (!String.IsNullOrEmpty(self) && links.Find(LinkType.Self) == null)
                element.Add(new XElement(Atom + "link", new XAttribute("rel", "self"), new XAttribute("href", self)));
            foreach (FeedLink link in links)
            {
                SDataFeedLink sdataLink = link as SDataFeedLink;
                element.Add(new XElement(Atom + "link",
                    new XAttribute("rel", LinkRelations[(int)link.LinkType]),
                    new XAttribute("href", link.Uri ?? ""),
                    link.Type.HasValue ? new XAttribute("type", MediaTypeNames.GetMediaType(link.Type.Value)) : null,
                    link.Title == null ? null : new XAttribute("title", link.Title),
                    sdataLink == null || sdataLink.PayloadPath == null ? null : new XAttribute(SData + "payloadPath", sdataLink.PayloadPath),
                    sdataLink == null || sdataLink.Lookup == null ? null : new XAttribute(SData + "lookup", sdataLink.Lookup)));
            }
        }

        public static XElement ToElement(FeedEntry entry)
        {
            return ToElement(entry, true);
        }

        static XElement ToElement(FeedEntry entry, bool root)
        {
            XElement element = new XElement(Atom + "entry", root ? Declarations() : null);
            AddCommon(element, entry.Id ?? entry.Uri, entry.Title, entry.Updated, entry.Author, entry.Links, entry.Uri);
            if (entry.Content != null)
                element.Add(new XElement(Atom + "content", new XAttribute("type", entry.Content.Type), entry.Content.Text));
            if (entry.UUID != Guid.Empty)
                element.Add(new XElement(SData + "uuid", entry.UUID.ToString()));
            if (entry.HttpStatusCode != HttpStatusCode.Unused)
                element.Add(new XElement(Http + "httpStatus", ((int)entry.HttpStatusCode).ToString(CultureInfo.InvariantCulture)));
            if (entry.HttpLocation != null)
                element.Add(new XElement(Http + "location", entry.HttpLocation));
            if (entry.HttpETag != null)
                element.Add(new XElement(Http + "etag", entry.HttpETag));
            XElement payload = PayloadXml.ToElement(entry, PayloadXml.GetRootName(entry.GetType()));
            if (payload.HasElements || payload.HasAttributes)
                element.Add(new XElement(SData + "payload", payload));
            return element;
        }

        public static void LoadEntry(FeedEntry entry, XElement root)
        {
            // a feed sent where an entry is expected gives its first entry
            if (root.Name == Atom + "feed")
                root = root.Element(Atom + "entry");
            if (root != null)
                ReadEntry(root, entry);
        }

        public static void LoadFeed(IFeed feed, XElement root)
        {
            feed.Id = (string)root.Element(Atom + "id");
            feed.Author = ReadAuthor(root);
            ReadLinks(root, feed.Links);
            FeedLink self = feed.Links.Find(LinkType.Self);
            feed.Url = self == null ? null : self.Uri;
            foreach (XElement element in root.Elements(Atom + "entry"))
            {
                FeedEntry entry = feed.CreateEntry();
                ReadEntry(element, entry);
                feed.Entries.Add(entry);
            }
        }

        static void ReadEntry(XElement element, FeedEntry entry)
        {
            entry.Id = (string)element.Element(Atom + "id");
            entry.Title = (string)element.Element(Atom + "title");
            entry.Updated = ReadDate(element);
            entry.Author = ReadAuthor(element);
            ReadLinks(element, entry.Links);
            FeedLink self = entry.Links.Find(LinkType.Self);
            entry.Uri = self == null ? null : self.Uri;
            XElement content = element.Element(Atom + "content");
            if (content != null)
                entry.Content = (string)content.Attribute("type") == "html" ? (FeedContents)new HTMLContents(content.Value) : new TextContents(content.Value);
            string uuid = (string)element.Element(SData + "uuid");
            entry.UUID = String.IsNullOrEmpty(uuid) ? Guid.Empty : new Guid(uuid);
            string status = (string)element.Element(Http + "httpStatus");
            entry.HttpStatusCode = String.IsNullOrEmpty(status) ? HttpStatusCode.Unused : (HttpStatusCode)Int32.Parse(status, CultureInfo.InvariantCulture);
            entry.HttpLocation = (string)element.Element(Http + "location");
            entry.HttpETag = (string)element.Element(Http + "etag");
            XElement payload = PayloadXml.FirstElement(element.Element(SData + "payload"));
            if (payload != null)
                PayloadXml.ReadInto(payload, entry);
        }

        static DateTime ReadDate(XElement element)
        {
            string text = (string)element.Element(Atom + "updated");
            return String.IsNullOrEmpty(text) ? DateTime.MinValue : (DateTime)PayloadXml.FromText(text, typeof(DateTime));
        }

        static FeedAuthor ReadAuthor(XElement element)
        {
            XElement author = element.Element(Atom + "author");
            return author == null ? null : new FeedAuthor((string)author.Element(Atom + "name"));
        }

        static void ReadLinks(XElement element, FeedLinkCollection links)
        {
            foreach (XElement link in element.Elements(Atom + "link"))
            {
                string payloadPath = (string)link.Attribute(SData + "payloadPath");
                FeedLink result = payloadPath == null ? new FeedLink() : new SDataFeedLink { PayloadPath = payloadPath, Lookup = (string)link.Attribute(SData + "lookup") };
                result.Uri = (string)link.Attribute("href");
                result.Title = (string)link.Attribute("title");
                int rel = Array.IndexOf(LinkRelations, (string)link.Attribute("rel") ?? "alternate");
                result.LinkType = rel < 0 ? LinkType.Alternative : (LinkType)rel;
                string type = (string)link.Attribute("type");
                if (type != null)
                    result.Type = MediaTypeNames.GetMediaType(type);
                links.Add(result);
            }
        }
    }

    /// <summary>Plain XML of an object (or an XML text), optionally with an XSL stylesheet instruction.</summary>
    public class XmlSerializer : MediaTypeSerializer, IXmlSerializer, ITrackingSerializer
    {
        public XmlSerializer() : base(MediaType.Xml) { }

        public void SaveToStream(object value, Stream stream, TextEncoding encoding)
        {
            SaveToStream(value, null, stream, encoding);
        }

        public void SaveToStream(object value, string styleSheet, Stream stream, TextEncoding encoding)
        {
            XDocument document;
            if (value is string)
                document = XDocument.Parse((string)value);
            else if (value is XmlNode)
                document = XDocument.Parse(((XmlNode)value).OuterXml);
            else if (value is XNode)
                document = new XDocument(value);
            else
                document = new XDocument(PayloadXml.ToElement(value, PayloadXml.GetRootName(value.GetType())));
            if (!String.IsNullOrEmpty(styleSheet))
                document.AddFirst(new XProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + SecurityElementEscape(styleSheet) + "\""));
            WriteDocument(document, stream, false);
        }

        static string SecurityElementEscape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }

        public void LoadFromStream(object value, Stream stream, TextEncoding encoding)
        {
            PayloadXml.ReadInto(XDocument.Load(stream).Root, value);
        }

        public void SaveToStream(ITracking tracking, Stream stream)
        {
            SaveToStream(tracking, null, stream, TextEncoding.Utf8);
        }

        public ITracking LoadFromStream(Stream stream)
        {
            Tracking tracking = new Tracking();
            LoadFromStream(tracking, stream, TextEncoding.Utf8);
            return tracking;
        }

    }

    public class TrackingSerializer : XmlSerializer { }

    public class HtmlSerializer : MediaTypeSerializer, IHtmlSerializer
    {
        public HtmlSerializer() : base(MediaType.Html) { }

        public void SaveToStream(string html, Stream stream, TextEncoding encoding)
        {
            WriteText(html, stream);
        }
    }

    public class TextSerializer : MediaTypeSerializer, ITextSerializer
    {
        public TextSerializer() : base(MediaType.Text) { }

        public void SaveToStream(string text, Stream stream, TextEncoding encoding)
        {
            WriteText(text, stream);
        }
    }

    /// <summary>JSON of an object by the same members as its XML (collections as arrays).</summary>
    public class JsonSerializer : MediaTypeSerializer, IJsonSerializer
    {
        public JsonSerializer() : base(MediaType.Json) { }

        public void SaveToStream(object value, Stream stream, TextEncoding encoding)
        {
            Write(PayloadXml.ToElement(value, PayloadXml.GetRootName(value.GetType())), value is IEnumerable && !(value is string), stream);
        }

        internal static void Write(XElement element, bool array, Stream stream)
        {
            StringBuilder json = new StringBuilder();
            Write(element, array, json);
            WriteText(json.ToString(), stream);
        }

        static void Write(XElement element, bool array, StringBuilder json)
        {
            if (array)
            {
                json.Append('[');
                bool first = true;
                foreach (XElement item in element.Elements())
                {
                    if (!first) json.Append(',');
                    Write(item, false, json);
                    first = false;
                }
                json.Append(']');
            }
            else if (element.HasElements || element.HasAttributes)
            {
                json.Append('{');
                bool first = true;
                foreach (XObject member in element.Attributes().Cast<XObject>().Concat(element.Elements()))
                {
                    if (!first) json.Append(',');
                    XAttribute attribute = member as XAttribute;
                    XElement child = member as XElement;
                    Quote(attribute != null ? attribute.Name.LocalName : child.Name.LocalName, json);
                    json.Append(':');
                    if (attribute != null) Quote(attribute.Value, json);
                    else Write(child, child.HasElements && child.Elements().Select(e => e.Name).Distinct().Count() == 1 && child.Elements().Count() > 1, json);
                    first = false;
                }
                json.Append('}');
            }
            else
                Quote(element.Value, json);
        }

        static void Quote(string text, StringBuilder json)
        {
            json.Append('"');
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') json.Append('\\').Append(c);
                else if (c < ' ') json.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                else json.Append(c);
            }
            json.Append('"');
        }
    }
}
