// Stand-in for the feed model of the outside Sage.Common.Syndication library: Atom feeds and
// entries with their links, categories, contents, authors and HTTP details; the payload of an
// entry is the public properties a subclass adds.
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml.Serialization;

namespace Sage.Common.Syndication
{
    public enum LinkType { Self, Via, Related, Edit, Alternative, ResourceContext, Schema }

    public class FeedLink
    {
        public FeedLink() { }
        public FeedLink(string uri, LinkType linkType) { Uri = uri; LinkType = linkType; }

        public string Uri { get; set; }
        public LinkType LinkType { get; set; }
        public MediaType? Type { get; set; }
        public string Title { get; set; }
    }

    /// <summary>A link to a related SData resource with the payload path it stands for.</summary>
    public class SDataFeedLink : FeedLink
    {
        public string PayloadPath { get; set; }
        public string Lookup { get; set; }
    }

    /// <summary>A link to a resource's schema, carrying the schema inline.</summary>
    public class SchemaFeedLink : FeedLink
    {
        public SchemaFeedLink(string uri, object schema) : base(uri, LinkType.Schema) { Schema = schema; }
        public object Schema { get; private set; }
    }

    public class FeedLinkCollection : List<FeedLink>
    {
        /// <summary>The first link of a type.</summary>
        public FeedLink Find(LinkType linkType)
        {
            return Find(link => link.LinkType == linkType);
        }

        /// <summary>The first link for a payload path (or, failing that, with that title).</summary>
        public FeedLink Find(string name)
        {
            FeedLink result = Find(link => link is SDataFeedLink && String.Equals(((SDataFeedLink)link).PayloadPath, name, StringComparison.InvariantCultureIgnoreCase));
            return result ?? Find(link => String.Equals(link.Title, name, StringComparison.InvariantCultureIgnoreCase));
        }
    }

    public class FeedCategory
    {
        public FeedCategory() { }
        public FeedCategory(string term) { Term = term; }
        public FeedCategory(string scheme, string term, string label) { Scheme = scheme; Term = term; Label = label; }

        public string Scheme { get; set; }
        public string Term { get; set; }
        public string Label { get; set; }
    }

    public class FeedAuthor
    {
        public FeedAuthor(string name) { Name = name; }
        public string Name { get; set; }
    }

    /// <summary>The Atom content of an entry.</summary>
    public abstract class FeedContents
    {
        protected FeedContents(string text) { Text = text; }
        public string Text { get; private set; }
        /// <summary>The Atom content type: "html" or "text".</summary>
        public abstract string Type { get; }
    }

    public class HTMLContents : FeedContents
    {
        public HTMLContents(string html) : base(html) { }
        public override string Type { get { return "html"; } }
    }

    public class TextContents : FeedContents
    {
        public TextContents(string text) : base(text) { }
        public override string Type { get { return "text"; } }
    }

    /// <summary>An Atom entry; the public properties of a subclass are its SData payload.</summary>
    public class FeedEntry
    {
        FeedLinkCollection _oLinks = new FeedLinkCollection();

        [XmlIgnore] public string Id { get; set; }
        [XmlIgnore] public string Title { get; set; }
        [XmlIgnore] public DateTime Updated { get; set; }
        [XmlIgnore] public FeedAuthor Author { get; set; }
        [XmlIgnore] public FeedLinkCollection Links { get { return _oLinks; } }
        [XmlIgnore] public FeedContents Content { get; set; }
        /// <summary>The entry's own URL (its self link).</summary>
        [XmlIgnore] public string Uri { get; set; }
        [XmlIgnore] public Guid UUID { get; set; }
        /// <summary>The entry's own status; Unused (the default) when it has none.</summary>
        [XmlIgnore] public HttpStatusCode HttpStatusCode { get; set; } = HttpStatusCode.Unused;
        [XmlIgnore] public string HttpLocation { get; set; }
        [XmlIgnore] public string HttpETag { get; set; }
    }

    public interface IFeed
    {
        string Id { get; set; }
        string Url { get; set; }
        FeedAuthor Author { get; set; }
        FeedLinkCollection Links { get; }
        List<string> Sorts { get; }
        List<string> Groups { get; }
        IList<FeedEntry> Entries { get; }
        /// <summary>A new entry of the feed's entry type.</summary>
        FeedEntry CreateEntry();
    }

    public class Feed<T> : IFeed where T : FeedEntry, new()
    {
        readonly FeedLinkCollection _oLinks = new FeedLinkCollection();
        readonly List<string> _oSorts = new List<string>();
        readonly List<string> _oGroups = new List<string>();
        readonly List<FeedEntry> _oEntries = new List<FeedEntry>();

