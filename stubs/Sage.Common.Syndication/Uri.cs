// Stand-in for the URI model of the outside Sage.Common.Syndication library: parses and builds the
// service's URLs, http(s)://host:port/sdata/<product>/<contract>/<dataset>/<collection>('key')/...?query
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Sage.Common.Expressions;

namespace Sage.Common.Syndication
{
    /// <summary>One path segment: its name (Text) and the text inside its parentheses (Predicate), quotes kept.</summary>
    public class UriPathSegment
    {
        public UriPathSegment() : this("") { }
        public UriPathSegment(string text) : this(text, null) { }

        public UriPathSegment(string text, string predicate)
        {
            Text = text;
            Predicate = predicate;
        }

        public string Text { get; set; }
        public string Predicate { get; set; }
        public bool HasPredicate { get { return Predicate != null; } }

        /// <summary>The segment as written in a path: name(predicate).</summary>
        public string Segment { get { return HasPredicate ? Text + "(" + Predicate + ")" : Text; } }

        public IExpression PredicateExpression
        {
            get { return String.IsNullOrEmpty(Predicate) ? null : ParseExpression(Predicate); }
        }

        public static IExpression ParseExpression(string text)
        {
            return Expression.Parse(text);
        }

        /// <summary>
        /// Joins two paths with '/'. An empty part gives the other; an appended path starting with
        /// '/' is rooted and replaces the path (without its '/').
        /// </summary>
        public static string AppendPath(string path, string append)
        {
            if (String.IsNullOrEmpty(append))
                return path;
            if (append.StartsWith("/"))
                return append.Substring(1);
            if (String.IsNullOrEmpty(path))
                return append;
            return path.TrimEnd('/') + "/" + append;
        }

        /// <summary>The segments of a path as written (predicates kept), split at '/' outside parentheses and quotes.</summary>
        public static string[] GetPathSegments(string path)
        {
            List<string> result = new List<string>();
            if (String.IsNullOrEmpty(path))
                return result.ToArray();
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i <= path.Length; i++)
            {
                char c = i < path.Length ? path[i] : '/';
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (depth > 0 && (c == '\'' || c == '"')) quote = c;
                else if (c == '(') depth++;
                else if (c == ')' && depth > 0) depth--;
                else if (c == '/' && depth == 0)
                {
                    if (i > start) result.Add(path.Substring(start, i - start));
                    start = i + 1;
                }
            }
            return result.ToArray();
        }

