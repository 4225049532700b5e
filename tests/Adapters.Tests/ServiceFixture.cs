using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using Sage.Integration.ObjectAdapter;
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
            Install(typeof(LendingAdapter));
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

    /// <summary>
    /// An object adapter whose loans are of a non-public type with a number for identifier, whose
    /// overdue loans' schema fails to load the first time it is asked for, and whose renewals
    /// have a service method that takes and returns a number.
    /// </summary>
    [RequestPath("lending")]
    public class LendingAdapter : Sage.Integration.ObjectAdapter.ObjectAdapter
    {
        private bool _bSchemaFailed;

        public LendingAdapter()
        {
            AddRootInstance("loans", new List<Loan> { new Loan { Number = 7 } });
            AddRootInstance("overdue", new List<Overdue> { new Overdue { Number = 8 } });
            AddRootInstance("renewals", new Renewals { new Overdue { Number = 9 } });
        }

        protected override XmlSchemaSet OnGetSchema(IRequestContext context, ref XmlQualifiedName name)
        {
            if (name.Name == "overdue" && !_bSchemaFailed)
            {
                _bSchemaFailed = true;
                throw new IOException("The schema store is not ready.");
            }
            return base.OnGetSchema(context, ref name);
        }
    }

    internal class Loan
    {
        [ObjectIdentifier]
        public int Number { get; set; }
    }

    public class Overdue
    {
        [ObjectIdentifier]
        public int Number { get; set; }

        public int Days { get; set; }
    }

    public class Renewals : List<Overdue>
    {
        public int Renew(int days)
        {
            ForEach(overdue => overdue.Days += days);
            return Count;
        }
    }

    public class Reply
    {
        public HttpStatusCode Status;
        public string Body;
        public string Location;
    }
}
