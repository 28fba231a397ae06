using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IntegrateService.Tests
{
    [Collection("Service")]
    public class LocalRequestTests
    {
        private readonly ServiceFixture _service;

        public LocalRequestTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void EachToolIsAskedAndTheirRepliesAreMergedUnderTheRequestType()
        {
            // Ids 5 and 6 belong to different tools; each tool is asked and both replies land
            // under "doctors".
            var answer = JObject.Parse(Net.Request(ServiceFixture.Port, Net.LocalRequest(
                ServiceFixture.PmsIntegration + "," + ServiceFixture.RisIntegration,
                "{\"type\":\"doctors\",\"integration_id\":[\"5\",\"6\"]}")));

            Assert.Equal(new[] { "pms", "ris" }, answer["doctors"].Select(item => (string)item["tool"]).OrderBy(t => t));
            // The pms tool is sent only its own integration, but the request keeps the full id
            // list.
            var sent = JObject.Parse(_service.Pms.Requests().Last());
            Assert.Equal("5", (string)sent["integrations"].Single()["id"]);
            Assert.Equal(new[] { "5", "6" }, sent["request"].Single()["integration_id"].ToObject<string[]>());
        }

        [Fact]
        public void AnIdWithNoToolAnswersCode4AndADownToolLeavesTheOtherToolsItems()
        {
            // No tool of type "none" is discovered, so the item for id 99 is error code 4.
            var noTool = JObject.Parse(Net.Request(ServiceFixture.Port, Net.LocalRequest(
                "{\"id\":\"99\",\"name\":\"default\",\"type\":\"none\"}",
                "{\"type\":\"doctors\",\"integration_id\":[\"99\"]}")));
            Assert.Equal(4, (int)noTool["doctors"].Single()["error"]["code"]);

            _service.Discover("lis", 47103);
            Assert.Contains(_service.Tools(), t => t.Type == "lis");
            var toolDown = JObject.Parse(Net.Request(ServiceFixture.Port, Net.LocalRequest(
                ServiceFixture.PmsIntegration + ",{\"id\":\"7\",\"name\":\"default\",\"type\":\"lis\"}",
                "{\"type\":\"doctors\",\"integration_id\":[\"5\",\"7\"]}")));
            // The pms item survives as an object while the lis item becomes the text "Could not
            // form error object".
            Assert.Contains(toolDown["doctors"], item => item.Type == JTokenType.Object && (string)item["tool"] == "pms");
            Assert.Contains("Could not form error object", toolDown["doctors"].Select(item => item.ToString()));
        }

        [Fact]
        public void AReplyInSegmentsIsReadWholeNoReplyAnswersCode3AndAClientThatLeavesStopsNothing()
        {
            // The test itself acts as the "slow" tool on this port.
            var tool = new TcpListener(IPAddress.Loopback, 47104);
            tool.Start();
            try
            {
                _service.Discover("slow", 47104);
                var request = Net.LocalRequest("{\"id\":\"8\",\"name\":\"default\",\"type\":\"slow\"}",
                    "{\"type\":\"doctors\",\"integration_id\":[\"8\"]}");
                // Reads the service's request before replying, in one Receive of up to 64 KiB.
                Socket Accept()
                {
                    var socket = tool.AcceptSocket();
                    socket.Receive(new byte[65536]);
                    return socket;
                }

                var segmented = Task.Run(() => Net.Request(ServiceFixture.Port, request));
                using (var socket = Accept())
                {
                    // The reply comes in two sends 200 ms apart, and the service must read until
                    // the JSON is whole.
                    socket.Send(Encoding.ASCII.GetBytes("[[{\"part\":1}"));
                    Thread.Sleep(200);
                    socket.Send(Encoding.ASCII.GetBytes(",{\"part\":2}]]"));
                }
                Assert.Equal(new[] { 1, 2 }, JObject.Parse(segmented.Result)["doctors"].Select(item => (int)item["part"]));

                var noReply = Task.Run(() => Net.Request(ServiceFixture.Port, request));
                // Closing without a reply yields error code 3.
                Accept().Close();
                Assert.Equal(3, (int)JObject.Parse(noReply.Result)["doctors"].Single()["code"]);

                // The client resets the connection while the tool is asked, so the answer cannot be sent.
                using (var client = new TcpClient("127.0.0.1", ServiceFixture.Port) { LingerState = new LingerOption(true, 0) })
                {
                    var bytes = Encoding.ASCII.GetBytes(request);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    // Accepting first ensures the service is mid-request when the client leaves.
                    var asked = Accept();
                    client.Close();
                    asked.Close();
                }
                // Gives the abandoned request time to finish before checking that the service
                // still answers.
                Thread.Sleep(500);
                var after = JObject.Parse(Net.Request(ServiceFixture.Port, Net.LocalRequest(
                    ServiceFixture.PmsIntegration, "{\"type\":\"doctors\",\"integration_id\":[\"5\"]}")));
                Assert.Equal("pms", (string)after["doctors"].Single()["tool"]);
            }
            finally
            {
                // Frees port 47104 even when an assertion fails.
                tool.Stop();
            }
        }
    }
}
