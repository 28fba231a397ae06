/*
 * Sends one query to one tool over TCP and adds the tool's reply to a shared ReturnReturns
 * collection, using the tool's IntegrationId as the RequestId. It wraps the tool's config JSON and
 * the query's request in one JSON envelope and reads until the tool closes the connection. It then
 * records the reply, or a data-response error if nothing came back. If any step throws, a caster
 * error is recorded instead. The normal path and the error path both add an entry.
 */
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.Requests;
using Integrate.SharedSchemas.SocketReturns;
using Newtonsoft.Json;
using System;
using System.Net.Sockets;
using System.Text;

namespace IntegrateService
{
    class SocketCaster
    {
        private readonly string _threadName;
        private readonly Log _runningLog;
        private readonly IntegrateServiceGlobalSettings _globalSettings;
        private readonly Schemas.Tool _currentTool;
        private readonly Query _currentQuery;
        private ReturnReturns _returns;
        private ErrorGenerator _errorGenerator;



        public SocketCaster(string threadName, Log log, IntegrateServiceGlobalSettings globalSettings, Schemas.Tool tool, Query query, ReturnReturns returns)
        {
            _threadName = threadName;
            _runningLog = log;
            _globalSettings = globalSettings;
            _currentTool = tool;
            _currentQuery = query;
            _returns = returns;
        }

        public void Start()
        {
            Socket sender = null;
            try
            {
                sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                sender.Connect(_currentTool.Ip, Convert.ToInt32(_currentTool.Port));
                // The error generator is created only after Connect succeeds. If Connect throws,
                // _errorGenerator is still null, and the catch falls back to a fixed message.
                _errorGenerator = new ErrorGenerator(_currentTool.Config.ConfigJson, _currentQuery.RequestId, _runningLog);

                // send request
                var str = "{\"integrations\":[" + _currentTool.Config.ConfigJson + "],\"request\":[" + _currentQuery.Request + "]}";

                _runningLog.DebugLogMessage("SocketCaster", $"[Thread id: {_threadName}]  Crafting JSON to send: {str}");

                // The envelope is plain string concatenation. For example, ConfigJson {"a":1} and
                // Request {"q":2} give {"integrations":[{"a":1}],"request":[{"q":2}]}, so both
                // parts must already be valid JSON.
                var sendBuffer = Encoding.ASCII.GetBytes(str);
                sender.Send(sendBuffer);

                // recieve response
                string data = "";
                var receiving = true;
                while (receiving)
                {
                    // Each pass gets a new buffer of ReceiveBufferSize bytes, and only the count
                    // that Receive returned is decoded and appended.
                    var buffer = new byte[sender.ReceiveBufferSize];
                    var received = sender.Receive(buffer);
                    data += Encoding.ASCII.GetString(buffer, 0, received);
                    if (received == 0) // the tool closes the connection once its reply is sent
                    {
                        receiving = false;
                    }
                }

                // An empty string means the tool closed without sending anything. That case is
                // still reported under the same RequestId, but as an error code.
                if (!data.Equals(""))
                {
                    // RequestId holds the tool's IntegrationId, not the query's RequestId, so
                    // returns are told apart by tool.
                    var returnObj = new SocketReturn
                    {
                        RequestId = _currentTool.IntegrationId,
                        ReturnJson = data
                    };
                    _returns.AddReturn(returnObj);
                }
                else
                {
                    var returnObj = new SocketReturn
                    {
                        RequestId = _currentTool.IntegrationId,
                        ReturnJson = _errorGenerator.GetError(
                            (int)ErrorGenerator.ErrorType.DataResponseError
                            ) + ""
                    };
                    _returns.AddReturn(returnObj);

                    _runningLog.LogMessage("SocketCaster", $"[Thread id: {_threadName}] Received an empty message.");
                }
                sender.Shutdown(SocketShutdown.Both);
                sender.Close();
            }
            catch (Exception ex)
            {
                // Only Close is called here, because the socket may never have connected.
                sender?.Close();
                // A non-null err is serialized with JsonConvert and so uses the snake_case
                // defaults set at service start.
                var err = _errorGenerator?.GetError((int)ErrorGenerator.ErrorType.SocketCasterError);

                _runningLog.LogError("SocketCaster", $"[Thread id: {_threadName}] Error occured while sending an empty response:\n" + ex + "\n");

                var returnObj = new SocketReturn
                {
                    RequestId = _currentTool.IntegrationId,
                    ReturnJson = err != null ? JsonConvert.SerializeObject(err) : "{ \"message\": \"Could not form error object\" }"
                };
                _returns.AddReturn(returnObj);
            }
        }
    }
}
