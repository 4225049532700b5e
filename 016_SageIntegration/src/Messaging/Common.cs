/*
 * Keeps two process-wide caches and renders lists of end points. InstanceManager holds at most one
 * weakly referenced object per type, so a cached instance can still be collected once nothing else
 * uses it. Common turns an array of EndPointDetails into one of two outputs. It can make an HTML
 * fragment, by serializing an EndPointBag and running it through the ResourceList stylesheet. It
 * can also return an XML response that names the same stylesheet for the client to apply. Compiled
 * stylesheets are fetched once through the current request's protocol messaging service and kept
 * in a case-insensitive dictionary; each cache is guarded by locking its own dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;

using Sage.Common.Syndication;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server.Feeds;
using StringComparer = System.StringComparer;

namespace Sage.Integration.Messaging
{
    internal static class InstanceManager
    {
        /// <summary>
        /// Maps each type to a weak reference to its single cached instance; this dictionary is
        /// also the lock object for every method of InstanceManager.
        /// </summary>
        static private IDictionary<Type, WeakReference> _oTypeToInstance;

        static InstanceManager()
        {
            _oTypeToInstance = new Dictionary<Type, WeakReference>();
        }

        /// <summary>
        /// Returns the cached instance for type, or null when none was stored or the object has
        /// been collected; args is not consulted.
        /// </summary>
        public static object GetInstance(Type type, object[] args)
        {
            lock (_oTypeToInstance)
            {
                WeakReference oWeakReference;

                if ((!_oTypeToInstance.TryGetValue(type, out oWeakReference)) ||
                    (!oWeakReference.IsAlive))
                        return null;

                return oWeakReference.Target;
            }
        }

        public static object CreateInstance(Type type, object[] args)
        {
            lock (_oTypeToInstance)
            {
                WeakReference oWeakReference;
                object oTarget;

                // A new instance is made when the type has no entry or its target was collected;
                // Target is read once into oTarget, so the object returned is the one that was
                // checked.
                if ((!_oTypeToInstance.TryGetValue(type, out oWeakReference)) ||
                    ((oTarget = oWeakReference.Target) == null))
                {
					// Looks for a public constructor whose parameter count equals args.Length and
					// whose parameter types accept each non-null argument; a null argument matches
					// any parameter. For example, args {"x", null} fits a (string, Stream)
					// constructor but not an (int, Stream) one.
					if ((args != null) &&
						(args.Length > 0))
					{
						bool bCompatibleType = false;
						foreach (System.Reflection.ConstructorInfo info in type.GetConstructors())
						{
							System.Reflection.ParameterInfo[] aInfo = info.GetParameters();
							if (aInfo.Length != args.Length) continue;
							
							bCompatibleType = true;
							
							for (int index = 0; index < args.Length; index++)
							{
								if (args[index] != null)
								{
									if (!aInfo[index].ParameterType.IsAssignableFrom(args[index].GetType()))
									{
										bCompatibleType = false;
										break;
									}
								}
							}
							
							if (bCompatibleType) break;						
						}
						
						// When no constructor fits, args is dropped so Activator uses the
						// parameterless constructor instead.
						if (!bCompatibleType) args = null;
					}
					
                    oTarget = Activator.CreateInstance(type, args);
                    oWeakReference = new WeakReference(oTarget);
                    // Indexer assignment replaces a dead entry for the same type rather than
                    // adding a duplicate key.
                    _oTypeToInstance[type] = oWeakReference;
                }

                return oTarget;
            }
        }

        public static void SetInstance(object o)
        {
            lock (_oTypeToInstance)
            {
                // Only the first object registered for a type is kept; an existing entry blocks
                // registration even if its target has since been collected.
                if (!_oTypeToInstance.ContainsKey(o.GetType()))
                    _oTypeToInstance[o.GetType()] = new WeakReference(o);   
            }
        }
    }

    public class Common
    {
        public const String RootPath = "$system";

        static String ResourceList_xslt = "ResourceList_xslt";

        /// <summary>
        /// Resolves the ResourceList.xslt URI under $schemas once; both the HTML rendering and the
        /// XML stylesheet reference use this value.
        /// </summary>
        static Common()
        {
            SDataSystemUri oUri = new SDataSystemUri();
            oUri.BuildLocalPath("/$schemas");
            oUri.ServicePredicate = "ResourceList.xslt";

            ResourceList_xslt = oUri.ToString();
        }

        /// <summary>
        /// Compiled stylesheets keyed by stylesheet URI, compared case-insensitively; the
        /// dictionary is its own lock.
        /// </summary>
        static IDictionary<string, XslCompiledTransform>
                _oResourceToTransformer = new Dictionary<string, XslCompiledTransform>(StringComparer.InvariantCultureIgnoreCase);

        internal static void FormatEndPointList(IRequest request, string title, EndPointDetails[] endPoints)
        {
            // HTML clients get the transform's output wrapped in html and body tags; any other
            // content type gets the bag as XML together with the stylesheet URI.
            if (request.Response.ContentType == MediaType.Html)
            {
                StringBuilder builder = new StringBuilder("<html><body>");

                FormatEndPointList(builder, title, endPoints);

                builder.Append("</body></html>");

                request.Response.Html = builder.ToString();
            }
            else
            {
                request.Response.Xml = new EndPointBag(title, endPoints);
                request.Response.XmlStyleSheet = ResourceList_xslt;
            }
        }

        internal static void FormatEndPointList(StringBuilder builder, EndPointDetails[] endPoints)
        {
            FormatEndPointList(builder, null, endPoints);
        }

        internal static void FormatEndPointList(StringBuilder builder, string title, EndPointDetails[] endPoints)
        {
            // The bag constructor sorts endPoints in place, so the caller's array comes back
            // ordered by Url.
            EndPointBag oBag = new EndPointBag(title, endPoints);

            builder.Append(TransformXml(oBag, ResourceList_xslt));
        }

        internal class EndPointComparer : IComparer<EndPointDetails>
        {
            int IComparer<EndPointDetails>.Compare(EndPointDetails x, EndPointDetails y)
            {	
                // Orders by Url using string.CompareTo, which is culture-sensitive; x.Url must not
                // be null.
                return x.Url.CompareTo(y.Url);
            }
        }

        [XmlType("endPointBag", Namespace = "http://schemas.sage.com/sage.integration/2008")]
        public class EndPointBag
        {
            private String _strTitle;
            private EndPointDetails[] _oEndPoints;

            public EndPointBag(string title, EndPointDetails[] endPoints)
            {
                _strTitle = title;
                
                // Sort endpoints in ascending order by URL:
                Array.Sort<EndPointDetails>(endPoints, new EndPointComparer());

                _oEndPoints = endPoints;
            }

            [XmlAttribute("title")]
            public string Title
            {
                get { return _strTitle; }
                set { _strTitle = value; }
            }

            [XmlArray("endPoints", Namespace = "http://schemas.sage.com/sage.integration/2008")]
            [XmlArrayItem(typeof(EndPointDetails), ElementName = "endPoint", Namespace = "http://schemas.sage.com/sage.integration/2008")]
            [Sage.Common.Metadata.SMERelationshipProperty(IsCollection = true, IncludeByDefault = true)]
            public EndPointDetails[] EndPoints
            {
                get { return _oEndPoints; }
                set { _oEndPoints = value; }
            }
        }

        /// <summary>
        /// Returns the compiled stylesheet for resource, loading it on first use by issuing an
        /// in-process GET for the XSLT through the protocol messaging service of Request.Current.
        /// The lock is held for the whole fetch and compile, so concurrent callers wait; a load
        /// that throws leaves nothing cached, so the next call tries again.
        /// </summary>
        internal static XslCompiledTransform GetXslTransformerForStyleSheet(String resource)
        {
            lock (_oResourceToTransformer)
            {
                XslCompiledTransform oTransformer;

                if (!_oResourceToTransformer.TryGetValue(resource, out oTransformer))
                {
                    MemoryStream oStream = new MemoryStream();
                    IProtocolRequest oRequest = new MarshalByRefProtocolRequest(
                                                            new ProtocolRequest(new SDataUri(resource), MediaType.Xslt, oStream) { Verb = RequestVerb.Get });

                    IProtocolMessagingService oService = (IProtocolMessagingService)Request.Current.Messaging.GetService(typeof(IProtocolMessagingService));
                    
                    // Throws when the current request exposes no protocol messaging service, since
                    // the stylesheet cannot be fetched without it.
                    if (oService == null)
                        throw new InvalidOperationException();

                    oService.Process(oRequest);

                    // The response was written into oStream, so it is rewound before the XSLT is
                    // parsed from it.
                    oStream.Seek(0, SeekOrigin.Begin);

                    oTransformer = new XslCompiledTransform();

                    using (XmlTextReader oReader = new XmlTextReader(oStream))
                    {
                        // Clearing the resolver stops the reader from fetching external resources
                        // that the stylesheet document refers to.
                        oReader.XmlResolver = null;
                        oTransformer.Load(oReader);
                    }

                    _oResourceToTransformer[resource] = oTransformer;
                }

                return oTransformer;
            }
        }

        /// <summary>
        /// Applies the stylesheet to component and returns the output as a string. A string
        /// component is parsed directly as XML text; any other type is first serialized to XML
        /// through the syndication serializer, which also receives the stylesheet URI, and is read
        /// back as UTF-8.
        /// </summary>
        internal static String TransformXml<T>(T component, String styleSheet)
        {            
            XmlTextReader oReader = null;
            MemoryStream oStream = null;

            if (typeof(T) == typeof(String))
                oReader = new XmlTextReader(new StringReader(component.ToString()));

            else
            {
                oStream = new MemoryStream();
                Sage.Common.Syndication.XmlSerializer serializer = new Sage.Common.Syndication.XmlSerializer();
                serializer.SaveToStream(component, styleSheet, oStream, TextEncoding.Xml);
                oStream.Seek(0, SeekOrigin.Begin);

                oReader = new XmlTextReader(new StreamReader(oStream, System.Text.Encoding.UTF8));
            }

            oReader.XmlResolver = null;

            XslCompiledTransform oTransformer = GetXslTransformerForStyleSheet(styleSheet);
            
            using (MemoryStream oTempStream = new MemoryStream())
            {
                // The input is loaded into an XPathDocument before transforming; the output goes
                // to oTempStream as UTF-8 and is rewound and read back into a string.
                System.Xml.XPath.XPathDocument oFeed = new System.Xml.XPath.XPathDocument(oReader);

                oTransformer.Transform(oFeed, null, new StreamWriter(oTempStream, System.Text.Encoding.UTF8));
                oTempStream.Seek(0, SeekOrigin.Begin);

                string szResult;
                using (StreamReader oSR = new StreamReader(oTempStream, System.Text.Encoding.UTF8))
                    szResult = oSR.ReadToEnd();

                // The reader and the serialization stream are closed only after the document has
                // been built from them.
                if (oReader != null)
                    oReader.Close();

                if (oStream != null)
                {
                    oStream.Close();
                    oStream.Dispose();
                }

                return szResult;
            }
        }
    }
}
