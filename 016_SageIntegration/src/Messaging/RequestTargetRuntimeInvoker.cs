/*
 * Reads typed values from the current request's URI path segments, and reads request bodies into
 * syndication feeds or entries. Path segments are looked up by position, and a missing position
 * gives the type's default. Loaded entries have their status code reset to Unused. Tracking ids
 * come from a different part of the URI depending on the verb.
 */
using System;
using Sage.Common.Expressions;
using Sage.Common.Syndication;

namespace Sage.Integration.Messaging
{
    public abstract class RequestTargetRuntimeInvoker
    {

        /// <summary>
        /// Takes the request from Request.Current, so it only works while a request is being
        /// processed. An index past the last segment returns default(T) without converting
        /// anything.
        /// </summary>
        public T GetPathTemplateText<T>(int index)
        {
            Model.IRequest request = Request.Current as Model.IRequest;

            if (index < request.Uri.PathSegments.Length)
                return GetValue<T>(request.Uri.PathSegments[index].Text);
            else
                return default(T);
        }

        public T GetPathTemplatePredicate<T>(int index)
        {
            Model.IRequest request = Request.Current as Model.IRequest;

            if (index < request.Uri.PathSegments.Length)
                return GetValue<T>(request.Uri.PathSegments[index].Predicate);
            else
                return default(T);
        }

        public IExpression GetPathTemplatePredicateExpression(int index)
        {
            Model.IRequest request = Request.Current as Model.IRequest;

            if (index < request.Uri.PathSegments.Length)
                return request.Uri.PathSegments[index].PredicateExpression;
            else
                return null;
        }

        /// <summary>
        /// The entries are loaded into the feed that was passed in, which is also the return value.
        /// Each entry is then set to Unused so that no status code is carried over from the
        /// incoming data.
        /// </summary>
        public Feed<T> GetRequestFeed<T>(Feed<T> feed, Model.IRequest request) where T : FeedEntry, new()
        {
            request.Serializer.LoadFromStream<T>(feed, request.Stream);

            foreach (FeedEntry item in feed.Entries)
                item.HttpStatusCode = System.Net.HttpStatusCode.Unused;

            return feed;
        }

        public T GetRequestFeedEntry<T>(Model.IRequest request) where T : FeedEntry, new()
        {
            T content = new T();
            request.Serializer.LoadFromStream<T>(content, request.Stream);
            content.HttpStatusCode = System.Net.HttpStatusCode.Unused;
            return content;
        }

        /// <summary>
        /// A GET reads the id from Uri.TrackingID. Every other verb reads it from the service
        /// method predicate. Any parse failure, including a null value, is reported as a validation
        /// diagnosis.
        /// </summary>
        public Guid GetTrackingId(Model.IRequest request)
        {
            if (request.Verb == Model.RequestVerb.Get)
            {
                try
                {
                    return new Guid(request.Uri.TrackingID);
                }
                catch (System.Exception)
                {
                    throw new DiagnosesException(Severity.Error,
                        Server.Properties.Resources.ErrorInvalidTrackingId, DiagnosisCode.ValidationError);
                }
            }
            else
            {
                try
                {
                    string trackingId = request.Uri.ServiceMethodPredicate;

                    if (trackingId.StartsWith("'"))
                    {
                        // Trim removes every leading and trailing quote, so a predicate written as
                        // 'guid' becomes the bare guid text. This runs only when the text starts
                        // with a quote.
                        trackingId = trackingId.Trim('\'');
                    }

                    return new Guid(trackingId);
                }
                catch (System.Exception)
                {
                    throw new DiagnosesException(Severity.Error,
                        Server.Properties.Resources.ErrorInvalidTrackingId, DiagnosisCode.ValidationError);
                }
            }
        }

        /// <summary>
        /// A DateTime is parsed as a W3C date, and unparseable text gives DateTime.MinValue rather
        /// than an exception. Any other type returns default(T) for null or empty text. Otherwise
        /// it uses Convert.ChangeType, which throws for text such as "abc" converted to int.
        /// </summary>
        private T GetValue<T>(string value)
        {
            if (typeof(T) == typeof(DateTime))
            {
                W3CDateTime datetime;
                if (W3CDateTime.TryParse(value, out datetime))
                    return (T)(object)datetime.DateTime;
                else
                    return (T)(object)System.DateTime.MinValue;
            }
            else
            {
                if (String.IsNullOrEmpty(value))
                    return default(T);
                else
                    return (T)Convert.ChangeType(value, typeof(T));
            }
        }
    }
}
