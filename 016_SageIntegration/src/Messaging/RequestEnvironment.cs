using System;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Collections.Generic;
using Sage.Utilities.Parsing;
using Sage.Integration.Messaging.Expressions;
using Sage.Integration.Messaging.Model;
using Sage.Common.Syndication;

namespace Sage.Integration.Messaging
{
    /// <summary>
    /// Holds the per-thread, per-request variables. Instances nest: each constructor pushes itself
    /// as Current, and Dispose restores the previous one. Use this class in a using block so
    /// Current is restored.
    /// </summary>
    public class RequestEnvironment : IDisposable
    {
        /// <summary>
        /// Gets a variable that tells the environment the collection type.
        /// </summary>
        public const string CollectionType = "collectionType";

        /// <summary>
        /// Gets a variable that tells the environment the collection predicate.
        /// </summary>
        public const string CollectionPredicate = "collectionPredicate";

        /// <summary>
        /// Gets a variable that tells the environment the company dataset.
        /// </summary>
        public const string CompanyDataset = "companydataset";

        /// <summary>
        /// Gets a variable that tells the environment the contract name.
        /// </summary>
        public const string Contract = "contract";

        /// <summary>
        /// Gets a variable that tells the environment the uri to this api.
        /// </summary>
        public const string Self = "self";

        /// <summary>
        /// Gets a variable that holds the Via url to derive the SData endpoint.
        /// </summary>
        public const string Via = "via";

        /// <summary>
        /// Gets a variable that tells the environment the host in the request.
        /// </summary>
        public const string Host = "host";

        /// <summary>
        /// Gets a variable that tells the environment the base url of the request.
        /// </summary>
        public const string Base = "base";

        private Dictionary<String, Object> _oNameToProperty;
        private RequestEnvironment _oPrevEnvironment;
        private SDataUri _oUri;
        private FeedEntry _oFeedEntry;

        #region Public Static Methods
        /// <summary>
        /// ThreadStatic means each thread sees its own chain of environments, starting from null. A
        /// static field initializer would run only on the first thread.
        /// </summary>
        [ThreadStatic]
        public static RequestEnvironment Current;
        #endregion

        #region Public Constructors
        /// <summary>
        /// Creates a new request environment.
        /// </summary>
        public RequestEnvironment() : this(Request.Current)
        { }

        /// <summary>
        /// Creates a new request environment.
        /// </summary>
        /// <param name="request">Request instance</param>
        public RequestEnvironment(IRequest request)
        {
            // The previous environment is saved before this instance becomes Current, so that
            // Dispose can restore it in LIFO order.
            _oPrevEnvironment = Current;
            Current = this;
            // Variable names are case-insensitive. For example, "Host" and "host" address the same
            // entry.
            _oNameToProperty = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            LoadEnvironment(request);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Initialize the request environment from a request
        /// </summary>
        public void LoadEnvironment(IRequest request)
        {
            // Throws NullReferenceException when the request is null, including the parameterless
            // constructor called with no current request.
            LoadEnvironment(request.Uri);
        }

        /// <summary>
        /// Initialize the request environment from a uri.
        /// </summary>
        /// <param name="uri">Uri of the request</param>
        public void LoadEnvironment(SDataUri uri)
        {
            // Values are pulled from the URI lazily by Load on first access, not here.
            _oUri = uri;
        }

        /// <summary>
        /// Initialize the request environment from a feed entry.
        /// </summary>
        /// <param name="entry">Entry with custom feed data</param>
        public void LoadEnvironment(FeedEntry entry)
        {
            _oFeedEntry = entry;
        }

        /// <summary>
        /// Retrieve a variable from the request environment
        /// </summary>
        /// <param name="name">Name of the variable</param>
        /// <returns>The value of the requested variable, else null</returns>
        public Object this[String name]
        {
            get
            {
                // Every read or write first folds any pending URI or feed entry into the
                // dictionary. An explicit set made earlier can be overwritten by a later
                // LoadEnvironment.
                Load();
                object oValue;
                return _oNameToProperty.TryGetValue(name, out oValue) ? oValue : null;
            }
            set
            {
                Load();
                _oNameToProperty[name] = value;
            }
        }

        /// <summary>
        /// Determines if the variable is defined in the environment.
        /// </summary>
        /// <param name="name">Name of the variable</param>
        /// <returns>True if the value is defined</returns>
        public bool Contains(String name)
        {
            Load();
            return _oNameToProperty.ContainsKey(name);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Loads the environment.
        /// </summary>
        private void Load()
        {
            // Load from data uri if we have one.
            if (_oUri != null)
            {
                _oNameToProperty[CollectionType] = _oUri.CollectionType;
                _oNameToProperty[CollectionPredicate] = _oUri.CollectionPredicate;
                _oNameToProperty[CompanyDataset] = _oUri.CompanyDataset;
                _oNameToProperty[Contract] = _oUri.Contract;
                _oNameToProperty[Self] = _oUri;
                _oNameToProperty[Host] = _oUri.Host;

                // Copy the uri without path/query to build base.
                SDataUri oBaseUri = new SDataUri(_oUri);
                oBaseUri.PathSegments = null;
                oBaseUri.Query = null;
                _oNameToProperty[Base] = oBaseUri.ToString();

                // Clearing the URI makes the expansion run once per LoadEnvironment call, not on
                // every access.
                _oUri = null;
            }

            // On first retrieval, build and store link references to uris.
            if (_oFeedEntry != null)
            {
                foreach (FeedLink oLink in _oFeedEntry.Links)
                {
                    // A Self link overwrites the request-derived values but not Base. If several
                    // Self links exist, the last one wins.
                    if (oLink.LinkType == LinkType.Self)
                        Load(new SDataUri(oLink.Uri));
                    else if (oLink.LinkType == LinkType.Via)
                        _oNameToProperty[Via] = oLink.Uri;
                }
                // Cleared so the links are processed only once. Later feed entries need a new
                // LoadEnvironment call.
                _oFeedEntry = null;
            }
        }

        private void Load(SDataUri uri)
        {
            _oNameToProperty[CollectionType] = uri.CollectionType;
            _oNameToProperty[CollectionPredicate] = uri.CollectionPredicate;
            _oNameToProperty[CompanyDataset] = uri.CompanyDataset;
            _oNameToProperty[Contract] = uri.Contract;
            _oNameToProperty[Self] = uri;
            _oNameToProperty[Host] = uri.Host;
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Only the current environment unwinds the chain. Disposing out of order leaves
            // Current unchanged.
            if (Current == this)
                Current = _oPrevEnvironment;
        }

        #endregion
    }
}
