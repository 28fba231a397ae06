/*
 * Defines the data the service keeps while running. RunningSettings adds a tool list to the shared
 * base settings. Each Tool records one discovered integration's address, type, sites and
 * configuration.
 */
using System.Collections.Generic;
using Integrate.SharedSchemas;

namespace IntegrateService
{
    class Schemas
    {
        public class RunningSettings : BaseRunningSettings
        {
            public List<Tool> Tools { get; set; }
        }

        public class Tool
        {
            public string ClientId { get; set; }
            public string IntegrationId { get; set; }
            public string Type { get; set; }
            /// <summary>
            /// This stays false until UpdateToolStatus sets it, and UpdateTool only picks tools
            /// where it is still false.
            /// </summary>
            public bool ConfigStatus { get; set; }
            public string Ip { get; set; }
            /// <summary>
            /// The port is stored as a string and turned into a number with Convert.ToInt32 when
            /// SocketCaster connects.
            /// </summary>
            public string Port { get; set; }
            public Config Config { get; set; }
            public List<Site> Sites { get; set; }
            public bool FileBackAsComment { get; set; }
            public bool FilterOutVirtualAppointments { get; set; }
        }

        public class Config
        {
            public string Type { get; set; }
            public string ConfigJson { get; set; }
        }
    }
}
