using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Integrate.SharedFunctions;
using Xunit;

namespace IntegrateService.Tests
{
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// One service started by OnStart for all but the lifecycle tests (its UDP receiver keeps 31337
    /// bound), with the cloud server's listener as its server_url and two discovered tools: pms and ris.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const int Port = 47470;
        public const string PmsIntegration = "{\"id\":\"5\",\"name\":\"default\",\"type\":\"pms\"}";
        public const string RisIntegration = "{\"id\":\"6\",\"name\":\"default\",\"type\":\"ris\"}";
        private readonly SettingsFile _settingsFile = new SettingsFile();

        internal CloudListener Cloud { get; } = new CloudListener(47480);
        internal TestService Service { get; } = new TestService();
        internal ToolListener Pms { get; } = new ToolListener("pms", 47101);
        internal ToolListener Ris { get; } = new ToolListener("ris", 47102);

        public ServiceFixture()
        {
            SettingsFile.Write(Port, Cloud.Url, "default");
            Service.RunOnStart();
            Discover(Pms.Type, Pms.Port);
            Discover(Ris.Type, Ris.Port);
        }

        /// <summary>
        /// Announces a tool of site default until the service has registered it: the receiver may
        /// not be bound yet when OnStart returns, so a lost announcement is sent again.
        /// </summary>
        internal void Discover(string type, int port)
        {
            for (var tries = 0; tries < 5 && !Tools().Any(t => t.Type == type); tries++)
            {
                Net.Announce($"{{\"type\":\"{type}\",\"port\":{port},\"sites\":[\"default\"]}}");
                Net.Until(() => Tools().Any(t => t.Type == type), 2000);
            }
        }

        internal IntegrateServiceGlobalSettings Settings => Service.Field<IntegrateServiceGlobalSettings>("_globalSettings");

        internal Log Log => Service.Field<Log>("_log");

        internal Schemas.Tool[] Tools() => Settings.GetTools().ToArray();

        public void Dispose()
        {
            Service.RunOnStop();
            Pms.Dispose();
            Ris.Dispose();
            Cloud.Dispose();
            _settingsFile.Dispose();
        }
    }

    /// <summary>A local integration tool: keeps each request and answers [[{"tool":type}]].</summary>
    internal sealed class ToolListener : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<string> _requests = new List<string>();

        public ToolListener(string type, int port)
        {
            Type = type;
            Port = port;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Type { get; }
        public int Port { get; }

        public string[] Requests()
        {
            lock (_requests)
                return _requests.ToArray();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (var client = _listener.AcceptSocket())
                    {
                        var buffer = new byte[65536];
                        var request = "";
                        do
                        {
                            request += Encoding.ASCII.GetString(buffer, 0, client.Receive(buffer));
                            Thread.Sleep(10);
                        } while (client.Available > 0);
                        lock (_requests)
                            _requests.Add(request);
                        client.Send(Encoding.ASCII.GetBytes($"[[{{\"tool\":\"{Type}\"}}]]"));
                    }
                }
            }
            catch (Exception)
            {
                // Dispose stopped the listener.
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
