/*
 * Listens for UDP broadcasts on port 31337 and passes each datagram's text and sender IP to a
 * UdpParser on a new thread. Start runs a loop that issues one BeginReceive at a time and waits on
 * a ManualResetEvent, which the callback sets. Stop cancels the token and sets the same event, so
 * the loop wakes and exits. Start must run before Stop, because Stop uses the token source that
 * Start creates.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Integrate.SharedFunctions;

namespace IntegrateService
{
    internal class UdpReceiver
    {
        private readonly Log _runningLog;
        private readonly IntegrateServiceGlobalSettings _globalSettings;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Because the field is static, every UdpReceiver instance in the process shares this one
        /// event.
        /// </summary>
        public static ManualResetEvent _receiveDone = new ManualResetEvent(false);

        public struct UdpState
        {
            public UdpClient UdpClient;
            public IPEndPoint IpEndpoint;
        }

        public UdpReceiver(Log log, IntegrateServiceGlobalSettings globalSettings)
        {
            _runningLog = log;
            _globalSettings = globalSettings;
        }

        public void Start()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            try
            {
                var localUdpClient = new UdpClient();
                _runningLog.DebugLogMessage("UdpReceiver", "Listening for Broadcast");
                localUdpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 31337));

                // EndReceive fills its own ref copy of this endpoint with the sender's address, so
                // the sender is never read from this value.
                var assignedIpEndpoint = new IPEndPoint(0, 0);
                var state = new UdpState()
                {
                    IpEndpoint = assignedIpEndpoint,
                    UdpClient = localUdpClient
                };

                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    // The event is reset before each BeginReceive, so the WaitOne below blocks
                    // until this receive's callback or Stop sets it.
                    _receiveDone.Reset();
                    // wait to receive on the current thread
                    localUdpClient.BeginReceive(ReceiveCallback, state);
                    _receiveDone.WaitOne();
                }
            }
            catch (Exception ex)
            {
                _runningLog.LogError("UdpReceiver", "Exception : " + ex.ToString());
            }
        }

        public void ReceiveCallback(IAsyncResult asyncResult)
        {
            // Setting the event first lets the loop post the next BeginReceive while this datagram
            // is still being decoded.
            _receiveDone.Set();
            try
            {
                var udpClient = ((UdpState)(asyncResult.AsyncState)).UdpClient;
                // This is a local copy taken from the struct. EndReceive overwrites it with the
                // sender, whose address becomes the new tool's Ip.
                var ipEndpoint = ((UdpState)(asyncResult.AsyncState)).IpEndpoint;
                var receivedBytes = udpClient.EndReceive(asyncResult, ref ipEndpoint);
                var parser = new UdpParser(Encoding.ASCII.GetString(receivedBytes), ipEndpoint.Address.ToString(), _runningLog, _globalSettings);
                // The parser runs on a separate thread, so the callback does not wait for JSON
                // parsing or registry updates.
                var parserThread = new Thread(parser.Start);
                parserThread.Start();
            }
            catch (Exception ex)
            {
                _runningLog.LogError("UdpReceiver", $"Exception: {ex}");
            }
        }

        public void Stop()
        {
            _cancellationTokenSource.Cancel();
            // Setting the event releases a WaitOne in progress, and the loop then sees the
            // cancelled token and ends.
            _receiveDone.Set();
        }

    }
}
