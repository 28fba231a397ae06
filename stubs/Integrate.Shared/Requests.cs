// Replaces the maker's shared library (Integrate.SharedFunctions), written from its callers in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Integrate.SharedSchemas.Requests;
using Integrate.SharedSchemas.SocketReturns;
using Newtonsoft.Json.Linq;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// Builds the error object a client gets back: {"error":{"code","message","integration",
    /// "requests","integrations"}}, with what the generator was given.
    /// </summary>
    public class ErrorGenerator
    {
        public enum ErrorType
        {
            SocketCasterError = 1,
            DataResponseError = 3
        }

        private readonly Log _log;
        private readonly string _configJson;
        private readonly List<string> _requests = new List<string>();
        private readonly List<string> _integrationSets = new List<string>();

        public ErrorGenerator(Log log) : this(null, null, log)
        {
        }

        public ErrorGenerator(string configJson, string request, Log log)
        {
            _configJson = configJson;
            if (request != null)
                _requests.Add(request);
            _log = log;
        }

        public void AddRequest(string json) => _requests.Add(json);

        public void AddIntegrationSet(string json) => _integrationSets.Add(json);

        public dynamic GetError(int code)
        {
            switch (code)
            {
                case (int)ErrorType.SocketCasterError:
                    return Build(code, "The integration could not be reached");
                case 2:
                    return Build(code, "The call could not be triggered");
                case (int)ErrorType.DataResponseError:
                    return Build(code, "The integration sent back no data");
                case 4:
                    return Build(code, "The request reached no integration");
                default:
                    return Build(code, "Unknown error");
            }
        }

        public dynamic GetError(Exception ex) => Build(0, ex.Message);

        private JObject Build(int code, string message)
        {
            _log.DebugLogMessage("ErrorGenerator", $"Error {code}: {message}");
            return new JObject
            {
                ["error"] = new JObject
                {
                    ["code"] = code,
                    ["message"] = message,
                    ["integration"] = _configJson,
                    ["requests"] = new JArray(_requests),
                    ["integrations"] = new JArray(_integrationSets)
                }
            };
        }
    }

    /// <summary>
    /// The requests handed to the workers and the replies they give back, shared between threads.
    /// </summary>
    public class ReturnReturns
    {
        private readonly object _lock = new object();
        private readonly List<Query> _requests = new List<Query>();
        private readonly List<SocketReturn> _returns = new List<SocketReturn>();

        public void AddRequest(Query query)
        {
            lock (_lock)
                _requests.Add(query);
        }

        public string ReadRequest(string requestId)
        {
            lock (_lock)
                return _requests.FirstOrDefault(query => query.RequestId == requestId)?.Request;
        }

        public void AddReturn(SocketReturn socketReturn)
        {
            lock (_lock)
                _returns.Add(socketReturn);
        }

        public void ReadAllReturns(ref List<SocketReturn> returns)
        {
            lock (_lock)
                returns = new List<SocketReturn>(_returns);
        }
    }

    /// <summary>
    /// POSTs a body to a URL; success only on a 2xx answer. Failures are logged.
    /// </summary>
    public class HttpClientWorker
    {
        private readonly string _url;
        private readonly string _json;
        private readonly Log _log;

        public HttpClientWorker(string url, string json, Log log, BaseGlobalSettings settings)
        {
            _url = url;
            _json = json;
            _log = log;
        }

        public void Post(out string reply, bool isJson, out bool isSuccessful)
        {
            reply = string.Empty;
            isSuccessful = false;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(_url);
                request.Method = "POST";
                request.ContentType = isJson ? "application/json" : "text/plain";
                var body = Encoding.UTF8.GetBytes(_json);
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    reply = reader.ReadToEnd();
                    var status = (int)response.StatusCode;
                    isSuccessful = status >= 200 && status < 300;
                    if (!isSuccessful)
                        _log.LogError("HttpClientWorker", $"POST to {_url} answered {status}");
                }
            }
            catch (Exception ex)
            {
                _log.LogError("HttpClientWorker", $"POST to {_url} failed: {ex.Message}");
            }
        }
    }

    public class UnixTime
    {
        public DateTime ConvertSeconds(int seconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }
    }
}
