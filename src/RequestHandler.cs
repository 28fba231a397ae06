using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static IntegrateService.Schemas;
using Newtonsoft.Json;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.SocketReturns;
using Integrate.SharedSchemas.Requests;

namespace IntegrateService
{
    internal class RequestHandler
    {
        public readonly Log _runningLog;
        public readonly IntegrateServiceGlobalSettings _globalSettings;

        public RequestHandler(Log log, IntegrateServiceGlobalSettings globalSettings)
        {
            _runningLog = log;
            _globalSettings = globalSettings;
        }

        //  This method takes in the request object and it breaks
        // it up and calls the correct methods to process the request
        public void ProcessRequest(ServerRequestObject serverRequestObject, string requestJsonString, string threadName, out string pmsResponse)
        {
            // The out value is set first so the caller still gets valid empty JSON when anything
            // below throws and is only logged.
            pmsResponse = "{}";

            try
            {
                dynamic receivedJson = JsonConvert.DeserializeObject(requestJsonString); //  Converting to  an object for easier comparison

                // Tools must be registered or updated before the lookup loop below. GetTool can
                // only match ids that already exist in settings.
                UpdateTool(serverRequestObject);
                
                var threads = new List<Thread>();
                var workerReturns = new ReturnReturns(); //  This holds all of the return objects
                var reqType =  string.Empty; //   This is to hold the type of request
                var isMissingId = true; // If this is still true at the end it means the request was not sent to any integration
                dynamic failedIntegration = null;  // This is to add back to the returned ids so customer can know what integration had the failure

                //  Taking the first collection of requests, as there will only be one
                var request = serverRequestObject.Request.Requests.FirstOrDefault();
                // The dynamic JSON is read next to the typed object because the list of
                // integration ids is taken only from the raw request. Both assume the request
                // holds at least one entry, otherwise this line throws and the empty "{}" response
                // is kept.
                var requestJson = receivedJson.request.request[0];

                if (requestJson.integration_id != null)
                {
                    reqType = request.Type;
                    _runningLog.LogMessageWithExtraSeparator("RequestHandler :  ProcessRequest", "[Thread id: " + threadName + "] Received a request for: " + reqType);

                    //  Making sure they asked for a valid request
                    foreach (dynamic integrationPlaceholder in requestJson.integration_id)
                    {
                        string integrationId = (string) integrationPlaceholder; // The integration id provided by us
                        //  Creating a placeholder to save the db tool into when it is found. It is added outside of the foreach in case it is not found
                        Tool tool = new Tool();
                        
                        //  Cycling through all the different integration settings to return the proper one
                        foreach (RequestIntegration clientSideTool in serverRequestObject.Request.Integrations)
                        {
                            Tool potentialTool = _globalSettings.GetTool(clientSideTool.Id, clientSideTool.Name);

                            //  Checking if it is null to see if the search failed
                            if (potentialTool.IntegrationId != null && potentialTool.IntegrationId.Equals(integrationId)) {
                                tool = potentialTool;
                            }
                        }
                        
                        //  Trigger call requests are handed to a dedicated call worker
                        if (reqType.Equals("triggercall"))
                        {
                            //  Setting up the query for the call worker
                            Query query = new Query();
                            query.RequestId = tool.IntegrationId;
                            query.Request = (string) JsonConvert.SerializeObject(requestJson);
                            workerReturns.AddRequest(query);

                            //  Passing the object to the new thread
                            var callWorker = new CallWorker(_runningLog, _globalSettings, tool, workerReturns);
                            var threadStarter = new ThreadStart(callWorker.Start);
                            
                            //  Setting off a threaded item to do the request
                            var thread = new Thread(threadStarter);
                            thread.Start();

                            //  Done mostly as a precaution if the database tool id does not match any tools that recieved the request
                            //  This will only fire if the request actually went through
                            isMissingId = false; 

                            //  Adding the thread to the list to be joined once all the threads have been started
                            threads.Add(thread);
                        }
                        else if (tool.IntegrationId != null)
                        {
                            //  Setting up module to call thread and sending in a unique workerName
                            Query query = new Query();
                            query.RequestId = tool.IntegrationId;
                            query.Request = (string) JsonConvert.SerializeObject(requestJson);

                            // The worker name combines the caller's thread name and the
                            // integration id, so log lines from parallel workers can be told
                            // apart.
                            var socketCaster = new SocketCaster($"{threadName}.{tool.IntegrationId}", _runningLog, _globalSettings, tool, query, workerReturns);
                            var threadStarter = new ThreadStart(socketCaster.Start);
                            
                            //  Setting off a threaded item to do the request
                            var thread = new Thread(threadStarter);
                            thread.Start();

                            //  Done mostly as a precaution if the database tool id does not match any tools that recieved the request
                            //  This will only fire if the request actually went through
                            isMissingId = false; 

                            //  Adding the thread to the list to be joined once all the threads have been started
                            threads.Add(thread);
                        }
                        else
                        {
                            // Only the most recent unmatched request is kept. Earlier failures in
                            // the same request are overwritten.
                            failedIntegration = requestJson; //  This is only being saved for error reporting purposes
                        }
                    }
                }
                
                //  Instantiating empty string for response
                var responseJson = string.Empty;

                //  If it is still true it did not get sent to any integration properly, so add it back in the errors
                if (isMissingId)
                {
                    //  Create the error report for the PMS side to consume
                    var errorGenerator = new ErrorGenerator(this._runningLog);
                    errorGenerator.AddRequest(JsonConvert.SerializeObject(failedIntegration));

                    //  Adding the integration information for the failed integration as it was not otherwise available
                    try {
                        foreach (RequestIntegration clientSideTool in serverRequestObject.Request.Integrations)
                        {
                            foreach (dynamic integrationPlaceholder in failedIntegration.integration_id)
                            {
                                var integrationId = (string) integrationPlaceholder;
                                if (clientSideTool.Id.Equals(integrationId))
                                {
                                    errorGenerator.AddIntegrationSet(JsonConvert.SerializeObject(clientSideTool));
                                }
                            }
                        }
                    }
                    catch (Exception) {
                        _runningLog.DebugLogMessage("Error logs failed to add the specific integration info");
                    }
                    // The error report is only built when no thread was started. This means it is
                    // made only when every listed id failed or the request had no integration_id
                    // at all. In the second case failedIntegration is null, so the loop above
                    // throws and only the debug message is logged.
                    responseJson = JsonConvert.SerializeObject(errorGenerator.GetError(4));
                }

                //  Waiting for all the requests to come back before continuing the method
                foreach (var thread in threads) thread.Join();

                //  Getting data back from the individual messages that were returned from the threads. But waiting until all the threads are done to do so
                var returns = new List<SocketReturn>();
                workerReturns.ReadAllReturns(ref returns);

                // Each call adds the reply's items to responseJson, so every worker's reply is
                // kept. If there are no replies the error report, or the empty string, stays.
                foreach (SocketReturn socketReturn in returns) {
                    responseJson = TrimArrayCharacters(responseJson, socketReturn);
                }
                
                //  Wrapping the content for the clients
                responseJson = responseJson ?? "";
                pmsResponse = WrapResponse(reqType, responseJson);

                _runningLog.DebugLogMessage("RequestHandler : ProcessRequest", "[Thread id: " + threadName + "] Data returned from the PMS: \n" + pmsResponse);
            }
            catch (Exception ex)
            {
                _runningLog.LogError("RequestHandler : ProcessRequest",
                    "[Thread id: " + threadName + "]  ERROR! " + ex);
            }

            // A full collection is forced after every request, whether it succeeded or failed.
            GC.Collect();
        }

