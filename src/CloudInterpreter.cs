/*
 * Reads a server reply and acts on it. A request of the handled type is checked for age from the
 * hex time prefix of its id. It is then passed to RequestHandler, and the PMS result is posted
 * back to the server. Replies that are too old, that give an empty result or that can't be parsed
 * each lead to a status message posted to the server instead. Parse returns a non-empty string
 * only when the server answers a posted result with another request of the same type, and
 * CloudThread then feeds that string back into Parse.
 */
using System;
using System.Linq;
using System.Threading;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.Requests;
using Newtonsoft.Json;

namespace IntegrateService
{
    class CloudInterpreter
    {
        private readonly Log _runningLog;
        private readonly IntegrateServiceGlobalSettings _globalSettings;

        public CloudInterpreter(Log log, IntegrateServiceGlobalSettings globalSettings)
        {
            _runningLog = log;
            _globalSettings = globalSettings;
        }

        /// <summary>
        /// Returns the server's follow-up request JSON, or an empty string in every other case,
        /// including all errors, which are logged rather than thrown.
        /// </summary>
        public string Parse(string receivedJson)
        {
            var jsonReply = string.Empty;
            try
            {
                var requestObject = JsonConvert.DeserializeObject<ServerRequestObject>(receivedJson);

                // If the reply has no ParentalNagging part, or the JSON is the literal null, the
                // next dereference throws NullReferenceException. That ends in the general catch
                // with an empty result.
                var serverRequestType = requestObject.ParentalNagging;

                if (serverRequestType.RequestType.Equals("yourMomWantsHelpWithTheVCR"))
                {
                    _runningLog.DebugLogMessage("CloudInterpreter : Parse", $"[Thread id: {Thread.CurrentThread.Name}] Request id: {serverRequestType.RequestId}. JSON received: \n{receivedJson}");

                    var theRequestUid = serverRequestType.RequestId;

                    // The first 8 characters of the request id are read as a hex number of
                    // seconds. For example, an id starting "5f5e1000" gives 1600000000. An id
                    // shorter than 8 characters, or one with non-hex characters, throws and ends
                    // in the general catch.
                    var theRequestTime = new UnixTime().ConvertSeconds(Convert.ToInt32(theRequestUid.Substring(0, 8), 16));

                    // The cutoff is 90 minutes back. Only request types in the list inside
                    // RequestIsTooOld are dropped for age.
                    var cutoff = DateTime.UtcNow.AddMinutes(-90);

                    // The type comes from the first inner request only, and is null when the list
                    // is empty, which never counts as too old.
                    if (RequestIsTooOld(requestObject.Request.Requests.FirstOrDefault()?.Type, theRequestTime, cutoff))
                    {
                        ProcessTooOldRequest(serverRequestType, theRequestTime);
                        return string.Empty;
                    }

                    var requestProcessor = new RequestHandler(_runningLog, _globalSettings);

                    // ProcessRequest supplies the PMS result through returnJson, and only that
                    // value drives the rest of this branch.
                    requestProcessor.ProcessRequest(requestObject, receivedJson, Thread.CurrentThread.Name, out var returnJson);

                    // A null, blank or literal "{}" result counts as empty. The server is told,
                    // and nothing is returned for a second pass.
                    if (string.IsNullOrWhiteSpace(returnJson) || returnJson.Equals("{}"))
                    {
                        ProcessEmptyResponse(serverRequestType);
                        return string.Empty;
                    }

                    // ProcessPmsResponse has no try block of its own, so an error while it posts
                    // or reads the reply falls through to the catches below.
                    jsonReply = ProcessPmsResponse(returnJson, serverRequestType);
                }
                else if (!string.IsNullOrWhiteSpace(requestObject.Message))
                {
                    // This branch is reached only when ParentalNagging exists but has another
                    // request type, because the check above dereferences it. Any message other
                    // than "Not authenticated" is silently ignored.
                    if(requestObject.Message.Equals("Not authenticated"))
                    {
                        _runningLog.LogError("CloudInterpreter : Parse", $"[Thread id: {Thread.CurrentThread.Name}]  'Not authenticated'.\n");
                        _runningLog.LogSession(serverRequestType.RequestId, "CloudInterpreter : Not authenticated");
                    }
                }
            }
            catch (JsonException je)
            {
                // JsonReaderException derives from JsonException, so a non-JSON reply that
                // ProcessPmsResponse tries to read also lands here. It triggers the "could not
                // parse" notice too.
                _runningLog.LogError("CloudInterpreter : Parse", $"[Thread id: {Thread.CurrentThread.Name}] Could not parse Invalid JSON. Error: {je}");
                ProcessInvalidJsonResponse();
            }
            catch (Exception ex)
            {
                _runningLog.LogError("CloudInterpreter : Parse", $"Unexpected error: {ex}");
            }
 
            return jsonReply;
        }

