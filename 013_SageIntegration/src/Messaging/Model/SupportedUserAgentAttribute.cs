/*
 * Tags a method or a class with a user-agent string, stored unchanged. Several tags may be
 * stacked.
 */
namespace Sage.Integration.Messaging.Model
{
    using  System;

   [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class SupportedUserAgentAttribute : Attribute  
    {
       string _strUserAgent;

       public SupportedUserAgentAttribute(string userAgent)
       {
           _strUserAgent = userAgent;
       }

       public string UserAgent
       {
           get { return _strUserAgent; }
       }
    }
}