        public override string ToString() { return Segment; }
    }

    public static class UriPathParser
    {
        /// <summary>Parses a path ("a/b('x')/c(name eq 'y')") into segments; %-escapes are decoded.</summary>
        public static UriPathSegment[] Parse(string path)
        {
            List<UriPathSegment> result = new List<UriPathSegment>();
            if (path != null)
            {
                int query = path.IndexOf('?');
                if (query >= 0) path = path.Substring(0, query);
            }
            foreach (string text in UriPathSegment.GetPathSegments(path))
            {
                string segment = Uri.UnescapeDataString(text);
                int open = segment.IndexOf('(');
                if (open > 0 && segment.EndsWith(")"))
                    result.Add(new UriPathSegment(segment.Substring(0, open), segment.Substring(open + 1, segment.Length - open - 2)));
                else
                    result.Add(new UriPathSegment(segment));
            }
            return result.ToArray();
        }
    }

    public static class UriQueryParser
    {
        public static Dictionary<string, string> Parse(string query)
        {
            return Parse(query, "&");
        }

        /// <summary>
        /// Splits "a=1&amp;b=2" (or another separator) into names and values; quoted values keep their
        /// quotes. Query arguments ("&amp;") are %-decoded.
        /// </summary>
        public static Dictionary<string, string> Parse(string query, string separator)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            Parse(result, query, separator);
            return result;
        }

        /// <summary>Adds the arguments of the text to the given dictionary.</summary>
        public static void Parse(IDictionary<string, string> result, string query, string separator)
        {
            if (String.IsNullOrEmpty(query))
                return;
            if (query.StartsWith("?"))
                query = query.Substring(1);
            bool decode = separator == "&";
            int start = 0;
            bool quoted = false;
            for (int i = 0; i <= query.Length; i++)
            {
                if (i < query.Length && query[i] == '"') quoted = !quoted;
                if (i == query.Length || (!quoted && String.CompareOrdinal(query, i, separator, 0, separator.Length) == 0))
                {
                    string pair = query.Substring(start, i - start).Trim();
                    start = i + separator.Length;
                    if (pair.Length == 0) continue;
                    int equals = pair.IndexOf('=');
                    string name = equals < 0 ? pair : pair.Substring(0, equals).Trim();
                    string value = equals < 0 ? null : pair.Substring(equals + 1).Trim();
                    if (decode)
                    {
                        name = Uri.UnescapeDataString(name.Replace('+', ' '));
                        if (value != null) value = Uri.UnescapeDataString(value.Replace('+', ' '));
                    }
                    result[name] = value;
                }
            }
        }
    }

    /// <summary>
    /// A service URL: scheme, host, port, the application root ("sdata"), path segments and query
    /// arguments.
    /// </summary>
    public class UriFormatter
    {
        public const string ServiceSegment = "$service";
        const string DefaultServer = "sdata";

        protected string _strScheme;
        protected string _strHost;
        protected int _iPort;
        protected string _strServer = DefaultServer;
        protected List<UriPathSegment> _oSegments = new List<UriPathSegment>();
        protected Dictionary<string, string> _oQuery = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>The name this machine is addressed by in the URLs it builds.</summary>
        public static string LocalHost { get { return Configuration.Server; } }

        public UriFormatter()
        {
            SetLocal();
        }

        public UriFormatter(string uri)
        {
            Parse(uri);
        }

        public UriFormatter(Uri uri) : this(uri.OriginalString) { }

        public UriFormatter(UriFormatter uri)
        {
            _strScheme = uri._strScheme;
            _strHost = uri._strHost;
            _iPort = uri._iPort;
            _strServer = uri._strServer;
            foreach (UriPathSegment segment in uri._oSegments)
                _oSegments.Add(new UriPathSegment(segment.Text, segment.Predicate));
            _oQuery = new Dictionary<string, string>(uri._oQuery, StringComparer.InvariantCultureIgnoreCase);
        }

        void SetLocal()
        {
            _strScheme = Configuration.UseSSL ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            _strHost = LocalHost;
            _iPort = Configuration.UseSSL ? Configuration.SSLPort : Configuration.Port;
            _strServer = DefaultServer;
        }

        /// <summary>An absolute http(s) URL, or a path below the application root (optionally with a query).</summary>
        void Parse(string uri)
        {
            Uri absolute;
            if (uri != null && Uri.TryCreate(uri, UriKind.Absolute, out absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            {
                _strScheme = absolute.Scheme;
                _strHost = absolute.Host;
                _iPort = absolute.Port;
                string path = absolute.GetComponents(UriComponents.Path, UriFormat.UriEscaped);
                int slash = path.IndexOf('/');
                _strServer = Uri.UnescapeDataString(slash < 0 ? path : path.Substring(0, slash));
                _oSegments.AddRange(UriPathParser.Parse(slash < 0 ? null : path.Substring(slash + 1)));
                Query = absolute.Query;
            }
            else
            {
                SetLocal();
                SetLocalPath(uri);
            }
        }

        void SetLocalPath(string path)
        {
            _oSegments.Clear();
            if (String.IsNullOrEmpty(path))
                return;
            int query = path.IndexOf('?');
            if (query >= 0)
            {
                Query = path.Substring(query);
                path = path.Substring(0, query);
            }
            _oSegments.AddRange(UriPathParser.Parse(path.TrimStart('/')));
        }

        /// <summary>Points the URL at this server's application root, keeping no path or query.</summary>
        public UriFormatter BuildLocalPath()
        {
            return BuildLocalPath(new string[0]);
        }

        /// <summary>
        /// Points the URL at a path below this server's application root. Each argument is a path
        /// (rooted or not) or an absolute URL whose path below its root is taken.
        /// </summary>
        public UriFormatter BuildLocalPath(params string[] path)
        {
            SetLocal();
            _oSegments.Clear();
            _oQuery.Clear();
            foreach (string part in path)
            {
                Uri absolute;
                if (part != null && Uri.TryCreate(part, UriKind.Absolute, out absolute) && absolute.Scheme.StartsWith(Uri.UriSchemeHttp))
                    _oSegments.AddRange(new UriFormatter(part)._oSegments);
                else
                    AppendSegments(part);
            }
            return this;
        }

        void AppendSegments(string path)
        {
            if (String.IsNullOrEmpty(path))
                return;
            int query = path.IndexOf('?');
            if (query >= 0)
            {
                foreach (KeyValuePair<string, string> arg in UriQueryParser.Parse(path.Substring(query)))
                    _oQuery[arg.Key] = arg.Value;
                path = path.Substring(0, query);
            }
            _oSegments.AddRange(UriPathParser.Parse(path.TrimStart('/')));
        }

        public UriFormatter AppendPath(params string[] path)
        {
            foreach (string part in path)
                AppendSegments(part);
            return this;
        }

        public UriFormatter AppendPath(UriPathSegment segment)
        {
            _oSegments.Add(segment);
            return this;
        }

        /// <summary>Removes the last path segment.</summary>
        public void TrimEnd()
        {
            if (_oSegments.Count > 0)
                _oSegments.RemoveAt(_oSegments.Count - 1);
        }

        public string Host { get { return _strHost; } }
        public int Port { get { return _iPort; } set { _iPort = value; } }
        public bool UseSSL { get { return _strScheme == Uri.UriSchemeHttps; } }

        int ServiceIndex
        {
            get { return _oSegments.FindIndex(s => s.Text == ServiceSegment); }
        }

        /// <summary>The segments before "$service"; setting them keeps the service method.</summary>
        public UriPathSegment[] PathSegments
        {
            get
            {
                int service = ServiceIndex;
                return (service < 0 ? _oSegments : _oSegments.GetRange(0, service)).ToArray();
            }
            set
            {
                int service = ServiceIndex;
                List<UriPathSegment> tail = service < 0 ? new List<UriPathSegment>() : _oSegments.GetRange(service, _oSegments.Count - service);
                _oSegments = new List<UriPathSegment>(value ?? new UriPathSegment[0]);
                _oSegments.AddRange(tail);
            }
        }

        public UriPathSegment LastPathSegment
        {
            get { UriPathSegment[] segments = PathSegments; return segments.Length == 0 ? null : segments[segments.Length - 1]; }
        }

        UriPathSegment ServiceMethodSegment
        {
            get { int service = ServiceIndex; return service < 0 || service + 1 >= _oSegments.Count ? null : _oSegments[service + 1]; }
        }

        /// <summary>The segment after "$service"; null removes "$service" and what follows.</summary>
        public string ServiceMethod
        {
            get { UriPathSegment method = ServiceMethodSegment; return method == null ? null : method.Text; }
            set
            {
                int service = ServiceIndex;
                if (service >= 0)
                    _oSegments.RemoveRange(service, _oSegments.Count - service);
                if (!String.IsNullOrEmpty(value))
                {
                    _oSegments.Add(new UriPathSegment(ServiceSegment));
                    _oSegments.Add(new UriPathSegment(value));
                }
            }
        }

        public string ServiceMethodPredicate
        {
            get { UriPathSegment method = ServiceMethodSegment; return method == null ? null : method.Predicate; }
        }

        string SegmentText(int index) { return index < _oSegments.Count && index != ServiceIndex ? _oSegments[index].Text : null; }

        // <root>/<product>/<contract>/<dataset>/<collection>
        public string Product { get { return SegmentText(0); } }
        public string Adapter { get { return SegmentText(0); } }
        public string Contract { get { return SegmentText(1); } }
        public string CompanyDataset { get { return SegmentText(2); } }
        /// <summary>The collection segment's name; empty when the URL names none (an application or contract).</summary>
        public string CollectionType { get { return SegmentText(3) ?? String.Empty; } }
        public string CollectionPredicate { get { return CollectionType.Length == 0 ? null : _oSegments[3].Predicate; } }
        public IExpression CollectionPredicateExpression { get { return CollectionType.Length == 0 ? null : _oSegments[3].PredicateExpression; } }

        static string JoinPath(IEnumerable<UriPathSegment> segments, bool names)
        {
            StringBuilder path = new StringBuilder();
            foreach (UriPathSegment segment in segments)
            {
                if (path.Length > 0) path.Append('/');
                path.Append(names ? segment.Text : segment.Segment);
            }
            return path.ToString();
        }

        /// <summary>The path below the application root as written: "a/b('1')/$service/m".</summary>
        public string Path { get { return JoinPath(_oSegments, false); } }

        /// <summary>The path below the application root by segment names only: "a/b/$service/m".</summary>
        public string DirectPath { get { return JoinPath(_oSegments, true); } }

        /// <summary>The URL without its query.</summary>
        public string FullPath
        {
            get
            {
                StringBuilder text = new StringBuilder();
                text.Append(_strScheme).Append("://").Append(_strHost).Append(':').Append(_iPort.ToString(CultureInfo.InvariantCulture));
                text.Append('/').Append(Escape(_strServer));
                foreach (UriPathSegment segment in _oSegments)
                    text.Append('/').Append(Escape(segment.Segment));
                return text.ToString();
            }
        }

        public Dictionary<string, string> QueryArgs { get { return _oQuery; } }

        /// <summary>The query text ("a=1&amp;b=2"); setting it replaces every argument, null or "" clears them.</summary>
        public string Query
        {
            get
            {
                StringBuilder query = new StringBuilder();
                foreach (KeyValuePair<string, string> arg in _oQuery)
                {
                    if (query.Length > 0) query.Append('&');
                    query.Append(Escape(arg.Key, "/?"));
                    if (arg.Value != null) query.Append('=').Append(Escape(arg.Value, "/?"));
                }
                return query.ToString();
            }
            set { _oQuery = UriQueryParser.Parse(value); }
        }

        public string this[string name]
        {
            get { string value; return _oQuery.TryGetValue(name, out value) ? value : null; }
            set { if (value == null) _oQuery.Remove(name); else _oQuery[name] = value; }
        }

        /// <summary>Escapes what may not stand in a URL; '%' is left alone so already escaped text stays as it is.</summary>
        static string Escape(string text)
        {
            return Escape(text, "");
        }

        static string Escape(string text, string allowed)
        {
            StringBuilder result = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(text ?? ""))
            {
                char c = (char)b;
                if (b < 0x80 && (Char.IsLetterOrDigit(c) || "-_.~!$'()*,;:@%=".IndexOf(c) >= 0 || allowed.IndexOf(c) >= 0))
                    result.Append(c);
                else
                    result.Append('%').Append(b.ToString("X2"));
            }
            return result.ToString();
        }

        public Uri Uri { get { return new Uri(ToString()); } }

        public override string ToString()
        {
            string query = Query;
            return query.Length == 0 ? FullPath : FullPath + "?" + query;
        }
    }

    /// <summary>A service URL with the SData query arguments.</summary>
    public class SDataUri : UriFormatter
    {
        public SDataUri() { }
        public SDataUri(string uri) : base(uri) { }
        public SDataUri(Uri uri) : base(uri) { }
        public SDataUri(UriFormatter uri) : base(uri) { }

        public new SDataUri BuildLocalPath() { base.BuildLocalPath(); return this; }
        public new SDataUri BuildLocalPath(params string[] path) { base.BuildLocalPath(path); return this; }
        public new SDataUri AppendPath(params string[] path) { base.AppendPath(path); return this; }
        public new SDataUri AppendPath(UriPathSegment segment) { base.AppendPath(segment); return this; }

        /// <summary>The "format" argument; Atom when absent or unknown.</summary>
        public MediaType Format
        {
            get
            {
                MediaType format;
                return MediaTypeNames.TryGetMediaType(this["format"], out format) ? format : MediaType.Atom;
            }
            set { this["format"] = MediaTypeNames.GetFormatName(value); }
        }

        public string Where { get { return this["where"]; } set { this["where"] = value; } }
        public IExpression WhereExpression { get { return String.IsNullOrEmpty(Where) ? null : Expression.Parse(Where); } }
        public string Include { get { return this["include"]; } set { this["include"] = value; } }
        public InclusionNode InclusionTree { get { return String.IsNullOrEmpty(Include) ? null : InclusionNode.Parse(Include); } }
        public bool IncludeSchema { get { return "true".Equals(this["includeSchema"], StringComparison.OrdinalIgnoreCase); } }
        public bool? IncludeContent
        {
            get { bool value; return Boolean.TryParse(this["includeContent"], out value) ? value : (bool?)null; }
        }
        public int? Precedence
        {
            get { int value; return Int32.TryParse(this["precedence"], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : (int?)null; }
        }
        public string Language { get { return this["language"]; } }
        public string TrackingID { get { return this["trackingID"]; } }
    }

    /// <summary>A service URL for the "$" resources ($schemas, $service...) of the server.</summary>
    public class SDataSystemUri : SDataUri
    {
        public SDataSystemUri() { }
        public SDataSystemUri(string uri) : base(uri) { }
        public SDataSystemUri(Uri uri) : base(uri) { }
        public SDataSystemUri(UriFormatter uri) : base(uri) { }

        /// <summary>
        /// The predicate of the last segment. A file name sets the name as predicate and its
        /// extension as format: "ResourceList.xslt" gives "$schemas(ResourceList)?format=xsl".
        /// </summary>
        public string ServicePredicate
        {
            get { return _oSegments.Count == 0 ? null : _oSegments[_oSegments.Count - 1].Predicate; }
            set
            {
                if (_oSegments.Count == 0)
                    return;
                MediaType format;
                int dot = value == null ? -1 : value.LastIndexOf('.');
                if (dot > 0 && MediaTypeNames.TryGetMediaType(value.Substring(dot + 1), out format))
                {
                    Format = format;
                    value = value.Substring(0, dot);
                }
                _oSegments[_oSegments.Count - 1].Predicate = value;
            }
        }
    }

    /// <summary>
    /// The "include" argument as a tree: "a/b,c" includes a (with its child b) and c. A node
    /// named without children is included Complete; one with children is Related.
    /// </summary>
    public class InclusionNode
    {
        public enum InclusionLevel { Shallow, Related, Complete }

        readonly Dictionary<string, InclusionNode> _oChildren = new Dictionary<string, InclusionNode>(StringComparer.InvariantCultureIgnoreCase);

        public InclusionNode(InclusionLevel level) { Level = level; }

        public InclusionLevel Level { get; private set; }

        public InclusionNode GetChild(string name)
        {
            InclusionNode child;
            return name != null && _oChildren.TryGetValue(name, out child) ? child : null;
        }

        internal static InclusionNode Parse(string include)
        {
            InclusionNode root = new InclusionNode(InclusionLevel.Shallow);
            foreach (string item in include.Split(','))
            {
                InclusionNode node = root;
                foreach (string name in item.Trim().Split(new[] { '/', '.' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    InclusionNode child = node.GetChild(name);
                    if (child == null)
                        node._oChildren[name] = child = new InclusionNode(InclusionLevel.Complete);
                    if (node != root)
                        node.Level = InclusionLevel.Related;
                    node = child;
                }
            }
            return root;
        }

        /// <summary>The children in "include" syntax.</summary>
        public override string ToString()
        {
            List<string> items = new List<string>();
            foreach (KeyValuePair<string, InclusionNode> child in _oChildren)
            {
                string sub = child.Value.ToString();
                if (sub.Length == 0)
                    items.Add(child.Key);
                else
                    foreach (string item in sub.Split(','))
                        items.Add(child.Key + "/" + item);
            }
            return String.Join(",", items.ToArray());
        }
    }
}
