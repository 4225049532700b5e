// Stand-in for the diagnoses (SData error reports) of the outside Sage.Common.Syndication library.
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml.Serialization;

namespace Sage.Common.Syndication
{
    public enum Severity { Warning, Error, Critical, Fatal }

    public enum DiagnosisCode
    {
        BadRequest, ValidationError, Forbidden, NotFound, ResourceNotFound, ItemNotFound, UnknownResource,
        AdapterNotFound, Unsupported, ServerError, Internal, HostingFailed, ControlFlow
    }

    [XmlRoot("diagnosis", Namespace = Namespaces.SData)]
    public class Diagnosis
    {
        public Diagnosis() { }

        public Diagnosis(Severity severity, string message, DiagnosisCode code, string applicationCode, string stackTrace)
        {
            Severity = severity;
            Message = message;
            SDataCode = code;
            StackTrace = stackTrace;
        }

        [XmlElement("severity")] public Severity Severity { get; set; }
        [XmlElement("sdataCode")] public DiagnosisCode SDataCode { get; set; }
        [XmlElement("message")] public string Message { get; set; }
        [XmlElement("stackTrace")] public string StackTrace { get; set; }
    }

    [XmlRoot("diagnoses", Namespace = Namespaces.SData)]
    public class Diagnoses : List<Diagnosis> { }

    /// <summary>An error that the service answers with its diagnoses and HTTP status.</summary>
    public class DiagnosesException : Exception
    {
        public DiagnosesException(Diagnoses diagnoses, HttpStatusCode httpStatusCode)
            : base(diagnoses != null && diagnoses.Count > 0 ? diagnoses[0].Message : null)
        {
            Diagnoses = diagnoses ?? new Diagnoses();
            HttpStatusCode = httpStatusCode;
        }

        public DiagnosesException(Diagnosis diagnosis)
            : this(new Diagnoses { diagnosis }, GetHttpStatusCode(diagnosis.SDataCode)) { }

        public DiagnosesException(Severity severity, string message, DiagnosisCode code)
            : this(severity, message, code, GetHttpStatusCode(code)) { }

        public DiagnosesException(Severity severity, string message, DiagnosisCode code, HttpStatusCode httpStatusCode)
            : this(new Diagnoses { new Diagnosis(severity, message, code, null, null) }, httpStatusCode) { }

        public DiagnosesException(Severity severity, Exception exception)
            : this(new Diagnoses { new Diagnosis(severity, exception.Message, DiagnosisCode.ServerError, null, exception.ToString()) }, HttpStatusCode.InternalServerError) { }

        public Diagnoses Diagnoses { get; private set; }
        public HttpStatusCode HttpStatusCode { get; private set; }

        static HttpStatusCode GetHttpStatusCode(DiagnosisCode code)
        {
            switch (code)
            {
                case DiagnosisCode.BadRequest:
                case DiagnosisCode.ValidationError: return HttpStatusCode.BadRequest;
                case DiagnosisCode.Forbidden: return HttpStatusCode.Forbidden;
                case DiagnosisCode.NotFound:
                case DiagnosisCode.ResourceNotFound:
                case DiagnosisCode.ItemNotFound:
                case DiagnosisCode.UnknownResource:
                case DiagnosisCode.AdapterNotFound: return HttpStatusCode.NotFound;
                case DiagnosisCode.Unsupported: return HttpStatusCode.NotImplemented;
                default: return HttpStatusCode.InternalServerError;
            }
        }
    }
}
