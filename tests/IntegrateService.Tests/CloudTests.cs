using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IntegrateService.Tests
{
    [Collection("Service")]
    public class CloudTests
    {
        private const string Doctors = "{\"integrations\":[" + ServiceFixture.PmsIntegration + "]," +
                                       "\"request\":[{\"type\":\"doctors\",\"integration_id\":[\"5\"]}]}";
        private readonly ServiceFixture _service;

        public CloudTests(ServiceFixture service)
        {
            _service = service;
        }

        private static bool IsAlive(string body) => body.Contains("\"request_type\": \"alive\"");

        /// <summary>A request id as the server makes it: the Unix time in 8 hex digits, then more.</summary>
        private static string RequestId(TimeSpan age) =>
            ((int)(DateTimeOffset.UtcNow - age).ToUnixTimeSeconds()).ToString("x8") + Guid.NewGuid().ToString("N").Substring(0, 8);

        private static string FreshRequest(string requestId, string request) =>
            $"{{\"parentalNagging\":{{\"request_type\":\"yourMomWantsHelpWithTheVCR\",\"request_id\":\"{requestId}\"}},\"request\":{request}}}";

        /// <summary>One alive call on its own thread, as CloudExecutor starts it; the reply answers the next alive call.</summary>
        private void AliveCall(string reply)
        {
            _service.Cloud.ReplyOnce(IsAlive, reply);
            var thread = new Thread(new CloudThread("alive", _service.Log, _service.Settings).Start);
            thread.Start();
            thread.Join();
        }

        [Fact]
        public void AliveCallsBringRequestsWhoseResultsArePostedBack()
        {
            string first = RequestId(TimeSpan.Zero), second = RequestId(TimeSpan.Zero);
            _service.Cloud.ReplyOnce(body => body.Contains(first), FreshRequest(second, Doctors));
            AliveCall(FreshRequest(first, Doctors));

            var alive = JObject.Parse(_service.Cloud.WaitFor(body => IsAlive(body) && body.Contains("\"integration_type\":\"pms\"")));
            Assert.Equal("test-client", (string)alive["callHome"]["client_info"]["client"]);
            Assert.Equal("default", (string)alive["callHome"]["client_info"]["site"]);
            foreach (var requestId in new[] { first, second })
            {
                var result = JObject.Parse(_service.Cloud.WaitFor(body => body.Contains("whatsaVCRfineIllHelp") && body.Contains(requestId)));
                Assert.Equal("pms", (string)result["request"]["doctors"].Single()["tool"]);
            }
        }

        [Fact]
        public void TooOldEmptyAndUnreadableRequestsAreReportedToTheServer()
        {
            var old = RequestId(TimeSpan.FromHours(2));
            AliveCall(FreshRequest(old, Doctors));
            Assert.NotNull(_service.Cloud.WaitFor(body => body.Contains("SorryIwasAsleep") && body.Contains(old)));
            Assert.Null(_service.Cloud.WaitFor(body => body.Contains("whatsaVCRfineIllHelp") && body.Contains(old), 500));

            var empty = RequestId(TimeSpan.Zero);
            AliveCall(FreshRequest(empty, "{\"integrations\":[],\"request\":[]}"));
            var emptyReport = JObject.Parse(_service.Cloud.WaitFor(body => body.Contains("VCRisOnFire") && body.Contains(empty)));
            Assert.Equal("empty", (string)emptyReport["offspringIndulgence"]["reason"]);

            AliveCall("this is not JSON");
            Assert.NotNull(_service.Cloud.WaitFor(body => body.Contains("\"reason\": \"CouldNotParse\"")));
        }
    }
}
