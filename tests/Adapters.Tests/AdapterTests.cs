/*
 * Drives a running integration server over HTTP through the shared ServiceFixture, which has
 * installed the library, contacts and lending adapters before any test runs. Each test sends
 * requests with Send and checks status codes and substrings of the reply bodies. Object-adapter
 * tests use the library and lending paths, and model-adapter tests use the contacts path with the
 * Manager credentials. Records posted by one test stay on the server for the others, so tests that
 * add records use their own identifiers (a2, b2, b3, c2, c3, p2).
 */
using System;
using System.Net;
using System.Threading;
using Examples.Adapters.Library;
using Sage.Integration.Adapter.Model;
using Sage.Integration.Messaging.Model;
using Xunit;

namespace Adapters.Tests
{
    /// <summary>
    /// IClassFixture hands every test in the class the same ServiceFixture instance, so the server
    /// starts once and its data carries from test to test.
    /// </summary>
    public class AdapterTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Relative prefix for the model-adapter paths; Send puts it after the server's /sdata/
        /// base.
        /// </summary>
        private const string Contacts = "crm/contacts/-/";
        private readonly ServiceFixture _oService;

        public AdapterTests(ServiceFixture service)
        {
            _oService = service;
        }

        /// <summary>
        /// Wraps a payload in the Atom entry with an sdata:payload element that POST and PUT take
        /// here; the self link is written only when self is given, as the model adapter's PUT test
        /// does with the entry's own URL.
        /// </summary>
        private static string Entry(string payload, string self = null)
        {
            return "<entry xmlns=\"http://www.w3.org/2005/Atom\" xmlns:sdata=\"http://schemas.sage.com/sdata/2008/1\">"
                + (self == null ? "" : "<link rel=\"self\" href=\"" + self + "\" />")
                + "<sdata:payload>" + payload + "</sdata:payload></entry>";
        }

        [Fact]
        public void UninstalledAdapterLeavesRegistryAndPath()
        {
            // includeContent=false still lists the end point URLs, both the application's base and
            // its $endPoints.
            string registry = _oService.Send("GET", "$system/registry/endpoints?includeContent=false").Body;
            Assert.Contains("/sdata/library</url>", registry);
            Assert.Contains("/sdata/library/$endPoints</url>", registry);
            // Filtering the registry to WebSite end points must show the library application but
            // none of its resource operations.
            string sites = _oService.Send("GET", "$system/registry/endpoints?where=endPointType eq 'WebSite'").Body;
            Assert.Contains("<endPointType>WebSite</endPointType>", sites);
            Assert.Contains("<applicationName>library</applicationName>", sites);
            Assert.DoesNotContain("<endPointType>ResourceOperation</endPointType>", sites);
            // The finally block reinstalls the adapter even when an assertion fails, because the
            // fixture is shared and the other tests need the library paths.
            try
            {
                // DELETE with the same adapter XML used to install it removes the adapter; the
                // next two requests show its registry entries and its route are gone.
                Assert.Equal(HttpStatusCode.OK, _oService.Send("DELETE", "$system/adapters", ServiceFixture.AdapterXml(typeof(LibraryAdapter)), "application/xml").Status);
                Assert.DoesNotContain("/sdata/library", _oService.Send("GET", "$system/registry/endpoints?includeContent=false").Body);
                Assert.Equal(HttpStatusCode.NotFound, _oService.Send("GET", "library/catalog/Authors").Status);
            }
            finally
            {
                // Install also re-enables the end points, since a freshly installed adapter starts
                // disabled.
                _oService.Install(typeof(LibraryAdapter));
            }
        }

        [Fact]
        public void ObjectAdapterServesFeedEntryHtmlAndSchema()
        {
            Assert.Contains("<Name>Mary Shelley</Name>", _oService.Send("GET", "library/catalog/Authors").Body);
            // format=html yields an HTML table instead of an Atom entry, so the body has the title
            // cell and no entry element.
            Reply html = _oService.Send("GET", "library/catalog/Books('b1')?format=html");
            Assert.Contains("<td>Frankenstein</td>", html.Body);
            Assert.DoesNotContain("<entry", html.Body);
            // $schema answers for a collection and for a single entry, each naming its element
            // type.
            Assert.Contains("name=\"Author\"", _oService.Send("GET", "library/catalog/Authors/$schema").Body);
            Assert.Contains("name=\"Book\"", _oService.Send("GET", "library/catalog/Books('b1')/$schema").Body);
        }

