using System;
using System.IO;
using System.Net;
using System.Text;
using Sage.Integration.Messaging.Model;
using Sage.Integration.Server;
using Xunit;

namespace Adapters.Tests
{
    /// <summary>
    /// Starts the service as its OnStart does (integration server, then the web server on the
    /// configured loopback port) and installs the two example adapters through $system/adapters.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public static readonly ICredentials Manager = new NetworkCredential("manager", "example");
        public readonly IntegrationServer Server;
        private readonly Sage.Common.Web.Server.Server _oWeb;

        public ServiceFixture()
        {
            // The server in this process also sends to itself (its registrations): enough
            // connections that the tests' requests never queue behind those.
            ServicePointManager.DefaultConnectionLimit = 16;
            Server = new IntegrationServer();
            Server.Start(null);
            _oWeb = new Sage.Common.Web.Server.Server(IPAddress.Loopback, Server.Port, Server.Server,
                AppDomain.CurrentDomain.BaseDirectory, typeof(Sage.SData.Service.Host), Server.GetService(typeof(IMessagingService)));
            _oWeb.Start();
            Install(typeof(Examples.Adapters.Library.LibraryAdapter));
            Install(typeof(Examples.Adapters.Contacts.ContactsAdapter));
        }

        public static string AdapterXml(Type type)
        {
            return "<adapter xmlns=\"http://schemas.sage.com/sage.integration/2008\"><assembly>" + type.Assembly.FullName
                + "</assembly><type>" + type.FullName + "</type><path>" + type.Assembly.Location + "</path></adapter>";
        }

        /// <summary>
        /// Installs the adapter, then enables its end points (an installed adapter starts disabled).
        /// </summary>
        public void Install(Type type)
        {
            Assert.Equal(HttpStatusCode.Created, Send("POST", "$system/adapters", AdapterXml(type), "application/xml").Status);
            Assert.Equal(HttpStatusCode.OK, Send("PUT", "$system/registry/endpoints/$service/enable").Status);
        }

        public Reply Send(string verb, string path, string body = null, string contentType = "application/atom+xml", ICredentials credentials = null)
        {
            string url = path.StartsWith("http") ? path : "http://localhost:" + Server.Port + "/sdata/" + path;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = verb;
            request.Credentials = credentials;
            if (body != null)
            {
                request.ContentType = contentType;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse answer;
            try { answer = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { answer = (HttpWebResponse)e.Response; }
            using (answer)
            using (StreamReader reader = new StreamReader(answer.GetResponseStream()))
                return new Reply { Status = answer.StatusCode, Body = reader.ReadToEnd(), Location = answer.Headers["Location"] };
        }

        public void Dispose()
        {
            _oWeb.Stop();
            Server.Stop();
        }
    }

    public class Reply
    {
        public HttpStatusCode Status;
        public string Body;
        public string Location;
    }
}
