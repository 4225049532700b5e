/*
 * Tests the configuration tool: the advanced form's static port check, and the HTTP requests the
 * helper sends to the service. For the helper tests, Serve plays the service on a free loopback
 * port. It writes that port into the tool's Port setting, answers exactly one request, and hands
 * the received request back so the test can assert on method, path and query. The static
 * constructor creates the folder the tool's config file is written to before any test runs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Sage.Common.Syndication;
using Sage.SData.Service.Config;
using Sage.SData.Service.Config.UI;
using Xunit;

namespace ConfigUI.Tests
{
    public class ConfigUITests
    {
        // The tool edits "Sage SData/Sage.SData.Service.exe.config" under the working folder (this bin folder).
        static ConfigUITests()
        {
            Directory.CreateDirectory("Sage SData");
        }

        /// <summary>
        /// Rows: both ports off is an error; two enabled ports that are equal is an error; https
        /// without a certificate is an error; equal ports pass when only one is enabled; https
        /// alone with a certificate passes.
        /// </summary>
        [Theory]
        [InlineData(false, 5493, false, 5494, true, "ErrorMustEnableOnePort")]
        [InlineData(true, 5493, true, 5493, true, "ErrorMustChooseDifferentPorts")]
        [InlineData(true, 5493, true, 5494, false, "ErrorNoCertificateSelected")]
        [InlineData(true, 5493, false, 5493, false, null)]
        [InlineData(false, 5493, true, 5494, true, null)]
        public void AdvancedFormChecksPortsAsTheServiceDoes(bool http, int port, bool https, int sslPort, bool certificate, string error)
        {
            // error holds a resource key, so the expected value is the resource text; a null key
            // means the check must return null.
            string expected = error == null ? null : Sage.SData.Service.Config.UI.Properties.Resources.ResourceManager.GetString(error);
            Assert.Equal(expected, NewAdvancedForm.CheckPorts(http, port, https, sslPort, certificate));
        }

        [Theory]
        [InlineData(true, "enable")]
        [InlineData(false, "disable")]
        public void EnableAdapterPutsTheServiceMethodForTheApplication(bool enabled, string method)
        {
            HttpListenerRequest request = null;
            // An application name with an apostrophe shows quote escaping: the where clause
            // carries it doubled, as O''Brien.
            Serve(r => request = r, null, () =>
                Assert.Equal(HttpStatusCode.OK, SDataControlConfigHelper.EnableAdapter(new EndPointEntry { ApplicationName = "O'Brien" }, enabled)));

            Assert.Equal("PUT", request.HttpMethod);
            Assert.EndsWith("/sdata/$system/registry/endpoints/$service/" + method, request.Url.AbsolutePath);
            Assert.Equal("endPointType eq 'application' and applicationName eq 'O''Brien'", request.QueryString["where"]);
        }

        [Fact]
        public void GetFeedReadsTheWebSitesTheServiceLists()
        {
            // The listener serializes this feed, so GetFeed parses a real Atom response.
            EndPointFeed served = new EndPointFeed();
            served.Entries.Add(new EndPointEntry { Title = "Accounts", Description = "Accounts", ApplicationName = "accounts", EndPointType = EndPointType.WebSite, Url = "http://localhost/sdata/accounts", IsBrowsable = true });
            HttpListenerRequest request = null;
            EndPointFeed feed = null;
            Serve(r => request = r, served, () => feed = SDataControlConfigHelper.GetFeed(EndPointType.WebSite));

            Assert.Equal("GET", request.HttpMethod);
            Assert.Equal("endPointType eq 'WebSite'", request.QueryString["where"]);
            EndPointEntry entry = Assert.IsType<EndPointEntry>(Assert.Single(feed.Entries));
            Assert.Equal("accounts", entry.ApplicationName);
            Assert.True(entry.IsBrowsable);
        }

        // Plays the service on a free loopback port (set as the tool's Port) for one request.
        static void Serve(Action<HttpListenerRequest> received, EndPointFeed feed, Action call)
        {
            // Binding port 0 makes the OS pick a free port; the listener is stopped at once so
            // HttpListener can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            SDataServiceConfig.Instance.SetValue(Setting.Port, port.ToString());

            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://localhost:" + port + "/");
                listener.Start();
                // The background task handles a single GetContext, so only the first request gets
                // an answer.
                Task server = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    received(context.Request);
                    context.Response.ContentType = "application/atom+xml";
                    if (feed != null)
                        new FeedSerializer().SaveToStream(feed, context.Response.OutputStream, null, null);
                    context.Response.Close();
                });
                // call runs on the test thread while the task waits for the request; Wait(10000)
                // bounds the wait and its result is ignored, so if no request arrives, request
                // stays null and the test's asserts fail.
                call();
                server.Wait(10000);
            }
        }
    }
}