        [Fact]
        public void ObjectAdapterPostsPutsAndDeletesThroughReflection()
        {
            // xmlns="" takes the Author element out of the Atom default namespace that the
            // enclosing entry would otherwise give it.
            Reply posted = _oService.Send("POST", "library/catalog/Authors", Entry("<Author xmlns=\"\"><Id>a2</Id><Name>Jane Austen</Name></Author>"));
            Assert.Equal(HttpStatusCode.Created, posted.Status);
            Reply put = _oService.Send("PUT", "library/catalog/Authors('a2')", Entry("<Author xmlns=\"\"><Id>a2</Id><Name>J. Austen</Name></Author>"));
            Assert.Contains("<Name>J. Austen</Name>", put.Body);
            // The object adapter answers 204 NoContent on DELETE, whereas the model adapter
            // answers 200 OK.
            Assert.Equal(HttpStatusCode.NoContent, _oService.Send("DELETE", "library/catalog/Authors('a2')").Status);
            Assert.Equal(HttpStatusCode.NotFound, _oService.Send("GET", "library/catalog/Authors('a2')").Status);
        }

        [Fact]
        public void ObjectAdapterChangesThroughCollectionOperations()
        {
            Assert.Equal(HttpStatusCode.Created, _oService.Send("POST", "library/catalog/Books",
                Entry("<Book xmlns=\"\"><Id>b2</Id><Title>Emma</Title><Year>1815</Year></Book>")).Status);
            Assert.Contains("<Year>1816</Year>", _oService.Send("PUT", "library/catalog/Books('b2')",
                Entry("<Book xmlns=\"\"><Id>b2</Id><Title>Emma</Title><Year>1816</Year></Book>")).Body);
            Assert.Equal(HttpStatusCode.NoContent, _oService.Send("DELETE", "library/catalog/Books('b2')").Status);
            // The Copy operation on the Books collection is called through $service with query
            // arguments; it returns the new entry b3, and the GET that follows shows b1's title
            // was copied.
            Assert.Contains("<Id>b3</Id>", _oService.Send("POST", "library/catalog/Books/$service/Copy?id=b1&newId=b3").Body);
            Assert.Contains("<Title>Frankenstein</Title>", _oService.Send("GET", "library/catalog/Books('b3')").Body);
        }

        [Fact]
        public void ObjectAdapterServesANonPublicTypeWithANumberIdentifier()
        {
            // Loan is internal and keyed by an int, yet its entry id carries the number 7 as a
            // quoted key.
            Assert.Contains("/sdata/lending/loans('7')</id>", _oService.Send("GET", "lending/loans").Body);
        }

        [Fact]
        public void ObjectAdapterServiceMethodTakesAndReturnsANumber()
        {
            // Renew(14) adds 14 to Days of every item in Renewals and returns their count; the
            // POST answers Created and the following GET shows the new Days.
            Assert.Equal(HttpStatusCode.Created, _oService.Send("POST", "lending/renewals/$service/Renew?days=14").Status);
            Assert.Contains("<Days>14</Days>", _oService.Send("GET", "lending/renewals").Body);
        }

        [Fact]
        public void ObjectAdapterResourceWhoseBuildFailedIsBuiltWholeOnTheNextRequest()
        {
            // LendingAdapter throws on the first schema request for overdue and sets its flag, so
            // the first GET fails with 500 and the second builds the resource in full.
            Assert.Equal(HttpStatusCode.InternalServerError, _oService.Send("GET", "lending/overdue").Status);
            Assert.Contains("<Number>8</Number>", _oService.Send("GET", "lending/overdue").Body);
        }

        [Fact]
        public void ModelAdapterServesFeedEntryRelationshipAndSchema()
        {
            // Every contacts request passes the Manager credentials.
            Assert.Contains("<name>Analytical Engines</name>", _oService.Send("GET", Contacts + "companies", credentials: ServiceFixture.Manager).Body);
            Assert.Contains("<td>Ada Lovelace</td>", _oService.Send("GET", Contacts + "contacts('p1')?format=html", credentials: ServiceFixture.Manager).Body);
            // format=xml gives plain XML with label elements instead of an Atom entry.
            Reply xml = _oService.Send("GET", Contacts + "companies('c1')?format=xml", credentials: ServiceFixture.Manager);
            Assert.Contains("<label label=\"name\" item=\"2\">Analytical Engines</label>", xml.Body);
            Assert.DoesNotContain("<entry", xml.Body);
            // Following the Contacts relationship from company c1 lists its related contact.
            Assert.Contains("<name>Ada Lovelace</name>", _oService.Send("GET", Contacts + "companies('c1')/Contacts", credentials: ServiceFixture.Manager).Body);
            Assert.Contains("sme:pluralName=\"companies\"", _oService.Send("GET", Contacts + "companies/$schema", credentials: ServiceFixture.Manager).Body);
        }

