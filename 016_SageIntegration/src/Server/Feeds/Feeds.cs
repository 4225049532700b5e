/*
 * The feeds and entries of $system/servers, $system/serverpaths and $system/adapters.
 */
using System.Xml.Serialization;
using Sage.Common.Syndication;

namespace Sage.Integration.Server.Feeds
{
    /// <summary>
    /// A server known to this one, with the end points it offers.
    /// </summary>
    [XmlType("server", Namespace = "http://schemas.sage.com/sage.integration/2008")]
    public class Server : FeedEntry
    {
        public Server()
        {
        }

        public Server(string url, EndPointDetails[] endPoints)
        {
            Url = url;
            EndPoints = endPoints;
        }

        [XmlElement("url")]
        public string Url { get; set; }

        [XmlArray("endPoints")]
        [XmlArrayItem("endPoint")]
        public EndPointDetails[] EndPoints { get; set; }

        /// <summary>
        /// The receiver must register back with the sender.
        /// </summary>
        [XmlElement("requiresHandshake")]
        public bool RequiresHandshake { get; set; }

        /// <summary>
        /// The sender's credential store (ClientManager.F), sent by the primary instance.
        /// </summary>
        [XmlElement("config")]
        public string Config { get; set; }
    }

    public class ServerFeed : Feed<Server>
    {
    }

    /// <summary>
    /// A path to a server registered by hand.
    /// </summary>
    [XmlType("serverPath", Namespace = "http://schemas.sage.com/sage.integration/2008")]
    public class ServerPath : FeedEntry
    {
        [XmlElement("url")]
        public string Url { get; set; }
    }

    public class ServerPathFeed : Feed<ServerPath>
    {
    }

    /// <summary>
    /// An installed adapter: its assembly, type and root path.
    /// </summary>
    [XmlType("adapter", Namespace = "http://schemas.sage.com/sage.integration/2008")]
    public class Adapter : FeedEntry
    {
        [XmlElement("assembly")]
        public string Assembly { get; set; }

        [XmlElement("type")]
        public string Type { get; set; }

        [XmlElement("path")]
        public string Path { get; set; }
    }

    public class AdapterFeed : Feed<Adapter>
    {
    }
}
