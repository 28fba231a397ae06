// Replaces the maker's shared library (Integrate.SharedFunctions), written from its callers in src/.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// Builds the XML message an Enlighten player shows for a call.
    /// </summary>
    public class EnlightenXmlGeany
    {
        private readonly Log _log;

        public EnlightenXmlGeany(Log log)
        {
            _log = log;
        }

        public string[] EnlightenCallPattern { get; } = { "standard" };

        public string Geany(string playerIp, string who, string whoFor, string location, string pattern)
        {
            var xml = new XElement("enlighten",
                new XElement("player", playerIp),
                new XElement("who", who),
                new XElement("whofor", whoFor),
                new XElement("location", location),
                new XElement("pattern", pattern)).ToString(SaveOptions.DisableFormatting);
            _log.DebugLogMessage("EnlightenXmlGeany", xml);
            return xml;
        }
    }

    public class EnlightenDirectedUdpWorker
    {
        private readonly string _playerIp;
        private readonly string _xml;
        private readonly Log _log;

        public EnlightenDirectedUdpWorker(string playerIp, string xml, Log log)
        {
            _playerIp = playerIp;
            _xml = xml;
            _log = log;
        }

        public void Start() => EnlightenUdp.Send(_playerIp, _xml, _log);
    }

    public class EnlightenMulticastUdpWorker
    {
        private readonly string _xml;
        private readonly Log _log;

        public EnlightenMulticastUdpWorker(string xml, Log log)
        {
            _xml = xml;
            _log = log;
        }

        public void Start() => EnlightenUdp.Send(EnlightenUdp.MulticastGroup, _xml, _log);
    }

    internal static class EnlightenUdp
    {
        public const int Port = 30300;
        public const string MulticastGroup = "239.255.30.30";

        public static void Send(string ip, string xml, Log log)
        {
            try
            {
                using (var client = new UdpClient())
                {
                    var bytes = Encoding.UTF8.GetBytes(xml);
                    client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse(ip), Port));
                }
                log.LogMessage("Enlighten", $"Call sent to {ip}:{Port}");
            }
            catch (Exception ex)
            {
                log.LogError("Enlighten", $"Call to {ip}:{Port} failed: {ex.Message}");
            }
        }
    }
}