        [Fact]
        public void ModelAdapterPostsPutsAndDeletes()
        {
            string company = "<company xmlns=\"http://example.org/contacts\"><id>c2</id><name>{0}</name></company>";
            Reply posted = _oService.Send("POST", Contacts + "companies", Entry(string.Format(company, "Difference Engines")), credentials: ServiceFixture.Manager);
            Assert.Equal(HttpStatusCode.Created, posted.Status);
            // An absolute URL built from the server's port serves both as the request target and
            // as the entry's self link; Send leaves paths starting with "http" unchanged.
            string self = "http://localhost:" + _oService.Server.Port + "/sdata/" + Contacts + "companies('c2')";
            Assert.Contains("<name>Difference Engines Ltd</name>", _oService.Send("PUT", self, Entry(string.Format(company, "Difference Engines Ltd"), self), credentials: ServiceFixture.Manager).Body);
            Assert.Equal(HttpStatusCode.OK, _oService.Send("DELETE", self, credentials: ServiceFixture.Manager).Status);
            Assert.Equal(HttpStatusCode.NotFound, _oService.Send("GET", self, credentials: ServiceFixture.Manager).Status);
        }

        [Fact]
        public void ModelAdapterCollectionAnswersOnlyWhatTheWhereMatches()
        {
            // A company name of its own lets the where filter match just this record, and the
            // earlier seeded company must be absent from the result.
            string company = "<company xmlns=\"http://example.org/contacts\"><id>c3</id><name>Babbage and Sons</name></company>";
            Assert.Equal(HttpStatusCode.Created, _oService.Send("POST", Contacts + "companies", Entry(company), credentials: ServiceFixture.Manager).Status);
            string found = _oService.Send("GET", Contacts + "companies?where=name eq 'Babbage and Sons'", credentials: ServiceFixture.Manager).Body;
            Assert.Contains("<name>Babbage and Sons</name>", found);
            Assert.DoesNotContain("Analytical Engines", found);
        }

        /// <summary>
        /// Requires an initial 202 Accepted, then re-reads the Location URL every 100 ms for up to
        /// 20 tries (about 2 seconds) while the status stays Accepted; it returns the last reply,
        /// which can still be Accepted if time runs out.
        /// </summary>
        private Reply Poll(Reply accepted)
        {
            Assert.Equal(HttpStatusCode.Accepted, accepted.Status);
            Reply reply = accepted;
            for (int i = 0; i < 20 && reply.Status == HttpStatusCode.Accepted; i++)
            {
                Thread.Sleep(100);
                reply = _oService.Send("GET", accepted.Location, credentials: ServiceFixture.Manager);
            }
            return reply;
        }

        [Fact]
        public void ModelAdapterSyncsAsTrackedWorkers()
        {
            string feed = "<feed xmlns=\"http://www.w3.org/2005/Atom\" xmlns:sdata=\"http://schemas.sage.com/sdata/2008/1\"><entry><sdata:payload>"
                + "<contact xmlns=\"http://example.org/contacts\"><id>p2</id><name>Charles Babbage</name></contact></sdata:payload></entry></feed>";
            // The sync target run takes the feed under tracking id t2; the finished tracking reply
            // reports progress 100.
            Reply target = Poll(_oService.Send("POST", Contacts + "contacts/$syncTarget?trackingID=t2", feed, credentials: ServiceFixture.Manager));
            Assert.Contains("<progress>100</progress>", target.Body);
            // The sync source run sends no body, and its finished reply holds the contact the
            // target run wrote.
            Reply source = Poll(_oService.Send("POST", Contacts + "contacts/$syncSource?trackingID=t1", credentials: ServiceFixture.Manager));
            Assert.Equal(HttpStatusCode.OK, source.Status);
            Assert.Contains("<name>Charles Babbage</name>", source.Body);
        }

        [Fact]
        public void ServiceNobodyRegisteredIsNotFound()
        {
            // The server hands out its messaging service, and that service answers null for
            // IAdapter because no such service was registered with it.
            IMessagingService messaging = (IMessagingService)_oService.Server.GetService(typeof(IMessagingService));
            Assert.Null(messaging.GetService(typeof(IAdapter)));
        }
    }
}
