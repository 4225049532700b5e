/*
 * Runs an integration server in process and sends it requests the way the HTTP host would, without
 * a socket. Send builds a ProtocolRequest over a memory stream, the messaging service processes
 * it, and the status and UTF-8 body are read back. ServerFixture starts one server for the whole
 * test class; on disposal it uninstalls the test adapter and stops the server. The request classes
 * show three ways to bind a request target: a path on the class, a path plus an id template on the
 * class, and a path on the method. Other tests cover the service provider and the emitted property
 * accessors.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using Sage.Common.Syndication;
using Sage.Integration.Adapter;
using Sage.Integration.Messaging;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server;
using Sage.Integration.Server.Model;
using Xunit;

namespace Integration.Tests
{
    /// <summary>An adapter for the installation tests: its application path is "testapp".</summary>
    [Application("testapp")]
    [Description("Test adapter")]
    public class TestAdapter : Sage.Integration.Adapter.Adapter
    {
    }

    /// <summary>
    /// Only the class carries the path, so the method answers GET on testapp/items.
    /// </summary>
    [RequestPath("items")]
    public class ItemsRequest
    {
        [GetRequestTarget]
        public string GetItems()
        {
            return "<items/>";
        }
    }

    /// <summary>
    /// The second template binds the text between the parentheses to the id parameter, quotes
    /// included: things('7') passes '7'.
    /// </summary>
    [RequestPath("things", "things(<id>)")]
    public class ThingsRequest
    {
        [GetRequestTarget]
        public string GetThing(string id)
        {
            return "<thing>" + id + "</thing>";
        }
    }

    public class GadgetsRequest
    {
        /// <summary>
        /// Here the paths sit on the method, with the same id template as ThingsRequest.
        /// </summary>
        [GetRequestTarget("gadgets", "gadgets(<id>)")]
        public string GetGadget(string id)
        {
            return "<gadget>" + id + "</gadget>";
        }
    }

    /// <summary>One integration server for all tests, started as the service starts it.</summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Started with no arguments in the fixture's constructor and shared by all tests of the
        /// class through IClassFixture.
        /// </summary>
        public readonly IntegrationServer Server = new IntegrationServer();
        public readonly IMessagingService Messaging;

        public ServerFixture()
        {
            Server.Start(new string[0]);
            Messaging = (IMessagingService)Server.GetService(typeof(IMessagingService));
        }

        public void Dispose()
        {
            // Removes the adapter the installation tests added, before the server stops.
            AdapterInstallation.Current.Uninstall(typeof(TestAdapter).Assembly.FullName, typeof(TestAdapter).FullName);
            Server.Stop();
        }
    }

    /// <summary>The client side of a request as the HTTP host hands it over: an application user agent, the body and its media type.</summary>
    public class Client : IProtocolRequest, IBrowserCapabilities
    {
        /// <summary>
        /// Members the request path does not need return None or null. Browser returns this object,
        /// so the capabilities below come from the same client.
        /// </summary>
        public RequestVerb Verb { get { return RequestVerb.None; } }
        public SDataUri Uri { get { return null; } }
        public IUserAuthentication User { get { return null; } }
        public IBrowserCapabilities Browser { get { return this; } }
        public Stream Stream { get; set; }
        public MediaType ContentType { get; set; }
        public IProtocolResponse Response { get { return null; } }
        public string GetKnownRequestHeader(HttpRequestHeader index) { return null; }
        public string GetUnknownRequestHeader(string name) { return null; }
        /// <summary>
        /// Reports an application rather than a browser as the caller.
        /// </summary>
        public UserAgentType UserAgentType { get { return UserAgentType.Application; } }
        public string Product { get { return "Integration.Tests"; } }
        public System.Web.HttpBrowserCapabilities Capabilities { get { return null; } }
    }

    /// <summary>A service that counts its starts and stops, for the service provider tests.</summary>
    public class CountingService : IService
    {
        public int Starts, Stops;
        public IServiceSite Site { get; set; }
        public Type ServiceType { get { return typeof(CountingService); } }
        public void Start(string[] args) { Starts++; }
        public void Stop() { Stops++; }
        public void Pause() { }
        public void Continue() { }
        public IService GetService(Type serviceType) { return null; }
    }

    /// <summary>
    /// Exposes the generic provider base over a dictionary the test also holds, so the test can
    /// start and stop the services the provider registers.
    /// </summary>
    public class SharedServiceProvider : ServiceProviderT<IService>
    {
        public SharedServiceProvider(ServiceDictionaryT<IService> services) : base(services) { }
    }

    /// <summary>
    /// Both classes have a Count property, one typed int and one typed object, for the conversion
    /// checks on the emitted accessors.
    /// </summary>
    public class Counted { public int Count { get; set; } }
    public class CountedAsObject { public object Count { get; set; } }

    public class IntegrationTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _oFixture;

        public IntegrationTests(ServerFixture fixture)
        {
            _oFixture = fixture;
        }

        private HttpStatusCode Send(RequestVerb verb, string path, MediaType accept, out string body)
        {
            // Sends with no body and no content type.
            return Send(verb, path, accept, new Client { ContentType = MediaType.None }, out body);
        }

        private HttpStatusCode Send(RequestVerb verb, string path, MediaType accept, Client client, out string body)
        {
            MemoryStream stream = new MemoryStream();
            SDataUri uri = new SDataUri();
            // The path is relative to the service root, e.g. "testapp/items" or "$system".
            uri.BuildLocalPath(path);
            ProtocolRequest request = new ProtocolRequest(uri, client, accept, stream) { Verb = verb };
            // Processing writes the response body into the stream, which is read once Process
            // returns.
            _oFixture.Messaging.Process(request);
            body = Encoding.UTF8.GetString(stream.ToArray());
            // The request object also carries the response, so its status code is read through
            // IProtocolResponse.
            return ((IProtocolResponse)request).StatusCode;
        }

        [Fact]
        public void ReplacedOrUnregisteredRunningServiceIsStopped_AndTheNextOneStarts()
        {
            var services = new ServiceDictionary();
            var provider = new SharedServiceProvider(services);
            CountingService first = new CountingService(), second = new CountingService(), third = new CountingService();
            // Registering a second service of the same type replaces the first. The next Start
            // stops first and starts second, giving the counts 1, 1, 1, 0.
            provider.RegisterService(first);
            services.Start((string[])null);
            provider.RegisterService(second);
            services.Start((string[])null);
            Assert.Equal(new[] { 1, 1, 1, 0 }, new[] { first.Starts, first.Stops, second.Starts, second.Stops });
            // Unregistering stops the running second service. The next Start starts third and Stop
            // stops it, so both end with one start and one stop.
            provider.UnregisterService(typeof(CountingService));
            provider.RegisterService(third);
            services.Start((string[])null);
            services.Stop();
            Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { second.Starts, second.Stops, third.Starts, third.Stops });
        }

        [Fact]
        public void EmittedAccessorsConvertAValueType()
        {
            var target = new CountedAsObject();
            // The copier boxes the int 3 into the object-typed Count.
            Emit.GetShallowObjectCopier(typeof(CountedAsObject), typeof(Counted))(target, new Counted { Count = 3 });
            Assert.Equal((object)3, target.Count);
            ((Emit.SetIntDelegate)Emit.GetPropertySetter(typeof(Emit.SetIntDelegate), typeof(CountedAsObject).GetProperty("Count")))(target, 4);
            // The int setter delegate stores 4 into the object property as a boxed int.
            Assert.Equal((object)4, target.Count);
            // A string getter over the int property converts 3 to "3".
            Assert.Equal("3", ((Emit.GetStringDelegate)Emit.GetPropertyGetter(typeof(Emit.GetStringDelegate), typeof(Counted).GetProperty("Count")))(new Counted { Count = 3 }));
        }

        [Fact]
        public void SystemRequestListsTheRequestTargets()
        {
            string body;
            // The body is passed as the assertion message, so a failure shows what the server
            // answered.
            Assert.True(Send(RequestVerb.Get, "$system", MediaType.Xml, out body) == HttpStatusCode.OK, body);
            Assert.Contains("endPointBag", body);
            Assert.Contains("$system/adapters", body);
        }

        [Fact]
        public void UnknownPathIsNotFoundWithADiagnosis()
        {
            string body;
            // An unknown application gives 404, with a diagnosis in the body naming the path's
            // first segment.
            Assert.Equal(HttpStatusCode.NotFound, Send(RequestVerb.Get, "nosuchapp/-/nothing", MediaType.Atom, out body));
            Assert.Contains("diagnosis", body);
            Assert.Contains("nosuchapp", body);
        }

        [Fact]
        public void InstalledAdapterIsSavedListedAndRouted()
        {
            // The install request names the adapter's assembly, type and file location in the
            // adapter schema's XML namespace.
            string xml = "<adapter xmlns=\"http://schemas.sage.com/sage.integration/2008\"><assembly>" + typeof(TestAdapter).Assembly.FullName +
                "</assembly><type>" + typeof(TestAdapter).FullName + "</type><path>" + typeof(TestAdapter).Assembly.Location + "</path></adapter>";
            Client poster = new Client { ContentType = MediaType.Xml, Stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)) };
            string body;
            // POST to $system/adapters installs the adapter and answers 201 Created.
            Assert.True(Send(RequestVerb.Post, "$system/adapters", MediaType.Xml, poster, out body) == HttpStatusCode.Created, body);

            // Read back from the endpoints file by a fresh registry.
            AdapterInstallation.InstalledAdapters fromFile = new AdapterInstallation.InstalledAdapters();
            // A new InstalledAdapters reads the endpoints file, which shows that the installation
            // was saved and not only held in memory.
            fromFile.Load();
            InstalledAdapter adapter = fromFile.Adapters.Find(a => a.Type == typeof(TestAdapter).FullName);
            Assert.NotNull(adapter);
            // The GET endpoint testapp/items is the adapter's application path joined to the
            // ItemsRequest path.
            Assert.Contains(adapter.EndPoints, e => e.Url == "testapp/items" && e.Verb == RequestVerb.Get);

            Assert.True(Send(RequestVerb.Get, "$system/adapters", MediaType.Atom, out body) == HttpStatusCode.OK, body);
            Assert.Contains("<feed", body);
            Assert.Contains("Test adapter", body);

            // Dispatched to the adapter, then to its request target once its end points are enabled.
            Assert.Equal(HttpStatusCode.Forbidden, Send(RequestVerb.Get, "testapp/items", MediaType.Xml, out body));
            // End points start disabled: the GET just above is Forbidden until this PUT enables
            // them.
            Assert.True(Send(RequestVerb.Put, "$system/registry/endpoints/$service/enable", MediaType.Xml, out body) == HttpStatusCode.OK, body);
            Assert.True(Send(RequestVerb.Get, "testapp/items", MediaType.Xml, out body) == HttpStatusCode.OK, body);
            Assert.Contains("<items", body);
            // The id arrives with its quotes, so the body is <thing>'7'</thing>.
            Assert.True(Send(RequestVerb.Get, "testapp/things('7')", MediaType.Xml, out body) == HttpStatusCode.OK, body);
            Assert.Contains("<thing>'7'</thing>", body);
            Assert.True(Send(RequestVerb.Get, "testapp/gadgets('8')", MediaType.Xml, out body) == HttpStatusCode.OK, body);
            Assert.Contains("<gadget>'8'</gadget>", body);
        }

        [Fact]
        public void PathsRouteByPredicatesAndPrefixes()
        {
            string body;
            // A schema request for ResourceList as XSLT returns a stylesheet with the CSS merged
            // in as a style element, while an unknown list gives 404.
            Assert.True(Send(RequestVerb.Get, "$schemas(ResourceList)", MediaType.Xslt, out body) == HttpStatusCode.OK, body);
            Assert.Contains("xsl:stylesheet", body);
            Assert.Contains("<style", body);
            Assert.True(Send(RequestVerb.Get, "$schemas(NoSuchList)", MediaType.Xslt, out body) == HttpStatusCode.NotFound, body);

            // Installing directly lets the lookup below be checked without going through HTTP.
            AdapterInstallation.Current.Install(typeof(TestAdapter), true);
            SDataUri uri = new SDataUri("http://localhost:5493/sdata/testapp/items('1')/lines");
            // The adapter is found from the first path segment, testapp, even with a predicate and
            // a sub path after it. Another application path finds nothing.
            Assert.Equal(typeof(TestAdapter).FullName, AdapterInstallation.Current[uri.DirectPath].Type);
            Assert.Null(AdapterInstallation.Current[new SDataUri("http://localhost:5493/sdata/otherapp/items").DirectPath]);
        }
    }
}
