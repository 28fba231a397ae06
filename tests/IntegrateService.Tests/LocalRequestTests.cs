using System.Linq;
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
            var answer = JObject.Parse(Net.Request(ServiceFixture.Port, Net.LocalRequest(
                ServiceFixture.PmsIntegration + "," + ServiceFixture.RisIntegration,
                "{\"type\":\"doctors\",\"integration_id\":[\"5\",\"6\"]}")));

            Assert.Equal(new[] { "pms", "ris" }, answer["doctors"].Select(item => (string)item["tool"]).OrderBy(t => t));
            var sent = JObject.Parse(_service.Pms.Requests().Last());
            Assert.Equal("5", (string)sent["integrations"].Single()["id"]);
            Assert.Equal(new[] { "5", "6" }, sent["request"].Single()["integration_id"].ToObject<string[]>());
        }

        [Fact]
        public void AnIdWithNoToolAnswersCode4AndADownToolLeavesTheOtherToolsItems()
        {
            var noTool = JObject.Parse(Net.Request(ServiceFixture.Port, Net.LocalRequest(
                "{\"id\":\"99\",\"name\":\"default\",\"type\":\"none\"}",
                "{\"type\":\"doctors\",\"integration_id\":[\"99\"]}")));
            Assert.Equal(4, (int)noTool["doctors"].Single()["error"]["code"]);

            _service.Discover("lis", 47103);
            Assert.Contains(_service.Tools(), t => t.Type == "lis");
            var toolDown = JObject.Parse(Net.Request(ServiceFixture.Port, Net.LocalRequest(
                ServiceFixture.PmsIntegration + ",{\"id\":\"7\",\"name\":\"default\",\"type\":\"lis\"}",
                "{\"type\":\"doctors\",\"integration_id\":[\"5\",\"7\"]}")));
            Assert.Contains(toolDown["doctors"], item => item.Type == JTokenType.Object && (string)item["tool"] == "pms");
            Assert.Contains("Could not form error object", toolDown["doctors"].Select(item => item.ToString()));
        }
    }
}
