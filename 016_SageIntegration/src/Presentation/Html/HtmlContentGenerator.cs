using Sage.Common.Syndication;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Presentation.Model;
using Sage.Integration.Presentation.Xml;
using Sage.Utilities;
using System.Web;
using Sage.Integration.Messaging;
using Sage.Common.Metadata;
using Sage.Integration.Server.Properties;

namespace Sage.Integration.Presentation.Html
{
    /// <summary>
    /// This class generates a new HTML payload based on the uri and supplied entry.
    /// </summary>
    public static class HtmlContentGenerator
    {
        #region Public Static Methods

        /// <summary>
        /// Generates a HTML payload for the specified request and feed entry.
        /// </summary>
        /// <param name="request">The request being processed.</param>
        /// <param name="feedEntry">The feed entry containing the payload.</param>
        /// <returns>The generated <c>MediaType.Html</c> payload.</returns>
        public static string GenerateHtml(IRequest request, FeedEntry feedEntry, string name, PresentationSchemaType schemaType)
        {
            // HTML is produced by the XML generator with MediaType.Html, so both formats share one
            // pipeline and action set.
            return XmlContentGenerator.GenerateXml(request, feedEntry, name, schemaType, MediaType.Html);
        }

        #endregion
    }
}
