/*
 * Declares the media types a method can return, one attribute per type, with a flag that marks a
 * type as the default.
 */
namespace Sage.Integration.Messaging.Model
{
    using System;
    using Common.Syndication;

    // 
    // Summary:
    // Declares a media type that a request target can return, optionally as the default.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SupportedAcceptAttribute : Attribute
    {
        MediaType _eContentType;
        bool _bIsDefault;

        /// <summary>
        /// Without the flag, a type is never marked as the default.
        /// </summary>
        public SupportedAcceptAttribute(MediaType contentType)
            : this(contentType, false)
        {
        }

        /// <summary>
        /// Both values are fixed here, and neither property has a setter.
        /// </summary>
        public SupportedAcceptAttribute(MediaType contentType, bool isDefault)
        {
            _eContentType = contentType;
            _bIsDefault = isDefault;
        }

        public MediaType ContentType
        {
            get { return _eContentType; }
        }

        public bool IsDefault
        {
            get { return _bIsDefault; }
        }
    }
}
