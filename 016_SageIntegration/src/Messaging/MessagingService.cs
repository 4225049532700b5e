/*
 * Runs the messaging service and routes each protocol request either to an installed adapter
 * matched by the URI's direct path or to a registered request target. Every failure on either path
 * goes to OnHandleException. That method unwraps the error, traces it and sets the status code. It
 * then writes the diagnoses as a JSON or XML body through a short-lived Request. A paused service
 * ignores requests entirely.
 */
using System;
using System.Reflection;
using System.Text;
using Sage.Common.Syndication;
using Sage.Integration.Adapter;
using Sage.Integration.Diagnostics;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server.Model;
using Sage.Integration.Server.Properties;

namespace Sage.Integration.Messaging
{
    public class MessagingService : Server.Service, Sage.Integration.Messaging.Model.IProtocolMessagingService, Sage.Integration.Messaging.Model.IMessagingService
    {
        public MessagingService()
        {
        }

        public override System.Type ServiceType
        {
            get
            {
                return typeof(Sage.Integration.Messaging.Model.IMessagingService);
            }
        }

        /// <summary>
        /// A startup failure is traced and OnStop is called instead of rethrowing, so the caller
        /// never sees the error. The "Started" trace is written either way.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Debug.TraceInformation(Category.MessageQueue, "Starting Messaging Service");

            try
            {
                base.OnStart(args);
            }
            catch (Exception ex)
            {
                Trace.TraceError(Category.MessageQueue, string.Format(Resources.ErrorMessagingStartupException, ex.Message));
                this.OnStop();
            }

            Debug.TraceInformation(Category.MessageQueue, "Messaging Service Started");
        }

        protected override void OnStop()
        {
            Debug.TraceInformation(Category.MessageQueue, "Stopping Messaging Service");

            try
            {
                base.OnStop();
            }
            catch (Exception ex)
            {
                Trace.TraceError(Category.MessageQueue, string.Format(Resources.ErrorMessagingShutdownException, ex.Message));
            }

            Debug.TraceInformation(Category.MessageQueue, "Messaging Service Stopped");
        }

        public void Process(IProtocolRequest protocolRequest)
        {
            InstalledAdapter adapter = null;

            // While paused, the request returns with no status or body written.
            if (this.IsPaused)
                return;

            try
            {
                // Errors from the adapter lookup are answered as diagnoses instead of escaping.
                adapter = Sage.Integration.Server.IntegrationServer.StartAdapter(this, protocolRequest.Uri.DirectPath);
            }
            catch (Exception ex)
            {
                this.OnHandleException(ex, protocolRequest);
                return;
            }

            try
            {
                // A null adapter means no adapter owns this path, so the request is wrapped in a
                // Request and dispatched in this process. The Request is disposed once dispatch
                // finishes.
                if (adapter == null)
                {
                    using (Request request = new Request(this, protocolRequest))
                    {
                        this.Process(request);
                    }
                }
                else
                {
                    // The adapter's controller receives a marshal-by-ref wrapper rather than the
                    // raw request.
                    adapter.Controller.Process(new MarshalByRefProtocolRequest(protocolRequest));
                }
            }
            catch (Exception ex)
            {
                this.OnHandleException(ex, protocolRequest);
            }
        }

        public void Process(IRequest request)
        {
            if (this.IsPaused)
                return;

            try
            {
                InstalledAdapter adapter = Sage.Integration.Server.IntegrationServer.StartAdapter(this, request.Uri.DirectPath);

                // A path with no matching target becomes a 404 with the AdapterNotFound code.
                RequestTargetRegistration.RequestTargetMethod method = RequestTargetRegistration.Current.Find(request);
                if (method == null)
                {
                    throw new DiagnosesException(Severity.Error,
                        string.Format(Resources.ErrorHandlerNotFound, request.Uri.DirectPath), DiagnosisCode.AdapterNotFound, System.Net.HttpStatusCode.NotFound);
                }

                // Requires the concrete Request class. Any other IRequest implementation gives
                // null here.
                Request privateRequest = request as Request;
                privateRequest.Process(method.GetInvoker());

                // Diagnoses a handler left on the response are raised as an exception, so they
                // take the same trace-and-respond path with the response's status code.
                if (request.Response.Diagnoses != null)
                    throw new DiagnosesException(request.Response.Diagnoses, request.Response.StatusCode);
            }
            catch (Exception ex)
            {
                this.OnHandleException(ex, request.Protocol);
            }
        }

