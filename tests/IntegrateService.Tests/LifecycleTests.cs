using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IntegrateService.Tests
{
    /// <summary>
    /// Runs in a process of its own (test.sh): OnStop stops every worker of the process, and the
    /// UDP receiver keeps port 31337 bound.
    /// </summary>
    [Trait("Run", "Lifecycle")]
    public class LifecycleTests
    {
        [Fact]
        public void ValidSettingsStartEveryWorkerAndStopJoinsThemAll()
        {
            using (new SettingsFile())
            using (var cloud = new CloudListener(47481))
            {
                SettingsFile.Write(47471, cloud.Url, "default");
                var service = new TestService();
                service.RunOnStart();

                // Waiting for the alive post proves the workers are running before the local port
                // is asked.
                Assert.NotNull(cloud.WaitFor(body => body.Contains("\"request_type\": \"alive\"")));
                Assert.Equal("{}", Net.Request(47471, "{}"));

                // OnStop must join every worker, and do so within two seconds.
                var stopping = Stopwatch.StartNew();
                service.RunOnStop();
                Assert.True(stopping.Elapsed < TimeSpan.FromSeconds(2), $"OnStop took {stopping.Elapsed}");
                Assert.All(service.Threads(), thread => Assert.False(thread.IsAlive));
                // The stop message must be the last line written to the log.
                Assert.Contains("Service manually stopped",
                    File.ReadAllLines("/var/log/mivabex/integrate/Integrate.log").Last());
            }
        }

        [Fact]
        public void MissingSettingsWriteTheTemplateAndIncompleteOnesStartNothing()
        {
            using (new SettingsFile())
            {
                // With no settings file, OnStart writes the template (port 7470, sites
                // ["default"]) and starts no worker.
                File.Delete(SettingsFile.Path);
                var withoutFile = new TestService();
                withoutFile.RunOnStart();
                var template = JObject.Parse(File.ReadAllText(SettingsFile.Path));
                Assert.Equal(7470, (int)template["port"]);
                Assert.Equal(new[] { "default" }, template["sites"].ToObject<string[]>());
                Assert.All(withoutFile.Threads(), Assert.Null);

                // Settings without sites also start nothing, so port 47472 refuses connections.
                SettingsFile.Write(47472, "http://127.0.0.1:47482/");
                var withoutSites = new TestService();
                withoutSites.RunOnStart();
                Assert.All(withoutSites.Threads(), Assert.Null);
                Assert.Throws<SocketException>(() => Net.Request(47472, "{}"));
            }
        }
    }
}
