/*
 * Turns one UDP announcement from a tool into a registry entry. It keeps only the announced sites
 * that this service knows. If no tool of the announced type is registered from the sender's IP, it
 * adds a new unconfigured Tool. UdpReceiver parses each datagram on its own thread, and any
 * failure here is only logged.
 */
using System;
using System.Linq;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.Udp;
using Newtonsoft.Json;

namespace IntegrateService
{
    class UdpParser
    {
        private readonly Log _runningLog;
        private readonly IntegrateServiceGlobalSettings _globalSettings;
        private readonly string _receivedJSON;
        private string _receivedIP;

        public UdpParser(string received, string ip, Log log, IntegrateServiceGlobalSettings globalSettings)
        {
            _runningLog = log;
            _globalSettings = globalSettings;
            _receivedJSON = received;
            _receivedIP = ip;
        }

        public void Start()
        {
            try
            {
                var incomingMessage = JsonConvert.DeserializeObject<UdpMessage>(_receivedJSON);
                // For example, announced sites [a, b] where only a exists here give a list with
                // one Site. If none are known, the list is empty and the announcement is ignored.
                var newSiteList = incomingMessage.Sites.Where(site => _globalSettings.SiteExists(site)).Select(
                    site => new Site()
                    {
                        SiteId = site
                    }).ToList();
                // A tool is identified by its type together with the sender's IP, so a repeated
                // announcement from an already registered tool adds nothing.
                if (_globalSettings.GetTools().Any(tool => tool.Type == incomingMessage.Type && tool.Ip == _receivedIP) == false && newSiteList.Count > 0)
                {
                    // ClientId is the tool count before the add, for example "2" for the third
                    // tool. IntegrationId "0" and ConfigStatus false leave the tool for UpdateTool
                    // to configure.
                    var newTool = new Schemas.Tool()
                    {
                        ClientId = _globalSettings.CountTools().ToString(),
                        IntegrationId = "0",
                        Type = incomingMessage.Type,
                        ConfigStatus = false,
                        Ip = _receivedIP,
                        Port = incomingMessage.Port.ToString(),
                        Config = new Schemas.Config(),
                        Sites = newSiteList
                    };
                    _globalSettings.AddTool(newTool);
                }
            }
            catch (Exception ex)
            {
                _runningLog.LogError("UdpParser", "Exception: " + ex.ToString());
            }
        }
    }
}