        /// <summary>
        /// Strips every TargetInvocationException wrapper, so the innermost exception decides the
        /// outcome.
        /// </summary>
        protected virtual void OnHandleException(Exception ex, IProtocolRequest request)
        {
            while (ex is TargetInvocationException)
            {
                ex = ex.InnerException;
            }

            // Access failures are not turned into a diagnosis body. They propagate to the caller.
            if (ex is UnauthorizedAccessException)
                throw ex;

            DiagnosesException diagEx = ex as DiagnosesException;
            if (diagEx == null)
            {
                // Any non-diagnosis exception becomes a single ServerError diagnosis. Its message
                // is the exception message and its stack trace field holds the full ex.ToString().
                Diagnosis diag = new Diagnosis(Severity.Error, ex.Message, DiagnosisCode.ServerError, null, ex.ToString());
                diagEx = new DiagnosesException(diag);
            }

            string text = new System.Text.StringBuilder()
                .AppendFormat(Resources.ErrorExceptionCaught)
                .Append(Environment.NewLine)
                .AppendFormat(Resources.ErrorVerb, request.Verb)
                .Append(Environment.NewLine)
                .AppendFormat(Resources.ErrorUri, request.Uri)
                .ToString();

            // Writes one trace entry per diagnosis, each prefixed with the verb and URI.
            foreach (Diagnosis item in diagEx.Diagnoses)
                Trace.TraceError(Category.MessageQueue, String.Format("{0}{1}{1}{2}", text, Environment.NewLine, item.StackTrace));

            // The status code is set before the body is written.
            request.Response.StatusCode = diagEx.HttpStatusCode;
            RespondDiagnosis(request, diagEx.Diagnoses);
        }

        /// <summary>
        /// Null or empty diagnoses write nothing. JSON is chosen only when the client accepts Json
        /// and the URI format is Json, or accepts JsonArray and the format is JsonArray. Otherwise
        /// the body is XML, so a client that accepts Json on an Xml-format URI gets XML.
        /// </summary>
        private void RespondDiagnosis(IProtocolRequest protocolRequest, Diagnoses diagnoses)
        {
            if (diagnoses == null || diagnoses.Count == 0)
                return;

            using (Request request = new Request(this, protocolRequest))
            {
                if (request.Response.IsResponseAcceptable(MediaType.Json) && request.Uri.Format == MediaType.Json ||
                    request.Response.IsResponseAcceptable(MediaType.JsonArray) && request.Uri.Format ==MediaType.JsonArray)
                {
                    // The URI format decides between Json and JsonArray.
                    MediaType mediaType = request.Uri.Format == MediaType.Json ? MediaType.Json : MediaType.JsonArray;
                    IMediaTypeSerializer serializer = MediaTypeSerializer.CreateInstance(mediaType);
                    request.Response.ContentType = mediaType;
                    request.Response.Serializer = serializer;
                    request.Response.Protocol.SendKnownResponseHeader(System.Net.HttpResponseHeader.ContentType, MediaTypeNames.GetMediaType(mediaType));

                    IJsonSerializer jsonSerializer = serializer as IJsonSerializer;
                    if (jsonSerializer != null)
                    {
                        jsonSerializer.SaveToStream(diagnoses, request.Response.Stream, TextEncoding.Utf8);
                    }
                }
                else {
                    IMediaTypeSerializer serializer = MediaTypeSerializer.CreateInstance(MediaType.Xml);
                    request.Response.ContentType = MediaType.Xml;
                    request.Response.Serializer = serializer;
                    request.Response.Protocol.SendKnownResponseHeader(System.Net.HttpResponseHeader.ContentType, MediaTypeNames.GetMediaType(MediaType.Xml));

                    IXmlSerializer xmlSerializer = serializer as IXmlSerializer;
                    if (xmlSerializer != null)
                    {
                        // A single diagnosis is written on its own, and two or more are written as
                        // a collection.
                        if (diagnoses.Count == 1)
                        {
                            xmlSerializer.SaveToStream(diagnoses[0], null, request.Response.Stream, TextEncoding.Utf8);
                        }
                        else
                        {
                            xmlSerializer.SaveToStream(diagnoses, null, request.Response.Stream, TextEncoding.Utf8);
                        }
                    }
                }
            }
        }
    }
}
