using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.SocketReturns;
using Newtonsoft.Json;

namespace IntegrateService
{
    /// <summary>
    /// Handles one queued call-trigger request: reads it by the tool's integration id, sends the
    /// alert, then queues exactly one reply under the same id, either success or error code 2.
    /// </summary>
    internal class CallWorker
    {
        private readonly Log _runningLog;
        private readonly ReturnReturns _returns;
        private readonly IntegrateServiceGlobalSettings _globalSettings;
        private readonly Schemas.Tool _currentTool;
        private ErrorGenerator _sharedErrorGenerator;

        public CallWorker(Log log, IntegrateServiceGlobalSettings globalSettings, Schemas.Tool tool,
            ReturnReturns returns)
        {
            this._runningLog = log;
            this._globalSettings = globalSettings;
            this._currentTool = tool;
            this._returns = returns;
        }

        public void Start()
        {
            try
            {
                _runningLog.LogMessage("CallWorker :: Starting.. ");

                //add shared error options.
                _sharedErrorGenerator = new ErrorGenerator(_currentTool.Config?.ConfigJson,
                    _returns.ReadRequest(_currentTool.IntegrationId), _runningLog);

                //deserialise call data.
                dynamic callData = JsonConvert.DeserializeObject(_returns.ReadRequest(_currentTool.IntegrationId));

                //player ips
                List<string> players = new List<string>();

                // A missing player_ips leaves the list empty, so a directed send reaches nobody,
                // yet a success reply is still queued.
                if (callData.player_ips != null)
                {
                    foreach (var player in callData.player_ips)
                    {
                        players.Add((string)player.Value);
                    }
                }

                // Only the "enl" call type sends anything; other types fall through to the success
                // reply. A missing call_type makes Equals throw on null, which leads to the error
                // reply.
                if (((string)callData.call_type).Equals("enl"))
                {
                    //multicast connection.
                    if ((bool)callData.multicast) //add to mcpool
                    {
                        EnlightenXmlGeany myXmlBuilder = new EnlightenXmlGeany(_runningLog);

                        // Multicast has no single target, so an empty player address goes into the
                        // XML.
                        string xmlOut = myXmlBuilder.Geany(string.Empty, (string)callData.who, (string)callData.whofor,
                            (string)callData.location, myXmlBuilder.EnlightenCallPattern[0]);

                        // Each send runs on its own thread that is never joined, so the success
                        // reply below is queued before delivery finishes and does not reflect
                        // whether the UDP send worked.
                        var mcSendWorker = new Thread(new EnlightenMulticastUdpWorker(xmlOut,
                            _runningLog).Start);

                        mcSendWorker.Start();
                    }
                    else
                    {
                        foreach (var player in players)
                        {
                            EnlightenXmlGeany myXmlBuilder = new EnlightenXmlGeany(_runningLog);
                            string xmlOut = myXmlBuilder.Geany(player, (string)callData.who, (string)callData.whofor,
                                (string)callData.location, myXmlBuilder.EnlightenCallPattern[0]);

                            var eSendWorker = new Thread(new EnlightenDirectedUdpWorker(player, xmlOut,
                                _runningLog).Start);

                            eSendWorker.Start();
                        }
                    }
                }

                //after sending generate a positive response to the corona.
                 
                var responseOut = "{\"type\": \"triggerCall\", " + "\"integration_id\": " + JsonNumberOrString((string)callData.integration_id[0]) + ",\"corona_id\": " + JsonNumberOrString((string)callData.corona_id) + ",\"request_id\": " + JsonConvert.ToString((string)callData.request_id) + ",\"status\": true}";
  
                // The reply key is the tool's IntegrationId, the same key the request was read
                // with, not the request_id inside the JSON.
                var clientReturnData = new SocketReturn
                {
                    RequestId = _currentTool.IntegrationId,
                    ReturnJson = responseOut
                };

                _returns.AddReturn(clientReturnData);

            }
            catch (Exception ex)
            {
                _runningLog.LogError("Start", "Error occurred while sending an empty response:\n" + ex);

                // Any failure above, including bad or missing JSON fields, ends here with error
                // code 2.
                var clientReturnData = new SocketReturn
                {
                    RequestId = _currentTool.IntegrationId,
                    ReturnJson = ((object)_sharedErrorGenerator.GetError(2))?.ToString() ?? ""

                };

                _returns.AddReturn(clientReturnData);
            }
        }

        /// <summary>
        /// Writes whole integers without quotes and anything else as a quoted JSON string, e.g.
        /// "42" to 42, "-7" to -7, and "1.5" or "abc" quoted, since only a leading sign is allowed.
        /// </summary>
        private static string JsonNumberOrString(string value)
        {
            long number;
            return long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number)
                ? number.ToString(CultureInfo.InvariantCulture)
                : JsonConvert.ToString(value);
        }
    }
}
