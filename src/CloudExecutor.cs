/*
 * Runs the endless call-home loop. Each round it holds the shared monitor lock, starts a new
 * CloudThread that posts an "alive" request, waits up to the interval, and then checks the stop
 * flag. Each CloudThread runs on its own thread, so a slow round can still be running when the
 * next one starts.
 */
using System.Threading;
using Integrate.SharedFunctions;

namespace IntegrateService
{
    class CloudExecutor
    {
        private readonly Log _runningLog;
        private readonly IntegrateServiceGlobalSettings _globalSettings;

        public CloudExecutor(Log log, IntegrateServiceGlobalSettings globalSettings)
        {
            _runningLog = log;
            _globalSettings = globalSettings;
        }

        public void Start()
        {
            _runningLog.LogMessage($"{nameof(CloudExecutor)} : Start", "Initiating continuous task: Checking for pending requests in the queue...");
            while (true)
            {
                lock (IntegrateServiceMonitor.Instance.LockObject)
                {
                    StartCloudThread("alive");

                    // Monitor.Wait releases the lock while it waits, so a Pulse on the same object
                    // ends the 6000 ms wait early and the stop flag is checked right away.
                    Monitor.Wait(IntegrateServiceMonitor.Instance.LockObject, Constants.CloudRequestIntervalMilliseconds);

                    if (IntegrateServiceMonitor.Instance.StopThreads)
                    {
                        break;
                    }
                }    
            }
        }

        private void StartCloudThread(string threadType)
        {
            var t = new Thread(new CloudThread(threadType, _runningLog, _globalSettings).Start);
           
            t.Start();
        }
        
    }
}
