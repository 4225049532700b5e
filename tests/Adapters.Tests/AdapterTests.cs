using System.Net;
using Xunit;

namespace Adapters.Tests
{
    public class AdapterTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _oService;

        public AdapterTests(ServiceFixture service)
        {
            _oService = service;
        }

        [Fact]
        public void InstalledAdaptersShowInTheRegistry()
        {
            Assert.Equal(HttpStatusCode.OK, _oService.Send("GET", "$system/registry/endpoints", null, null, out string feed));
            Assert.Contains("/sdata/library", feed);
            Assert.Contains("/sdata/crm/contacts", feed);
        }
    }
}