        /// <summary>
        /// Wraps the PMS result under "request", together with the original request id, and posts
        /// it. It returns the server's reply only when that reply is itself another request of the
        /// handled type.
        /// </summary>
        private string ProcessPmsResponse(string returnJson, RequestParentalNagging serverRequestType)
        {
            string jsonReply = string.Empty;

            // returnJson is inserted as raw JSON, so it must already be one valid JSON value for
            // the posted body to parse.
            var postJson = "{ \"offspringIndulgence\":{\"request_type\":\"whatsaVCRfineIllHelp\",\"request_id\":\"" + serverRequestType.RequestId + "\"},\"request\":" + returnJson + "}";

            _runningLog.DebugLogMessage("CloudInterpreter : ProcessPmsResponse", $"[Thread id: {Thread.CurrentThread.Name}] Request: {serverRequestType.RequestId}  Posted to the server: {postJson}");
            _runningLog.LogSession(serverRequestType.RequestId, "CloudInterpreter : Posted to the server: " + returnJson);

            var httpClient = new HttpClientWorker(_globalSettings.GetServerUrl(), postJson, _runningLog, _globalSettings);

            httpClient.Post(out var reply, true , out var isSuccessful);

            if (isSuccessful)
            {
                _runningLog.DebugLogMessage("CloudInterpreter : ProcessPmsResponse", $"[Thread id: {Thread.CurrentThread.Name}] Request: {serverRequestType.RequestId}  Server response: {reply}.");
                _runningLog.LogMessage("CloudInterpreter : ProcessPmsResponse", "PMS data has been posted to the server.\n");
                _runningLog.LogSession(serverRequestType.RequestId, "CloudInterpreter: Server response: " + reply + ".");

                // If the reply is not JSON, this throws JsonException into Parse. If it lacks
                // parentalNagging.request_type, the dynamic access or the Equals call throws into
                // Parse's general catch.
                dynamic dyResult = JsonConvert.DeserializeObject(reply);

                if (((string)dyResult.parentalNagging.request_type).Equals("yourMomWantsHelpWithTheVCR"))
                {
                    jsonReply = reply;
                }
            }
            else
            {
                _runningLog.LogMessage("CloudInterpreter : ProcessPmsResponse", $"[Thread id: {Thread.CurrentThread.Name}] Request: {serverRequestType.RequestId} Failed to post data to the server. Refer to the latest log entry for details. Request completed.\n");
                _runningLog.LogSession(serverRequestType.RequestId, "CloudInterpreter : Failed to post data to the server. Refer to the latest log entry for details. Request completed.");
            }

            return jsonReply;
        }

