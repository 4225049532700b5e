/*
 * Describes one end point a server or adapter offers: its URL, verb, kind and the media types,
 * user agents and categories it supports. Kept in the installed adapters' file and listed by
 * $system.
 */
using System;
using System.Xml.Serialization;
using Sage.Common.Syndication;
using Sage.Integration.Messaging.Model;

namespace Sage.Integration.Server.Feeds
{
    [XmlType("endPointDetails", Namespace = "http://schemas.sage.com/sage.integration/2008")]
    public class EndPointDetails
    {
        public EndPointDetails()
        {
        }

        public EndPointDetails(EndPointDetails other)
        {
            Title = other.Title;
            Description = other.Description;
            EndPointType = other.EndPointType;
            Version = other.Version;
            Url = other.Url;
            Verb = other.Verb;
            IsBrowsable = other.IsBrowsable;
            AliveStamp = other.AliveStamp;
            Categories = other.Categories;
            UserAgents = other.UserAgents;
            ContentType = other.ContentType;
            Accept = other.Accept;
            DefaultAccept = other.DefaultAccept;
        }

        [XmlElement("title")]
        public string Title { get; set; }

        [XmlElement("description")]
        public string Description { get; set; }

        [XmlElement("endPointType")]
        public EndPointType EndPointType { get; set; }

        [XmlElement("version")]
        public string Version { get; set; }

        [XmlElement("url")]
        public string Url { get; set; }

        [XmlElement("verb")]
        public RequestVerb Verb { get; set; }

        [XmlElement("isBrowsable")]
        public bool IsBrowsable { get; set; }

        [XmlElement("aliveStamp")]
        public DateTime AliveStamp { get; set; }

        [XmlArray("categories")]
        public FeedCategory[] Categories { get; set; }

        [XmlArray("userAgents")]
        public string[] UserAgents { get; set; }

        [XmlArray("contentTypes")]
        public MediaType[] ContentType { get; set; }

        [XmlArray("accept")]
        public MediaType[] Accept { get; set; }

        [XmlElement("defaultAccept")]
        public MediaType DefaultAccept { get; set; }

        /// <summary>
        /// Tells whether both describe the same end point: the same verb on the same URL.
        /// </summary>
        public bool Compare(EndPointDetails other)
        {
            return other != null && Verb == other.Verb && String.Compare(Url, other.Url, true) == 0;
        }
    }
}
