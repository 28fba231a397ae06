/*
 * Handles one request from the socket server on its own thread. It deserializes the JSON, passes
 * it to RequestHandler, sends the returned string back to the client as ASCII, and then shuts down
 * and closes the socket. If any step throws, ErrorGenerator turns the exception into an error
 * code, which is sent instead when the socket still allows it, and the socket is closed in both
 * cases.
 */
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.Requests;
using Newtonsoft.Json;
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IntegrateService
{
    class IntegrateServiceSocketParser
    {
        private readonly Log _runningLog;
        private readonly IntegrateServiceGlobalSettings _globalSettings;
        private readonly string _receivedJson;
        private readonly Socket _socketHandler;
        private readonly ErrorGenerator _errorGenerator;

        public IntegrateServiceSocketParser(string received, Socket socketHandler, Log log, IntegrateServiceGlobalSettings globalSettings)
        {
            _runningLog = log;
            _globalSettings = globalSettings;
            _receivedJson = received;
            _socketHandler = socketHandler;
            _errorGenerator = new ErrorGenerator( _runningLog);
        }

        public void Start()
        {
            // The thread is named after the current local time to the second. That name tags each
            // log line and is passed to the handler as the request's thread id.
            Thread.CurrentThread.Name = DateTime.Now.ToString("yyyy\\-MM\\-ddThh\\:mm\\:ss");
            try
            {
                var obj = JsonConvert.DeserializeObject<ServerRequestObject>(_receivedJson);
                var handler = new RequestHandler(_runningLog, _globalSettings);
                // The handler gets both the parsed object and the raw JSON, and returns the reply
                // text through the out parameter.
                handler.ProcessRequest(obj, _receivedJson, Thread.CurrentThread.Name, out string returnsStr);

                _runningLog.DebugLogMessage("IntegrateServiceSocketParser", $"[Thread id: {Thread.CurrentThread.Name}]  Message being sent out: {returnsStr}");

                // Encoding.ASCII replaces any non-ASCII character in the reply with '?'.
                var sendBuf = Encoding.ASCII.GetBytes(returnsStr);
                _socketHandler.Send(sendBuf);
                _socketHandler.Shutdown(SocketShutdown.Both);
                _socketHandler.Close();
            }
            catch (Exception ex)
            {
                // The client receives only the error code's string form, not the exception text.
                var errorCode = _errorGenerator.GetError(ex);
                var errorMsg = $"{errorCode}";

                _runningLog.LogError("IntegrateServiceSocketParser", $"[Thread id: {Thread.CurrentThread.Name}]  Error occured while sending an empty response:\n {ex}");

                // Sending response with error code
                var sendBuffer = Encoding.ASCII.GetBytes(errorMsg);

                try
                {
                    _socketHandler.Send(sendBuffer);
                    _socketHandler.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                    // The client has gone, so the error cannot reach it; the socket is still closed.
                }
                _socketHandler.Close();
            }
        }
    }
}