        /// <summary>
        /// Tells the server the request was skipped for age. Any failure is logged here and not
        /// rethrown, so Parse still returns an empty string.
        /// </summary>
        private void ProcessTooOldRequest(RequestParentalNagging serverRequestType, DateTime requestUtcTime)
        {
            _runningLog.LogMessage("CloudInterpreter : Parse", $"[Thread id: {Thread.CurrentThread.Name}]  Request too old to process.  Request_id: {serverRequestType.RequestId} Request from: {requestUtcTime:yyyy-MM-dd HH:mm:ss}");
            _runningLog.LogSession(serverRequestType.RequestId, "CloudInterpreter : Request too old to process.  Request from: " + requestUtcTime.ToString("yyyy-MM-dd HH:mm:ss"));

            try
            {

                // Only the request id goes back, with no request body.
                var postJson = "{ \"offspringIndulgence\":{\"request_type\":\"SorryIwasAsleep\",\"request_id\":\"" + serverRequestType.RequestId + "\"}}";

                var httpClient = new HttpClientWorker(_globalSettings.GetServerUrl(), postJson, _runningLog, _globalSettings);

                httpClient.Post(out var reply, true, out var isSuccessful);

                if (isSuccessful)
                {
                    _runningLog.LogMessage("CloudInterpreter : Parse", $"[Thread id: {Thread.CurrentThread.Name}] Request too old to process. Posted to the server.\n");
                    _runningLog.DebugLogMessage("CloudInterpreter : parse", $"[Thread id: {Thread.CurrentThread.Name}]  Request too old to process.  Posted to the server. It replied: {reply}.\n");
                    _runningLog.LogSession(serverRequestType.RequestId, $"CloudInterpreter : Request too old to process. Posted to the server. It replied: {reply}.\n");

                }
                else
                {
                    _runningLog.LogMessage("CloudInterpreter : Parse", $"[Thread id: {Thread.CurrentThread.Name}] Request too old to process. Could not POST to the server. See last log. Request completed. {reply}\n");
                    _runningLog.LogSession(serverRequestType.RequestId, $"CloudInterpreter : Request too old to process.  Could not POST to the server. See last log. Request completed. {reply}\n");
                }
            }
            catch (Exception ex)
            {
                _runningLog.LogError("CloudInterpreter : ProcessTooOdlRequest", $"Failed to post data to the server. Error: {ex}");
                _runningLog.LogSession(serverRequestType.RequestId ?? "", $"{nameof(CloudInterpreter)} :Failed to post data to the server. Error: {ex}");
            }
        }
        /// <summary>
        /// Tells the server that RequestHandler produced no usable result, with reason "empty".
        /// Errors are caught and logged, as in the age case.
        /// </summary>
        private void ProcessEmptyResponse(RequestParentalNagging serverRequestType)
        {
            _runningLog.LogError("CloudInterpreter : Parse", $"[Thread id: {Thread.CurrentThread.Name}]  Request: {serverRequestType.RequestId}  Has returned an empty reply with error!");
            _runningLog.LogSession(serverRequestType.RequestId, "CloudInterpreter : Has returned an empty reply with error!");

            try
            {
                var postJson = "{ \"offspringIndulgence\":{\"request_type\":\"VCRisOnFire\",\"request_id\":\"" + serverRequestType.RequestId + "\", \"reason\": \"empty\"}}";

                var httpClient = new HttpClientWorker(_globalSettings.GetServerUrl(), postJson, _runningLog, _globalSettings);

                httpClient.Post(out var reply, true, out var isSuccessful);

                if (isSuccessful)
                {
                    _runningLog.LogMessage("CloudInterpreter : Parse", $"[Thread id: {Thread.CurrentThread.Name}] Request: {serverRequestType.RequestId} Posted to the server. It replied: {reply}.\n");
                    _runningLog.LogSession(serverRequestType.RequestId, $"CloudInterpreter : Posted to the server. It replied: {reply}");
                }
                else
                {
                    _runningLog.LogMessage("CloudInterpreter : Parse", $"[Thread id: {Thread.CurrentThread.Name}] Request: {serverRequestType.RequestId} Failed to post data to the server. Refer to the latest log entry for details. Request completed.\n");
                    _runningLog.LogSession(serverRequestType.RequestId, $"CloudInterpreter : Failed to post data to the server. Refer to the latest log entry for details. Request completed.\n");
                }
            }
            catch (Exception e)
            {
                _runningLog.LogError("CloudInterpreter : ProcessEmptyResponse", $"Failed to post data to the server. Error: {e}");
                _runningLog.LogSession(serverRequestType.RequestId ?? "", $"{nameof(CloudInterpreter)} :Failed to post data to the server. Error: {e}");
            }
        }

        /// <summary>
        /// Sent when the server's JSON could not be read. No request id is known at that point, so
        /// the literal "NONE" is sent in its place.
        /// </summary>
        private void ProcessInvalidJsonResponse()
        {   
            try
            {
                var postJson = "{ \"offspringIndulgence\":{\"request_type\":\"VCRisOnFire\",\"request_id\":\"NONE\", \"reason\": \"CouldNotParse\"}}";

                var httpClient = new HttpClientWorker(_globalSettings.GetServerUrl(), postJson, _runningLog, _globalSettings);

                httpClient.Post(out var reply, true, out var isSuccessful);

                if (isSuccessful)
                {
                    _runningLog.LogError("CloudInterpreter : ProcessInvalidJsonResponse", $"[Thread id: {Thread.CurrentThread.Name}] Invalid JSON posted to the server. It replied: {reply}.\n");
                }
                else
                {
                    _runningLog.LogError("CloudInterpreter : ProcessInvalidJsonResponse", $"[Thread id: {Thread.CurrentThread.Name}] Could not POST invalid JSON to the server. See last log. Request completed.\n");
                }
            }
            catch (Exception e)
            {
                _runningLog.LogError("CloudInterpreter : ProcessInvalidJsonResponse", $"Failed to post data to the server. Error: {e}");
            }
        }

        /// <summary>
        /// True only when both conditions hold: the request time is before the cutoff, and the type
        /// is one of the seven listed names. The names are matched exactly and are case-sensitive.
        /// For example, "doctors" from two hours ago is dropped, while "Doctors", or any other type
        /// of the same age, is still processed.
        /// </summary>
        private bool RequestIsTooOld(string requestType, DateTime requestUtcTime, DateTime cutoff)
        {
            if (requestUtcTime < cutoff && new[] { "getpatients", "doctors", "appointmentsfreeslotsforbranch", "locations", "appointmenttypes", "professions", "allappointments" }.Contains(requestType))
            {
                return true;
            }

            return false;
        }
    }
}