        [XmlIgnore] public string Id { get; set; }
        [XmlIgnore] public string Url { get; set; }
        [XmlIgnore] public FeedAuthor Author { get; set; }
        [XmlIgnore] public FeedLinkCollection Links { get { return _oLinks; } }
        [XmlIgnore] public List<string> Sorts { get { return _oSorts; } }
        [XmlIgnore] public List<string> Groups { get { return _oGroups; } }
        [XmlIgnore] public IList<FeedEntry> Entries { get { return _oEntries; } }

        public FeedEntry CreateEntry() { return new T(); }
    }

    public enum EndPointType
    {
        Service, Adapter = Service, application = Service,
        Contract, contract = Contract,
        Handler, HandlerService, ServiceOperation, ResourceOperation, EnumeratedCollection, Virtual, WebSite
    }

    /// <summary>An entry of the server's end point registry.</summary>
    [XmlRoot("endPoint", Namespace = Namespaces.Registry)]
    public class EndPointEntry : FeedEntry
    {
        [XmlElement("description")] public string Description { get; set; }
        [XmlElement("endPointType")] public EndPointType EndPointType { get; set; }
        [XmlElement("protocol")] public string Protocol { get; set; }
        [XmlElement("host")] public string Host { get; set; }
        [XmlElement("applicationName")] public string ApplicationName { get; set; }
        [XmlElement("contractName")] public string ContractName { get; set; }
        [XmlElement("adapterName")] public string AdapterName { get; set; }
        [XmlElement("dataSetName")] public string DataSetName { get; set; }
        [XmlElement("url")] public string Url { get; set; }
        [XmlElement("aliveStamp")] public DateTime AliveStamp { get; set; }
        [XmlElement("isBrowsable")] public bool IsBrowsable { get; set; }
    }

    public class EndPointFeed : Feed<EndPointEntry> { }

    /// <summary>Progress of an asynchronous operation (202 Accepted), polled by the client.</summary>
    public interface ITracking
    {
        decimal Progress { get; set; }
        int ElapsedSeconds { get; set; }
        int PollingMillis { get; set; }
    }

    [XmlRoot("tracking", Namespace = Namespaces.SData)]
    public class Tracking : ITracking
    {
        [XmlElement("progress")] public decimal Progress { get; set; }
        [XmlElement("elapsedSeconds")] public int ElapsedSeconds { get; set; }
        [XmlElement("pollingMillis")] public int PollingMillis { get; set; }
    }

    /// <summary>The synchronisation digest of a resource kind.</summary>
    [XmlRoot("digest", Namespace = Namespaces.Sync)]
    public class Digest { }

    /// <summary>The synchronisation state of one digest entry.</summary>
    [XmlRoot("syncState", Namespace = Namespaces.Sync)]
    public class SyncState { }

    /// <summary>A service description returned by a request target, sent as XML.</summary>
    public class Service { }

    /// <summary>A property of a payload.</summary>
    public class Property { }

    /// <summary>Names the property whose value is an entry's payload in place of the entry's own properties.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class XmlDetachedPayloadAttribute : Attribute
    {
        public XmlDetachedPayloadAttribute(string property) { Property = property; }
        public string Property { get; private set; }
    }

    public static class Namespaces
    {
        public const string Atom = "http://www.w3.org/2005/Atom";
        public const string SData = "http://schemas.sage.com/sdata/2008/1";
        public const string Http = "http://schemas.sage.com/sdata/http/2008/1";
        public const string Sync = "http://schemas.sage.com/sdata/sync/2008/1";
        public const string Registry = "http://schemas.sage.com/sdata/registry/2009/1";
    }

    public static class Common
    {
        /// <summary>True for the namespaces of the .NET framework itself.</summary>
        public static bool IsFrameworkNamespace(string ns)
        {
            return ns != null && (ns == "System" || ns.StartsWith("System.") || ns == "Microsoft" || ns.StartsWith("Microsoft."));
        }
    }

    /// <summary>A W3C (ISO 8601) date and time.</summary>
    public struct W3CDateTime
    {
        public W3CDateTime(DateTime dateTime) : this() { DateTime = dateTime; }
        public DateTime DateTime { get; private set; }

        public static bool TryParse(string text, out W3CDateTime result)
        {
            DateTimeOffset value = default(DateTimeOffset);
            bool ok = !String.IsNullOrEmpty(text) && DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out value);
            result = ok ? new W3CDateTime(value.UtcDateTime) : new W3CDateTime();
            return ok;
        }
    }
}
