/*
 * Answers GET on /$system with a list of the server's own request targets, rendered as HTML or XML
 * through Common.FormatEndPointList. It also defines AdapterKey, a key whose equality ignores case
 * in both its assembly and type names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Web;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

using Sage.Common.Syndication;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server.Feeds;
using ApplicationException = System.ApplicationException;

namespace Sage.Integration.Messaging
{
    [Description("Sage SData | System")]
    [RequestPath("/$system")]
    public class SystemRequest
    {
        public const String SystemPath = "/$system";

        private const String CategoryTerm = @"$system";

        public static String RequestList_xslt;
        /// <summary>
        /// Builds the RequestList.xslt URI under $schemas once per process.
        /// </summary>
        static SystemRequest()
        {
            SDataUri uri = new SDataUri();
            uri.BuildLocalPath("/$schemas", "RequestList.xslt");

            RequestList_xslt = uri.ToString();
        }

        [GetRequestTarget]
        [SupportedAccept(MediaType.Html, true)]
        [SupportedAccept(MediaType.Xml)]
        [Description("Retrieve a list of the request targets on this server.")]
        [ResourceCategory(CategoryTerm)]
        public void GetService(IRequest request)
        {
            List<EndPointDetails> serviceRequests = new List<EndPointDetails>();
            // Yields $schemas, the prefix without its leading slash, so it matches registered URLs
            // written in the same form as CategoryTerm.
            string sSchemaPrefix = "/$schemas".Substring("/".Length);

            foreach (RequestTargetRegistration.RequestTargetMethod info in RequestTargetRegistration.Current.GetMethods())
            {
                string sPath = info.EndPoint.Url;
                // Only targets under $system or $schemas are listed, matched case-insensitively.
                // Each is rebuilt as a full local URI before listing, and FormatEndPointList sorts
                // the list by Url.
                if ((sPath.StartsWith(CategoryTerm, StringComparison.InvariantCultureIgnoreCase)) ||
                    (sPath.StartsWith(sSchemaPrefix, StringComparison.InvariantCultureIgnoreCase)))
                {
                    EndPointDetails end = new EndPointDetails(info.EndPoint);
                    SDataUri oLocalPath = new SDataUri();
                    oLocalPath.BuildLocalPath(end.Url);
                    end.Url = oLocalPath.Uri.ToString();
                    serviceRequests.Add(end);
                }
            }

            Common.FormatEndPointList(
                    request,
                    Sage.Integration.Server.Properties.Resources.ServiceRequestListTitle,
                    serviceRequests.ToArray());
        }

        private class AdapterKey
        {
            public AdapterKey(string assembly, string type)
            {
                _strAssembly = assembly;
                _strType = type;
            }

            public string Assembly
            {
                get { return _strAssembly; }
            }

            public string Type
            {
                get { return _strType; }
            }

            public override bool Equals(object obj)
            {
                AdapterKey oOther = obj as AdapterKey;

                // Anything that is not an AdapterKey falls back to object equality.
                if (oOther == null)
                    return base.Equals(obj);

                // Two keys are equal when both the assembly and type names match, ignoring case.
                return (
                    (String.Compare(oOther._strAssembly, _strAssembly, true) == 0) &&
                    (String.Compare(oOther._strType, _strType, true) == 0));
            }

            public override int GetHashCode()
            {
                return _strAssembly.GetHashCode() ^ _strType.GetHashCode();
            }

            private string _strAssembly;
            private string _strType;
        }
    }
}
