/*
 * Performs one call-home round on its own thread. It gathers host, site, uptime and tool details
 * into a JSON "callHome" body and posts it to the server. On a successful post, the reply goes to
 * CloudInterpreter. A reply that CloudInterpreter passes back is parsed once more, and any further
 * reply from that second pass is dropped. Every error is logged, and the thread then ends.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.CloudServiceApi;
using Newtonsoft.Json;
using static IntegrateService.Schemas;

namespace IntegrateService
{
    class CloudThread
    {
        private readonly Log _runningLog;
        private readonly IntegrateServiceGlobalSettings _globalSettings;
        private readonly string _requestType = string.Empty;
        
        public CloudThread(string requestType, Log log, IntegrateServiceGlobalSettings globalSettings)
        {
            _requestType = requestType;
            _runningLog = log;
            _globalSettings = globalSettings;
        }

        public void Start()
        {
            // Make sure every cloud thread has a unique id (which will be shown in subsequent log messages during processing).
            Thread.CurrentThread.Name = $"{DateTime.Now:yyyy\\-MM\\-ddThh\\:mm\\:ss}";

            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());

                // initialize the PerformanceCounter
                var performanceCounter = new PerformanceCounter("System", "System Up Time");

                // firstValue is always 0, so we start the counter and discard it
                performanceCounter.NextValue();

                var now = DateTime.Now;
                // Multiple site ids and host addresses are joined with " :: ". For example, sites
                // "A" and "B" become "A :: B".
                var clientInfo = new ClientInfo
                {
                    ServiceType = "integration",
                    Client = _globalSettings.GetMivabexId() ?? "",
                    Site = string.Join(" :: ", _globalSettings.GetSites().Select(site => site.SiteId)) ?? "",
                    HostName = Environment.MachineName ?? "",
                    Ip = string.Join(" :: ", host.AddressList.Select(ip => ip.ToString())) ?? "",
                    ExternalIp = "0.0.0.0",
                    LocalDate = $"{now:yyyy-MM-dd}",
                    LocalTime = $"{now:H:mm:ss}",
                    TimeZone = string.Empty,
                    UpTime = $"{TimeSpan.FromSeconds(performanceCounter.NextValue())}"
                };

                var toolsString = string.Empty;
                var tools = _globalSettings.GetTools();

                // Each tool becomes one object whose three values are written as quoted strings,
                // the port included. With no tools, the services array is left empty.
                if (tools.Count > 0) //put to a list first so we can join with Join, avoiding the last comma....
                { 
                    var toolsList = new System.Collections.Generic.List<string>();
                    foreach (var t in tools)
                    {
                        var serverItem = "{\"integration_type\":\"" + t.Type + "\",\"ip\":\"" + t.Ip + "\",\"port\":\"" + t.Port + "\"}";
                        toolsList.Add(serverItem);
                    }

                    toolsString = string.Join(",", toolsList);
                }
                // _requestType is the value given by CloudExecutor, "alive" in the loop shown. The
                // client info is serialized by Json.NET, while the rest of the body is built by
                // hand.
                var callHomeJson = "{\"callHome\":{\"request_type\": \"" + _requestType + "\", \"client_info\":" + JsonConvert.SerializeObject(clientInfo) + ", \"integration_info\": {\"services\":[" + toolsString + "]}}}";

                var httpClient = new HttpClientWorker(_globalSettings.GetServerUrl(), callHomeJson, _runningLog, _globalSettings);

                httpClient.Post(out var jsonGot, true, out bool isSuccessful);

                if (isSuccessful)
                {
                    var cloudInterpreter = new CloudInterpreter(_runningLog, _globalSettings);

                    var cloudReply = cloudInterpreter.Parse(jsonGot);

                    //Check if cloud gave back data to return to PMS!
                    if (!string.IsNullOrEmpty(cloudReply))
                    {
                        // This second pass handles a request that the server sent back in reply to
                        // posted PMS data. Its own return value is ignored, so one round covers at
                        // most two requests.
                        cloudInterpreter.Parse(cloudReply);
                    }
                }
                else // if cloud is not successful (did not pick up)
                {
                    _runningLog.DebugLogMessage("CloudThread : Start", $"[Thread id: {Thread.CurrentThread.Name}] came out with status false.\n");
                }
            }
            catch (Exception ex)
            {
                // An exception here only ends this round; the next round is started independently
                // by CloudExecutor.
                _runningLog.LogError("CloudThread : Start", "[Thread id: " + Thread.CurrentThread.Name + "] encountered an error. \n" + ex);
            }
        }
    }
}
