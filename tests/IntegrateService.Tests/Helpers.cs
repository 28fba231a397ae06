using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace IntegrateService.Tests
{
    /// <summary>The service as mono-service runs it, with OnStart and OnStop in reach.</summary>
    internal class TestService : IntegrateService
    {
        public void RunOnStart() => OnStart(new string[0]);

        public void RunOnStop() => OnStop();

        public T Field<T>(string name) =>
            (T)typeof(IntegrateService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);

        public Thread[] Threads() =>
            new[] { "_udpAnnouncerThread", "_udpReceiverThread", "_socketServerThread", "_cloudExecutorThread" }
                .Select(Field<Thread>).ToArray();
    }

    /// <summary>Keeps the settings file that was at the service's path and puts it back.</summary>
    internal sealed class SettingsFile : IDisposable
    {
        public const string Path = "/etc/mivabex/integrate/settings/Settings.json";
        private readonly string _saved = File.Exists(Path) ? File.ReadAllText(Path) : null;

        public static void Write(int port, string serverUrl, params string[] sites)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            File.WriteAllText(Path,
                $"{{\"port\":{port},\"debug\":true,\"sites\":[{string.Join(",", sites.Select(s => $"\"{s}\""))}]," +
                $"\"server_url\":\"{serverUrl}\",\"mivabex_client_id\":\"test-client\"}}");
        }

        public void Dispose()
        {
            if (_saved == null)
                File.Delete(Path);
            else
                File.WriteAllText(Path, _saved);
        }
    }

    /// <summary>
    /// An HTTP listener in the cloud server's place: it keeps every POST body, answers the first
    /// body that a queued rule matches with that rule's reply, and anything else as idle.
    /// </summary>
    internal sealed class CloudListener : IDisposable
    {
        private const string Idle = "{\"parentalNagging\":{\"request_type\":\"idle\",\"request_id\":\"\"}}";
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string> _posts = new List<string>();
        private readonly List<KeyValuePair<Func<string, bool>, string>> _replies = new List<KeyValuePair<Func<string, bool>, string>>();

        public CloudListener(int port)
        {
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public void ReplyOnce(Func<string, bool> when, string reply)
        {
            lock (_replies)
                _replies.Add(new KeyValuePair<Func<string, bool>, string>(when, reply));
        }

        public string WaitFor(Func<string, bool> match, int milliseconds = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < deadline)
            {
                lock (_posts)
                {
                    var found = _posts.FirstOrDefault(match);
                    if (found != null)
                        return found;
                }
                Thread.Sleep(50);
            }
            return null;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    var reply = Idle;
                    lock (_replies)
                    {
                        var rule = _replies.FirstOrDefault(r => r.Key(body));
                        if (rule.Key != null)
                        {
                            _replies.Remove(rule);
                            reply = rule.Value;
                        }
                    }
                    lock (_posts)
                        _posts.Add(body);
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // Dispose closed the listener.
            }
        }

        public void Dispose() => _listener.Close();
    }

    internal static class Net
    {
        /// <summary>Sends a request to a TCP port and reads the answer until the server closes.</summary>
        public static string Request(int port, string json)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var bytes = Encoding.ASCII.GetBytes(json);
                client.GetStream().Write(bytes, 0, bytes.Length);
                return new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEnd();
            }
        }

        /// <summary>A local request envelope around integrations and one request item.</summary>
        public static string LocalRequest(string integrations, string item) =>
            "{\"parentalNagging\":{\"request_type\":\"local\",\"request_id\":\"l-1\"}," +
            $"\"request\":{{\"integrations\":[{integrations}],\"request\":[{item}]}}}}";

        public static void Announce(string json)
        {
            using (var client = new UdpClient())
            {
                var bytes = Encoding.ASCII.GetBytes(json);
                client.Send(bytes, bytes.Length, "127.0.0.1", 31337);
            }
        }

        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
