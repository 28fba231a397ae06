using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IntegrateService.Tests
{
    [Collection("Service")]
    public class DiscoveryTests
    {
        private readonly ServiceFixture _service;

        public DiscoveryTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void AnnouncementsRegisterOneToolPerTypeAndAddressForKnownSitesOnly()
        {
            const string lab = "{\"type\":\"lab\",\"port\":9100,\"sites\":[\"default\",\"other\"]}";
            Net.Announce("not json");
            Net.Announce(lab);
            Assert.True(Net.Until(() => _service.Tools().Any(t => t.Type == "lab")));
            Net.Announce(lab);
            Net.Announce("{\"type\":\"xray\",\"port\":9101,\"sites\":[\"other\"]}");
            Thread.Sleep(500);

            var tool = Assert.Single(_service.Tools(), t => t.Type == "lab");
            Assert.Equal("127.0.0.1", tool.Ip);
            Assert.Equal("9100", tool.Port);
            Assert.Equal(new[] { "default" }, tool.Sites.Select(site => site.SiteId));
            Assert.False(tool.ConfigStatus);
            Assert.DoesNotContain(_service.Tools(), t => t.Type == "xray");
            Assert.NotNull(_service.Cloud.WaitFor(body =>
                body.Contains("{\"integration_type\":\"lab\",\"ip\":\"127.0.0.1\",\"port\":\"9100\"}")));
        }

        [Fact]
        public void TheServiceBroadcastsItsNamePortAndSites()
        {
            using (var listener = new UdpClient(31333))
            {
                listener.Client.ReceiveTimeout = 8000;
                var sender = new IPEndPoint(IPAddress.Any, 0);
                var message = JObject.Parse(Encoding.ASCII.GetString(listener.Receive(ref sender)));

                Assert.Equal("Integration-Service", (string)message["type"]);
                Assert.Equal(ServiceFixture.Port, (int)message["port"]);
                Assert.Equal(new[] { "default" }, message["sites"].ToObject<string[]>());
            }
        }
    }
}
