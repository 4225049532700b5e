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
        public const string Contacts = "crm/contacts/-/";
        private readonly IntegrationServer _oIntegration;
        private readonly Sage.Common.Web.Server.Server _oWeb;

        public ServiceFixture()
        {
            _oIntegration = new IntegrationServer();
            _oIntegration.Start(null);
            _oWeb = new Sage.Common.Web.Server.Server(IPAddress.Loopback, _oIntegration.Port, _oIntegration.Server,
                AppDomain.CurrentDomain.BaseDirectory, typeof(Sage.SData.Service.Host), _oIntegration.GetService(typeof(IMessagingService)));
            _oWeb.Start();
            Install(typeof(Examples.Adapters.Library.LibraryAdapter));
            Install(typeof(Examples.Adapters.Contacts.ContactsAdapter));
        }

        public static string AdapterXml(Type type)
        {
            return "<adapter xmlns=\"http://schemas.sage.com/sage.integration/2008\"><assembly>" + type.Assembly.FullName
                + "</assembly><type>" + type.FullName + "</type><path>" + type.Assembly.Location + "</path></adapter>";
        }

        public void Install(Type type)
        {
            Assert.Equal(HttpStatusCode.Created, Send("POST", "$system/adapters", AdapterXml(type), "application/xml", out _));
            Assert.Equal(HttpStatusCode.OK, Send("PUT", "$system/registry/endpoints/$service/enable", null, null, out _));
        }

        public HttpStatusCode Send(string verb, string path, string body, string contentType, out string response, ICredentials credentials = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:" + _oIntegration.Port + "/sdata/" + path);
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
            {
                response = reader.ReadToEnd();
                return answer.StatusCode;
            }
        }

        public void Dispose()
        {
            _oWeb.Stop();
            _oIntegration.Stop();
        }
    }
}