        /// <summary>
        /// Wraps the comma-joined items in a JSON array named after the request type. The match is
        /// case-sensitive and exact; "triggercall" from ProcessRequest is written under
        /// "triggerCall". The text is not checked, so responseJson must already be valid
        /// comma-separated JSON values.
        /// </summary>
        private static string WrapResponse(string requestType, string responseJson)
        {
            string pmsResponse;

            if (requestType.Equals("doctors")) //  Type of response only seen on doctors   
            {
                pmsResponse = "{ \"doctors\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("checkin")) //  Type of response only seen on checkins
            {
                pmsResponse = "{ \"appointments\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("arrival")) //  Type of response only seen on checkins
            {
                pmsResponse = "{ \"arrival\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("arrive_sms_consent")) //  Type of response only seen on checkins
            {
                pmsResponse = "{ \"arrive_sms_consent\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("demographics"))  //  Type of return only seen on demographic updates
            {
                pmsResponse = "{ \"demographics\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("ctquestions")) //  Type of response only seen on a ctq mdx request
            {
                pmsResponse = "{ \"ctquestions\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("locations")) //  Type of response only seen on a location mdx request
            {
                pmsResponse = "{ \"locations\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("addappointment"))
            {
                pmsResponse = "{ \"addappointment\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("appointmenttypes"))
            {
                pmsResponse = "{ \"appointmenttypes\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("updatepatient")) //  Type of return only seen on demographic updates
            {
                pmsResponse = "{ \"updatepatient\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("addpatient")) //  Type of return only seen on demographic updates
            {
                pmsResponse = "{ \"addpatient\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("getonepatient")) //  Type of response only seen on a ctq mdx request
            {
                pmsResponse = "{ \"getonepatient\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("getpatients")) //  Type of response only seen on a ctq mdx request
            {
                pmsResponse = "{ \"getpatients\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("cancelappointment"))
            {
                pmsResponse = "{ \"cancelappointment\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("getappointmentslots"))
            {
                pmsResponse = "{ \"getappointmentslots\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("appointmentsfreeslots"))
            {
                pmsResponse = "{ \"appointmentsfreeslots\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("addpatient"))
            {
                pmsResponse = "{ \"addpatient\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("getpatientsupdate"))
            {
                pmsResponse = "{ \"getpatientsupdate\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("appointmentsforpatient"))
            {
                pmsResponse = "{ \"appointmentsforpatient\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("appointmentsfreeslotsbydoctor"))
            {
                pmsResponse = "{ \"appointmentsfreeslotsbydoctor\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("addmessagetorecord"))
            {
                pmsResponse = "{ \"addmessagetorecord\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("appointmentsfreeslotsforbranch"))
            {
                pmsResponse = "{ \"appointmentsfreeslotsforbranch\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("confirmappoiment"))
            {
                pmsResponse = "{ \"confirmappoiment\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("bookedappointments"))
            {
                pmsResponse = "{ \"bookedappointments\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("arrivedappointments"))
            {
                pmsResponse = "{ \"arrivedappointments\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("cancelledappointments"))
            {
                pmsResponse = "{ \"cancelledappointments\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("allappointments"))
            {
                pmsResponse = "{ \"allappointments\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("addclinicalnote"))
            {
                pmsResponse = "{ \"addclinicalnote\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("professions")) //  Type of response only seen on pulling all available profession types
            {
                pmsResponse = "{ \"professions\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("remindertypes")) //  Type of response only seen on pulling all available reminder types
            {
                pmsResponse = "{ \"remindertypes\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("reminders"))
            {
                pmsResponse = "{ \"reminders\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("triggercall"))
            {
                pmsResponse = "{ \"triggerCall\":[" + responseJson + "]}";
            }
            else if (requestType.Equals("qrisk"))
            {
                pmsResponse = "{ \"qrisk\":[" + responseJson + "]}";
            }
            else
            {
                pmsResponse = "{ \"error\":[" + responseJson + "]}"; //  If nothing matches it means there was an error in the original request type
            }

            return pmsResponse;
        }
        
        /// <summary>
        /// Makes sure every client-side integration exists in settings and refreshes its stored
        /// config. A tool whose ClientId is null is created or updated through UpdateTool. Existing
        /// tools count as updated without being rewritten.
        /// </summary>
        private void UpdateTool(ServerRequestObject serverRequest)
        {
            foreach (RequestIntegration clientSideTool in serverRequest.Request.Integrations) {
            
                // Get the tool from DB or creates it up if it does not yet exist (updates the name of the tool each time it is requested so new db pulls are needed after this bit)
                var updated = false;
                // The lookup here uses only the id, while the config checks below use both id and
                // name. The later calls read state after any update made here.
                if (_globalSettings.GetTool(clientSideTool.Id).ClientId == null)
                {
                    _globalSettings.UpdateTool(clientSideTool.Type, clientSideTool.Id, clientSideTool.Name, clientSideTool.FileBackAsComment, clientSideTool.FilterOutVirtualAppointments, out updated);
                }
                else
                {
                    updated = true;
                }

                if (updated)
                {
                    //  Reaching here means all go so does not matter what happens next. If upload fails will try again later. If matches will be fine.
                    if (!_globalSettings.GetTool(clientSideTool.Id, clientSideTool.Name).ConfigStatus)
                    {       
                        var config = new Config
                        {
                            ConfigJson = JsonConvert.SerializeObject(clientSideTool)
                        };
                        _globalSettings.UpdateToolConfig(clientSideTool.Id, clientSideTool.Type, config, out var success);
                        _globalSettings.UpdateToolStatus(clientSideTool.Id, success, out var statusUpdated);
                    }
                    else 
                    {
                        //  Reaching here means all go so does not matter what happens next. If upload fails will try again later. If matches will be fine.
                        var config = new Config
                        {
                            ConfigJson = JsonConvert.SerializeObject(clientSideTool)
                        };
                        _globalSettings.UpdateToolConfig(clientSideTool.Id, clientSideTool.Type, config, out _);
                    }
                }
            }
        }
        
        /// <summary>
        /// Merges one worker reply into the running result. The reply's outer array and the array
        /// in each of its elements are both unwrapped and every inner item is re-serialized with
        /// its own [ ] trimmed. For example a reply of [[{"a":1}],[{"b":2}]] gives {"a":1},{"b":2}.
        /// The items are joined onto responseJson, so every reply that parses is kept. On a parse
        /// failure the text passed in comes back unchanged.
        /// </summary>
        private string TrimArrayCharacters(string responseJson, SocketReturn socketReturn) {
            // Null characters are stripped before parsing so the JSON reader does not fail on
            // them, and the cleaned text is written back to the reply object.
            socketReturn.ReturnJson = socketReturn.ReturnJson.Replace("\0", string.Empty);

            dynamic json = null;
            try {
                //  Used for removing array characters [ ] that the json response comes with  
                json = JsonConvert.DeserializeObject(socketReturn.ReturnJson);

                var list = new List<string>();
            
                //  Seeing if it is a multiple array
                foreach (dynamic jFirstObject in json)
                {       
                    foreach (dynamic jSecondObject in jFirstObject)
                    {
                        var tempObject = JsonConvert.SerializeObject(jSecondObject);
                        // Trim removes every leading and trailing bracket, so nested arrays at
                        // either edge of an item lose all of their outer brackets, not just one
                        // pair.
                        tempObject = tempObject.Trim('[', ']');
                        list.Add(tempObject);
                    }
                }

                if (!string.IsNullOrEmpty(responseJson)) list.Insert(0, responseJson);
                responseJson = string.Join(",", list.ToArray());
            }
            catch (JsonReaderException ex) {
                _runningLog.LogError("RequestHandler : TrimArrayCharacters", $" Error trying to parse the following Request Response: {socketReturn.ReturnJson}. Error: {ex}");
            }
            catch (Exception ex) {
                _runningLog.LogError("RequestHandler : TrimArrayCharacters", $" Error trying to parse the following Request Response: {socketReturn.ReturnJson}. Error: {ex}");
            }

            return responseJson;
        }
    }
}
