// Replaces the maker's shared library (Integrate.SharedSchemas), written from its callers in src/.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Integrate.SharedSchemas
{
    public enum MivabexServices
    {
        Integrate
    }

    public class Site
    {
        public string SiteId { get; set; }

        public static List<Site> StringListToSiteList(List<string> sites)
        {
            return sites.Select(site => new Site { SiteId = site }).ToList();
        }
    }

    public class BaseRunningSettings
    {
        public List<Site> Sites { get; set; }
        public int Port { get; set; }
    }
}

namespace Integrate.SharedSchemas.ServiceManagement
{
    public class IntegrateServiceSettings
    {
        public int Port { get; set; }
        public bool Debug { get; set; }
        public string[] Sites { get; set; }
        public string ServerUrl { get; set; }
        public string MivabexClientId { get; set; }
    }
}

namespace Integrate.SharedSchemas.Requests
{
    public class ServerRequestObject
    {
        [JsonProperty("parentalNagging")]
        public RequestParentalNagging ParentalNagging { get; set; }
        public Request Request { get; set; }
        public string Message { get; set; }
    }

    public class Request
    {
        public List<RequestIntegration> Integrations { get; set; }

        [JsonProperty("request")]
        public List<RequestItem> Requests { get; set; }
    }

    public class RequestItem
    {
        public string Type { get; set; }
    }

    public class RequestIntegration
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool FileBackAsComment { get; set; }
        public bool FilterOutVirtualAppointments { get; set; }
    }

    public class RequestParentalNagging
    {
        public string RequestType { get; set; }
        public string RequestId { get; set; }
    }

    public class Query
    {
        public string RequestId { get; set; }
        public string Request { get; set; }
    }
}

namespace Integrate.SharedSchemas.SocketReturns
{
    public class SocketReturn
    {
        public string RequestId { get; set; }
        public string ReturnJson { get; set; }
    }
}

namespace Integrate.SharedSchemas.Udp
{
    public class UdpMessage
    {
        public string Type { get; set; }
        public int Port { get; set; }
        public List<string> Sites { get; set; }
    }
}

namespace Integrate.SharedSchemas.CloudServiceApi
{
    public class ClientInfo
    {
        public string ServiceType { get; set; }
        public string Client { get; set; }
        public string Site { get; set; }
        public string HostName { get; set; }
        public string Ip { get; set; }
        public string ExternalIp { get; set; }
        public string LocalDate { get; set; }
        public string LocalTime { get; set; }
        public string TimeZone { get; set; }
        public string UpTime { get; set; }
    }
}
