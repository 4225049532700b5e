/*
 * A request target for service operations that adds an invocation mode, an unsupported flag and
 * the envelope types of the request and the response, all set through named arguments. Unlike the
 * verb-specific targets, the verb can be chosen freely, and it defaults to GET.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;
    using Common.Metadata.Model;

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ServiceRequestTargetAttribute : RequestTargetAttribute
    {
        /// <summary>
        /// Holds the zero value of its enum unless InvocationMode is set.
        /// </summary>
        SyncModesType _eInvocationMode;
        bool _bUnsupported;
        /// <summary>
        /// Both envelopes default to Feed, the zero value of EnvelopeType, unless they are set
        /// explicitly.
        /// </summary>
        EnvelopeType _eRequestEnvelope;
        EnvelopeType _eResponseEnvelope;

        /// <summary>
        /// Calls the base parameterless constructor implicitly, which gives GET with an empty path
        /// and template.
        /// </summary>
        public ServiceRequestTargetAttribute()
        {
        }

        public ServiceRequestTargetAttribute(RequestVerb verb)
            : base(verb)
        {
        }

        public ServiceRequestTargetAttribute(string path)
            : base(path)
        {
        }

        public ServiceRequestTargetAttribute(RequestVerb verb, string path)
            : base(verb, path)
        {
        }

        public ServiceRequestTargetAttribute(RequestVerb verb, string path, string template)
            : base(verb, path, template)
        {
        }

        public SyncModesType InvocationMode
        {
            get { return _eInvocationMode; }
            set { _eInvocationMode = value; }
        }

        public bool Unsupported
        {
            get { return _bUnsupported; }
            set { _bUnsupported = value; }
        }

        public EnvelopeType RequestEnvelope
        {
            get { return _eRequestEnvelope; }
            set { _eRequestEnvelope = value; }
        }

        public EnvelopeType ResponseEnvelope
        {
            get { return _eResponseEnvelope; }
            set { _eResponseEnvelope = value; }
        }
    }
}
