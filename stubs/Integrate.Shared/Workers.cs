// Replaces the maker's shared library (Integrate.SharedFunctions), written from its callers in src/.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Integrate.SharedSchemas.Udp;
using Newtonsoft.Json;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// The one lock and stop flag that the service's long-running workers share.
    /// </summary>
    public sealed class IntegrateServiceMonitor
    {
        public static IntegrateServiceMonitor Instance { get; } = new IntegrateServiceMonitor();

        public object LockObject { get; } = new object();

        public bool StopThreads { get; private set; }

        public void Initialize()
        {
            lock (LockObject)
                StopThreads = false;
        }

        public void NotifyAllThreads()
        {
            lock (LockObject)
            {
                StopThreads = true;
                Monitor.PulseAll(LockObject);
            }
        }
    }

    /// <summary>
    /// Broadcasts the service's name, port and sites to a UDP port until the monitor says stop.
    /// </summary>
    public class SharedUdpAnnouncer
    {
        private const int IntervalMilliseconds = 5000;
        private readonly int _port;
        private readonly string _integrationName;
        private readonly Log _log;
        private readonly BaseGlobalSettings _settings;

        public SharedUdpAnnouncer(int port, string integrationName, Log log, BaseGlobalSettings settings)
        {
            _port = port;
            _integrationName = integrationName;
            _log = log;
            _settings = settings;
        }

        public void Start()
        {
            var monitor = IntegrateServiceMonitor.Instance;
            _log.LogMessage("SharedUdpAnnouncer", $"Announcing {_integrationName} on UDP {_port}");
            using (var client = new UdpClient { EnableBroadcast = true })
            {
                lock (monitor.LockObject)
                {
                    // The flag is only set under this lock, which Wait releases, so it is read
                    // before every send and wait.
                    while (!monitor.StopThreads)
                    {
                        var message = JsonConvert.SerializeObject(new UdpMessage
                        {
                            Type = _integrationName,
                            Port = _settings.GetPort(),
                            Sites = _settings.GetSites().Select(site => site.SiteId).ToList()
                        });
                        var bytes = Encoding.ASCII.GetBytes(message);
                        try
                        {
                            client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Broadcast, _port));
                        }
                        catch (SocketException ex)
                        {
                            _log.LogError("SharedUdpAnnouncer", $"Broadcast failed: {ex.Message}");
                        }

                        Monitor.Wait(monitor.LockObject, IntervalMilliseconds);
                    }
                }
            }
            _log.LogMessage("SharedUdpAnnouncer", "Stopped");
        }
    }

    /// <summary>
    /// Accepts TCP connections on every address; each request is read until nothing more is
    /// available and handed to ParseReceivedMessage, which answers and closes the connection.
    /// </summary>
    public abstract class AsyncSocketServer
    {
        private volatile bool _stopped;

        public Log RunningLog { get; set; }

        public void StartListening(int port)
        {
            try
            {
                using (var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Bind(new IPEndPoint(IPAddress.Any, port));
                    listener.Listen(100);
                    RunningLog.LogMessage("AsyncSocketServer", $"Listening on TCP {port}");
                    while (!_stopped)
                    {
                        // Polling lets Stop end the loop within half a second.
                        if (!listener.Poll(500000, SelectMode.SelectRead))
                            continue;
                        var handler = listener.Accept();
                        new Thread(() => Receive(handler)).Start();
                    }
                }
                RunningLog.LogMessage("AsyncSocketServer", "Stopped");
            }
            catch (Exception ex)
            {
                RunningLog.LogError("AsyncSocketServer", $"Listening on TCP {port} failed: {ex}");
            }
        }

        public void Stop()
        {
            _stopped = true;
        }

        protected abstract void ParseReceivedMessage(Socket handler, string received);

        private void Receive(Socket handler)
        {
            try
            {
                var buffer = new byte[handler.ReceiveBufferSize];
                var received = new StringBuilder();
                do
                {
                    var count = handler.Receive(buffer);
                    if (count == 0)
                        break;
                    received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    Thread.Sleep(10);
                } while (handler.Available > 0);

                ParseReceivedMessage(handler, received.ToString());
            }
            catch (Exception ex)
            {
                RunningLog.LogError("AsyncSocketServer", $"Could not read a request: {ex}");
                handler.Close();
            }
        }
    }
}
