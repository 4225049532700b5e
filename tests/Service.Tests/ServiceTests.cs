/*
 * Tests the running service from outside, through the fixture's Send and through the client
 * library's SDataRequest and feed types, both pointed at the fixture's port. Every test shares the
 * one fixture process, so each test that installs, registers or disables something undoes it
 * before it ends. The peer test and the start tests also launch their own service processes, each
 * in a new run folder with its own settings folder, and stop and delete them at the end.
 * ServiceStartTests copies the fixture's settings, breaks one or two values, and expects the
 * process to exit with code 1 and the matching message on stderr.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Examples.Adapters.Contacts;
using Examples.Adapters.Library;
using Sage.Common.Syndication;
using Sage.Integration.Client;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server.Feeds;
using Xunit;

namespace Service.Tests
{
    /// <summary>Every $system job and the sign-in, over HTTP(S) against the service under mono-service.</summary>
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture _oService;
        /// <summary>
        /// Read from the environment when set, with a fixed fallback, and used both for header
        /// credentials and for the query-string sign-in.
        /// </summary>
        private readonly string _strPassword = Environment.GetEnvironmentVariable("CONTACTS_PASSWORD") ?? "example";

        public ServiceTests(ServiceFixture service)
        {
            _oService = service;
        }

        /// <summary>
        /// Builds an SDataUri from path segments on the fixture's HTTP port, for the tests that
        /// send through SDataRequest.
        /// </summary>
        private SDataUri Uri(params string[] path)
        {
            SDataUri uri = new SDataUri();
            uri.BuildLocalPath(path);
            uri.Port = _oService.Port;
            return uri;
        }

        [Fact]
        public void SystemListsItsRequestsAsXmlForApplicationsAndAsHtmlForBrowsers()
        {
            // The Accept header selects the XML answer; the string starts with the Content-Type
            // header because of how Send builds its result.
            Assert.Equal(HttpStatusCode.OK, _oService.Send("GET", "$system", null, out string xml, setup: r => r.Accept = "application/xml"));
            Assert.StartsWith("application/xml", xml);
            Assert.Contains("$schemas(ResourceList)?format=xsl", xml);
            Assert.Contains("/sdata/$system/registry/endpoints</url>", xml);

            // A browser user agent with no Accept set gets HTML with absolute links on the
            // fixture's port.
            Assert.Equal(HttpStatusCode.OK, _oService.Send("GET", "$system", null, out string html, setup: r => r.UserAgent = "Mozilla/5.0 Firefox/115.0"));
            Assert.StartsWith("text/html", html);
            Assert.Contains("<a href=\"http://localhost:" + _oService.Port + "/sdata/$system/adapters\">", html);
        }

        [Fact]
        public void AdaptersAreInstalledListedAndUninstalled()
        {
            Type type = typeof(LibraryAdapter);
            Assert.Equal(HttpStatusCode.Created, _oService.Send("POST", "$system/adapters", ServiceFixture.AdapterXml(type), out _));
            // Requests the Atom feed of installed adapters; the status code is not checked, only
            // the body.
            _oService.Send("GET", "$system/adapters", null, out string feed, setup: r => r.Accept = "application/atom+xml");
            Assert.Contains("<type>" + type.FullName + "</type>", feed);

            // Uninstall sends the same XML, but with the assembly's full display name in place of
            // its short name.
            Assert.Equal(HttpStatusCode.OK, _oService.Send("DELETE", "$system/adapters", ServiceFixture.AdapterXml(type, type.Assembly.FullName), out _));
            _oService.Send("GET", "$system/adapters", null, out feed, setup: r => r.Accept = "application/atom+xml");
            Assert.DoesNotContain(type.FullName, feed);
        }

        [Fact]
        public void ServersAreRegisteredListedAndUnregistered()
        {
            var peer = new Server("http://localhost:1/sdata", new[] { new EndPointDetails { Title = "Books", Url = "library/-/-/books", Verb = RequestVerb.Get } });
            // Registers the peer, with its one endpoint, on this service.
            Assert.Equal(HttpStatusCode.Created, new SDataRequest(Uri("$system", "servers").Uri, peer).Send());
            _oService.Send("GET", "$system/servers", null, out string servers);
            Assert.Contains("http://localhost:1/sdata", servers);

            // Unregisters it, so the shared service's server list is left as it was.
            Assert.Equal(HttpStatusCode.OK, new SDataRequest(Uri("$system", "servers").Uri, peer, RequestVerb.Delete).Send());
            _oService.Send("GET", "$system/servers", null, out servers);
            Assert.DoesNotContain("http://localhost:1/sdata", servers);
        }

        [Fact]
        public void ServerPathsAreRegisteredListedAndUnregistered()
        {
            var paths = new ServerPathFeed();
            paths.Entries.Add(new ServerPath { Url = "http://localhost:2/sdata", Title = "peer" });
            // A ServerPathFeed can carry several entries; here it carries one path.
            Assert.Equal(HttpStatusCode.Created, new SDataRequest(Uri("$system", "serverpaths").Uri, paths).Send());
            _oService.Send("GET", "$system/serverpaths", null, out string listed);
            Assert.Contains("http://localhost:2/sdata", listed);

            Assert.Equal(HttpStatusCode.OK, new SDataRequest(Uri("$system", "serverpaths").Uri, paths, RequestVerb.Delete).Send());
            _oService.Send("GET", "$system/serverpaths", null, out listed);
            Assert.DoesNotContain("http://localhost:2/sdata", listed);
        }

        /// <summary>
        /// A second service (B) on its own port and settings folder, registered with this one (A)
        /// through A's $system/serverpaths: each lists the other; B stopped leaves A's list, and B
        /// started again still lists A.
        /// </summary>
        [Fact]
        public void PeersRegisterThroughServerPathsAndKeepTheirListAcrossARestart()
        {
            string run = ServiceFixture.NewRun();
            int port = ServiceFixture.FreePort();
            // Only the port and settings folder are set, so this second process uses defaults for
            // every other setting.
            var settings = new Dictionary<string, string> { { "Port", port.ToString() }, { "SettingsFolder", Path.Combine(run, "settings") } };
            string a = "http://localhost:" + _oService.Port + "/sdata", b = "http://localhost:" + port + "/sdata";
            // Send passes absolute URLs through unchanged, so one helper reads the server list of
            // either A or B.
            Func<string, string> servers = url => { _oService.Send("GET", url + "/$system/servers", null, out string feed); return feed; };
            Func<Process> start = () =>
            {
                Process service = ServiceFixture.Start(run, settings, new StringBuilder());
                // Waits up to 30 seconds for B's port to accept connections before the test
                // continues.
                Assert.True(SpinWait.SpinUntil(() => ServiceFixture.Connects(port), 30000));
                return service;
            };
            Process peer = start();
            try
            {
                var paths = new ServerPathFeed();
                paths.Entries.Add(new ServerPath { Url = b, Title = "B" });
                Assert.Equal(HttpStatusCode.Created, new SDataRequest(Uri("$system", "serverpaths").Uri, paths).Send());
                // Registration spreads in both directions, so the test retries for up to 10
                // seconds until A lists B and B lists A.
                Assert.True(SpinWait.SpinUntil(() => servers(a).Contains(b) && servers(b).Contains(a), 10000));

                ServiceFixture.Stop(peer);
                // Checked right after Stop returns, so A must drop B by the time B has handled
                // SIGTERM and exited.
                Assert.DoesNotContain(b, servers(a));
                // Restarted on the same run folder and settings folder, so whatever B saved before
                // stopping is what it reads back.
                peer = start();
                Assert.Contains(a, servers(b));
            }
            finally
            {
                // Stops whichever B process is current, the first one or the restarted one, even
                // when an assertion failed.
                ServiceFixture.Stop(peer);
                Directory.Delete(run, true);
            }
        }

        /// <summary>The configuration tool's calls: the filtered registry feed, then disable and enable, kept in the endpoints file.</summary>
        [Fact]
        public void RegistryEndPointsAreFilteredDisabledAndEnabled()
        {
            const string Crm = "endPointType eq 'application' and applicationName eq 'crm'";
            Func<string, HttpStatusCode> put = method =>
            {
                SDataUri uri = Uri("$system", "registry", "endpoints");
                uri.ServiceMethod = method;
                uri.Where = Crm;
                // Sends PUT on the filtered endpoints URL with the service method name appended,
                // for example disable.
                return new SDataRequest(uri.Uri, RequestVerb.Update).Send();
            };
            Func<bool> crm = () =>
            {
                SDataUri uri = Uri("$system", "registry", "endpoints");
                uri.Where = Crm;
                EndPointFeed feed = new EndPointFeed();
                Assert.Equal(HttpStatusCode.OK, new SDataRequest(uri.Uri).RequestFeed(feed));
                // Assert.Single fails unless the crm filter matches exactly one endpoint.
                return ((EndPointEntry)Assert.Single(feed.Entries)).IsBrowsable;
            };
            Func<bool[]> saved = () =>
            {
                using (var file = new GZipStream(File.OpenRead(Path.Combine(_oService.Settings["SettingsFolder"], "Sage.SData.EndPoints")), CompressionMode.Decompress))
                    return XDocument.Load(file).Descendants().Where(e => e.Name.LocalName == "isBrowsable").Select(e => (bool)e).ToArray();
            };
            _oService.Send("GET", "$system/registry/endpoints", null, out string all);
            Assert.Contains("<applicationName>crm</applicationName>", all);

            Assert.Equal(HttpStatusCode.OK, put("disable"));
            Assert.False(crm());
            // After disable, no stored endpoint may still be browsable, which shows the change was
            // written to disk and not only kept in memory.
            Assert.DoesNotContain(true, saved());
            // Ending with enable leaves the crm endpoint browsable for the other tests that use
            // the shared service.
            Assert.Equal(HttpStatusCode.OK, put("enable"));
            Assert.True(crm());
            Assert.DoesNotContain(false, saved());
        }

        [Fact]
        public void UnknownPathIsNotFoundWithADiagnosisAndUnknownVerbIsNotImplemented()
        {
            Assert.Equal(HttpStatusCode.NotFound, _oService.Send("GET", "$system/nothing", null, out string diagnosis));
            // The 404 body names the SData error code.
            Assert.Contains("<sdataCode>AdapterNotFound</sdataCode>", diagnosis);
            // PATCH is a verb the service does not handle, and it answers 501 instead of 405.
            Assert.Equal(HttpStatusCode.NotImplemented, _oService.Send("PATCH", "$system", "", out _));
        }

        [Fact]
        public void AdapterAsksForDigestCredentials()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, _oService.Send("GET", "crm/contacts/-/contacts", null, out string challenge));
            // Over plain HTTP the challenge is Digest; the header is in the second line of Send's
            // result string.
            Assert.Contains("Digest realm=\"sdata\"", challenge);
            Assert.Contains("qop=\"auth\"", challenge);
            // HttpWebRequest answers the Digest challenge with these credentials by itself, so one
            // call covers both round trips.
            Assert.Equal(HttpStatusCode.OK, _oService.Send("GET", "crm/contacts/-/contacts", null, out string contacts, setup: r => r.Credentials = new NetworkCredential("manager", _strPassword)));
            Assert.Contains("Ada Lovelace", contacts);
            // A wrong password gets 401 again instead of the contacts.
            Assert.Equal(HttpStatusCode.Unauthorized, _oService.Send("GET", "crm/contacts/-/contacts", null, out _, setup: r => r.Credentials = new NetworkCredential("manager", "wrong")));
        }

        [Fact]
        public void HttpsServesWithTheConfiguredCertificateAndSignsInByBasicOrQuery()
        {
            // An absolute https URL is not given the HTTP prefix by Send, so this request goes to
            // the SSL port.
            string https = "https://localhost:" + _oService.SSLPort + "/sdata/";
            Assert.Equal(HttpStatusCode.OK, _oService.Send("GET", https + "$system", null, out string list, setup: r => r.Accept = "application/xml"));
            // Links in the resource list use the scheme and port the request came in on.
            Assert.Contains("https://localhost:" + _oService.SSLPort + "/sdata/$system/adapters", list);

            Assert.Equal(HttpStatusCode.Unauthorized, _oService.Send("GET", https + "crm/contacts/-/contacts", null, out string challenge));
            // Over HTTPS the same adapter challenges with Basic instead of Digest.
            Assert.Contains("Basic realm=\"sdata\"", challenge);
            Assert.Equal(HttpStatusCode.OK, _oService.Send("GET", https + "crm/contacts/-/contacts", null, out _, setup: r => r.Credentials = new NetworkCredential("manager", _strPassword)));
            // Credentials in the query string are accepted with no Authorization header.
            Assert.Equal(HttpStatusCode.OK, _oService.Send("GET", https + "crm/contacts/-/contacts?username=manager&password=" + _strPassword, null, out _));
        }
    }

    /// <summary>The checks OnStart makes on the configuration: the service does not start and says why.</summary>
    [Collection("service")]
    public class ServiceStartTests
    {
        private readonly ServiceFixture _oService;

        public ServiceStartTests(ServiceFixture service)
        {
            _oService = service;
        }

        [Theory]
        [InlineData("EnableStandardPort", "False", "EnableSSLPort", "False", "Neither the HTTP port nor the HTTPS port is enabled")]
        [InlineData("SSLPort", null, "Port", null, "set to the same port")]
        [InlineData("CertificateLookupValue", "CN=nobody", "CertificateLookupType", "Subject", "could not be found")]
        public void StartFailsOnABadConfiguration(string name1, string value1, string name2, string value2, string error)
        {
            string run = ServiceFixture.NewRun();
            // Copies the fixture's working settings, including its certificate lookup, and gives
            // this process its own settings folder.
            var settings = new Dictionary<string, string>(_oService.Settings) { ["SettingsFolder"] = Path.Combine(run, "settings") };
            // A null value stands for the fixture's HTTP port. In the second case, SSLPort and
            // Port both become that port, which triggers the same-port check.
            settings[name1] = value1 ?? _oService.Port.ToString();
            settings[name2] = value2 ?? _oService.Port.ToString();
            var errors = new StringBuilder();
            using (var service = ServiceFixture.Start(run, settings, errors))
            {
                // The process must exit by itself within 30 seconds with exit code 1.
                Assert.True(service.WaitForExit(30000));
                Assert.Equal(1, service.ExitCode);
            }
            // The run folder is deleted before the message check, so a wrong message does not
            // leave the folder behind.
            Directory.Delete(run, true);
            // The expected text is looked for in the captured stderr, where Trace output goes.
            Assert.Contains(error, errors.ToString());
        }
    }
}
