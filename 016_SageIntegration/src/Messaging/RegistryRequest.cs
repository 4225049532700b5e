/*
 * Serves the registry feed of end points and lets clients switch end points on or off. Each end
 * point of every installed adapter becomes an Atom entry through CreateEndPointEntry.
 * IncludeEndPoint then filters these entries, dropping enumerated-collection and virtual types and
 * applying the request's where expression. FindEndPoints also asks each entry whose URL ends in
 * $endPoints for its own feed, unless the query filters only on applicationName. The enable and
 * disable targets use the same filter to choose which stored EndPointDetails to change, then save
 * the adapter installation.
 */
using System;
using System.ComponentModel;
using System.IO;

using Sage.Common.Expressions;
using Sage.Common.Syndication;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server.Feeds;
using Sage.Utilities.Collections;

namespace Sage.Integration.Messaging
{
    [Description("Sage SData | Registry")]
    [RequestPath("registry")]
    public class RegistryRequest
    {
        public const String RegistryPath = "registry";
        public const String EndPointsPath = "*/endpoints";
        public const String YeOldeEndPointsPath = "endpoints";

        [SupportedAccept(MediaType.Atom)]
        [GetRequestTarget(YeOldeEndPointsPath)]
        [Description("Retrieve one or more end points")]
        [GetRequestTarget(EndPointsPath)]
        public EndPointFeed FindEndPoints(IRequest request)
        {
            EndPointFeed feed = new EndPointFeed();
            // A query that filters only on applicationName skips the dynamic lookups below, so its
            // feed holds just the statically installed end points.
            bool simpleQuery = IsSimpleQuery(request);

            IProtocolMessagingService messaging = (IProtocolMessagingService)request.Messaging.GetService(typeof(IProtocolMessagingService));

            foreach (Adapter.InstalledAdapter adapter in Adapter.AdapterInstallation.Current.Adapters)
            {
                foreach (EndPointDetails details in adapter.EndPoints)
                {
                    EndPointEntry entry = CreateEndPointEntry(details);

                    if (IncludeEndPoint(entry, request))
                        feed.Entries.Add(entry);

                    // Go through the dynamic registration end points supported by this adapter.

                    if ((!simpleQuery) &&
                        (entry.Url.EndsWith("$endPoints")))
                    {
                        // Each entry whose URL ends with $endPoints is fetched in-process as an
                        // Atom feed, and every end point in that feed that passes the same filter
                        // is merged into the result.
                        try
                        {
                            using (MemoryStream stream = new MemoryStream())
                            {
                                ProtocolRequest protocolRequest = new ProtocolRequest(new SDataUri(entry.Url), MediaType.Atom, stream) { Verb = RequestVerb.Get };

                                messaging.Process(protocolRequest);

                                // The response body was written into stream, so it is rewound
                                // before the feed is parsed from it.
                                stream.Seek(0, System.IO.SeekOrigin.Begin);

                                FeedSerializer serializer = new FeedSerializer();
                                EndPointFeed hasEndPoints = new EndPointFeed();

                                serializer.LoadFromStream(hasEndPoints, stream);

                                foreach (EndPointEntry hasEndPoint in hasEndPoints.Entries)
                                {
                                    if (IncludeEndPoint(hasEndPoint, request))
                                        feed.Entries.Add(hasEndPoint);
                                }
                            }
                        }
                        catch
                        {
                            // Ignore. Only matters that we can't find some endpoints
                            // causing us to think the adapter is down.
                        }
                    }
                }
            }

            return feed;
        }

        [ServiceRequestTarget(RequestVerb.PUT, "endpoints/$service/enable")]
        [Description("Enables some end points")]
        [ServiceRequestTarget(RequestVerb.PUT, "*/endpoints/$service/enable")]
        public void EnableEndPoints(IRequest request)
        {
            EnableEndPoints(request, true);
        }

        [ServiceRequestTarget(RequestVerb.PUT, "endpoints/$service/disable")]
        [ServiceRequestTarget(RequestVerb.PUT, "*/endpoints/$service/disable")]
        [Description("Enables some end points")]
        public void DisableEndPoints(IRequest request)
        {
            EnableEndPoints(request, false);
        }

