/*
 * Attaches one MediaType to a method per attribute, read back through ContentType. Several can be
 * stacked on one method.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;
    using Common.Syndication;

    [AttributeUsage(AttributeTargets.Method, AllowMultiple=true)]
    public class SupportedContentTypeAttribute : Attribute 
    {
        MediaType _eContentType;

        public SupportedContentTypeAttribute(MediaType contentType)
        {
            _eContentType = contentType;
        }

        public MediaType ContentType
        {
            get { return _eContentType; }
        }
    }
}
