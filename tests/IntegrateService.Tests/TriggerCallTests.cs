using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IntegrateService.Tests
{
    [Collection("Service")]
    public class TriggerCallTests
    {
        private const int EnlightenPort = 30300;
        private const string EnlightenGroup = "239.255.30.30";

        /// <summary>
        /// Taking the fixture makes xUnit start the shared service before any call.
        /// </summary>
        public TriggerCallTests(ServiceFixture service)
        {
        }

        /// <summary>
        /// Every call uses a pms integration, and the answer comes back under "triggerCall".
        /// </summary>
        private static JToken Call(string integrationId, string fields)
        {
            var answer = JObject.Parse(Net.Request(ServiceFixture.Port, Net.LocalRequest(
                $"{{\"id\":\"{integrationId}\",\"name\":\"default\",\"type\":\"pms\"}}",
                $"{{\"type\":\"triggercall\",\"integration_id\":[\"{integrationId}\"],{fields}," +
                "\"who\":\"Ann Lee\",\"whofor\":\"Dr Gray\",\"location\":\"Room 2\",\"corona_id\":\"7\",\"request_id\":\"r-1\"}")));
            return answer["triggerCall"];
        }

        private static XElement Receive(UdpClient player)
        {
            var sender = new IPEndPoint(IPAddress.Any, 0);
            return XElement.Parse(Encoding.UTF8.GetString(player.Receive(ref sender)));
        }

        private static UdpClient Player()
        {
            // Binding the Enlighten port and joining the group lets one client receive both
            // directed and multicast sends. The 5 s timeout makes a missing packet throw instead
            // of hang.
            var player = new UdpClient(EnlightenPort);
            player.JoinMulticastGroup(IPAddress.Parse(EnlightenGroup));
            player.Client.ReceiveTimeout = 5000;
            return player;
        }

        [Fact]
        public void ADirectedCallSendsTheXmlToEachPlayerAndAnswersStatusTrue()
        {
            using (var player = Player())
            {
                var answer = Call("5", "\"call_type\":\"enl\",\"multicast\":false,\"player_ips\":[\"127.0.0.1\"]");

                // The answer holds true plus the echoed request_id.
                Assert.Contains(answer, item => item.Type == JTokenType.Boolean && (bool)item);
                Assert.Contains(answer, item => (string)item == "r-1");
                var xml = Receive(player);
                Assert.Equal("127.0.0.1", xml.Element("player").Value);
                Assert.Equal(new[] { "Ann Lee", "Dr Gray", "Room 2" },
                    new[] { "who", "whofor", "location" }.Select(name => xml.Element(name).Value));
                Assert.NotEmpty(xml.Element("pattern").Value);
            }
        }

        [Fact]
        public void MulticastMissingCallTypeAndAnIdWithNoToolAreAnswered()
        {
            using (var player = Player())
            {
                Assert.Contains(Call("5", "\"call_type\":\"enl\",\"multicast\":true"), item => item.Type == JTokenType.Boolean);
                var multicast = Receive(player);
                // A multicast call leaves the player element empty.
                Assert.Equal("", multicast.Element("player").Value);
                Assert.Equal("Ann Lee", multicast.Element("who").Value);

                // Without call_type the answer is error code 2.
                Assert.Equal(2, (int)Call("5", "\"multicast\":false,\"player_ips\":[\"127.0.0.1\"]").Single()["code"]);

                // Id 88 still reaches the player and is answered true.
                var noTool = Call("88", "\"call_type\":\"enl\",\"multicast\":false,\"player_ips\":[\"127.0.0.1\"]");
                Assert.Contains(noTool, item => item.Type == JTokenType.Boolean && (bool)item);
                Assert.Equal("127.0.0.1", Receive(player).Element("player").Value);
            }
        }
    }
}