        /// <summary>
        /// Sets IsBrowsable on every stored end point whose entry passes IncludeEndPoint. For an
        /// Adapter end point, it also changes every end point of the same adapter whose Url starts
        /// with the adapter's Url, the adapter itself included. Enabling stamps AliveStamp with the
        /// local time; disabling leaves the stamp unchanged.
        /// </summary>
        private void EnableEndPoints(IRequest request, bool enable)
        {
            bool changes = false;

            foreach (Adapter.InstalledAdapter adapter in Adapter.AdapterInstallation.Current.Adapters)
            {
                foreach (EndPointDetails details in adapter.EndPoints)
                {
                    EndPointEntry entry = CreateEndPointEntry(details);

                    if (IncludeEndPoint(entry, request))
                    {
                        details.IsBrowsable = enable;

                        if (details.EndPointType == EndPointType.Adapter)
                        {
                            foreach (EndPointDetails subDetails in adapter.EndPoints)
                            {
                                if (subDetails.Url.StartsWith(details.Url))
                                {
                                    subDetails.IsBrowsable = enable;

                                    if (subDetails.IsBrowsable)
                                        subDetails.AliveStamp = DateTime.Now;
                                }
                            }
                        }

                        if (details.IsBrowsable)
                            details.AliveStamp = DateTime.Now;

                        changes = true;
                    }
                }
            }

            // The installation is saved once, and only when at least one end point matched.
            if (changes)
                Adapter.AdapterInstallation.Current.Save();
        }

        /// <summary>
        /// True only when the where expression is a single equality whose left side is the field
        /// applicationName, compared case-insensitively, such as applicationName eq 'x'; any other
        /// shape, including no where clause, is not simple.
        /// </summary>
        private bool IsSimpleQuery(IRequest request)
        {
            IExpression where = request.Uri.WhereExpression;
            IEqualityExpression equality = where as IEqualityExpression;

            if (equality != null)
            {
                IFieldExpression field = equality.Lhs as IFieldExpression;

                if ((field != null) &&
                    (String.Compare(field.FieldName, "applicationName", true) == 0))
                        return true;
            }

            return false;
        }

        private bool IncludeEndPoint(EndPointType type, IRequest request)
        {
            if (type == EndPointType.EnumeratedCollection)
                return false;
            if (type == EndPointType.Virtual)
                return false;

            return true;
        }

        /// <summary>
        /// With no where clause, every end point of an allowed type is included. Otherwise the
        /// expression is evaluated against the entry and the end point is kept only if the result
        /// is the boolean true, so null or non-boolean results exclude it.
        /// </summary>
        private bool IncludeEndPoint(EndPointEntry endPoint, IRequest request)
        {
            if (!IncludeEndPoint(endPoint.EndPointType, request))
                return false;

            if (request.Uri.WhereExpression != null)
            {
                object o = request.Uri.WhereExpression.Evaluate(new InstanceExpressionEnvironment(endPoint));

                if ((o is bool) &&
                    (((bool)o) == true))
                    return true;

                return false;
            }

            return true;
        }

		  /// <summary>
		  /// Copies the display fields and stamps from details and builds an absolute URI on the
		  /// local host, using http when the standard port is enabled and https otherwise. The
		  /// local path built from details.Url supplies the application, contract, adapter and
		  /// dataset names.
		  /// </summary>
		  private EndPointEntry CreateEndPointEntry(EndPointDetails details)
		  {
			  EndPointEntry entry = new EndPointEntry();

			  entry.Title = details.Title;
			  entry.Description = details.Description;
			  entry.EndPointType = details.EndPointType;

			  entry.Protocol = Configuration.EnableStandardPort ? "http" : "https";
			  entry.Host = UriFormatter.LocalHost;

			  SDataUri uri = new SDataUri();

			  uri = uri.BuildLocalPath(details.Url);

			  entry.ApplicationName = uri.Product;
			  entry.ContractName = uri.Contract;
			  entry.AdapterName = uri.Adapter;
			  entry.DataSetName = uri.CompanyDataset;
			  entry.Url = uri.Uri.ToString();
			  entry.AliveStamp = details.AliveStamp;
			  entry.IsBrowsable = details.IsBrowsable;

			  return entry;
		  }
    }
}
