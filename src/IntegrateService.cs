/*
 * Runs the service host. OnStart reads a settings JSON file into one shared
 * IntegrateServiceGlobalSettings object. It then starts four background threads, a UDP announcer,
 * a UDP receiver, a socket server and a cloud executor, and gives each the same log and settings
 * object. If the settings file is missing or has no port or sites, startup calls Stop() before any
 * thread starts. OnStop and OnShutdown both call Terminate, which signals the monitor, stops the
 * receiver and socket server, and then joins each non-null thread field before logging its
 * message.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.ServiceManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace IntegrateService
{
    public partial class IntegrateService : ServiceBase
    {
        /// <summary>
        /// This single instance is passed by reference to every worker built in OnStart, so a tool
        /// added or updated by one worker is seen by the others.
        /// </summary>
        private readonly IntegrateServiceGlobalSettings _globalSettings = new IntegrateServiceGlobalSettings();
        private Log _log;
        private Thread _udpAnnouncerThread;
        private Thread _udpReceiverThread;
        private Thread _socketServerThread;
        private Thread _cloudExecutorThread;
        /// <summary>
        /// The socket server and UDP receiver are kept as fields, unlike the announcer and cloud
        /// executor, because Terminate must call Stop on them.
        /// </summary>
        private IntegrateServiceSocketServer _integrateSocketServer;
        private UdpReceiver _udpReceiver;

        public IntegrateService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // The monitor is set up before any worker thread exists. Terminate later calls
            // NotifyAllThreads on the same singleton.
            IntegrateServiceMonitor.Instance.Initialize();

            // This must run before any worker starts. It replaces JsonConvert's global defaults,
            // so every later JsonConvert call in the process that passes no settings of its own
            // uses snake_case property names.
            ConfigureJsonSerialization();
            // The log is tagged with the file version read from the running assembly's file.
            _log = new Log(MivabexServices.Integrate, FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
            _log.LogMessage("OnStart", "Service starting");
            _log.DebugLogMessage("OnStart", $"TLS version: {ServicePointManager.SecurityProtocol}");

            var path = @"C:\Mivabex\Integrate\Settings\IntegrateServiceSettings.json";

            // On non-Windows hosts the OSVersion string starts with "Unix", so the settings are
            // read from the /etc path instead.
            if (Environment.OSVersion.ToString().Contains("Unix"))
                path = @"/etc/mivabex/integrate/settings/Settings.json";

            var fileManager = new FileManager(_log);
            var settingsWorker = new SharedSettingsWorker(_log, null);

            // When the file is missing, a template is written to that same path and the service
            // stops, so an operator has to fill it in and start the service again.
            if (!fileManager.DoesFileExist(path))
            {
                settingsWorker.GenerateIntegrateServiceSettings(
                    path, 
                    MivabexServices.Integrate, 
                    Constants.PortNumber, 
                    false, 
                    new[] { "default" }, 
                    string.Empty, 
                    string.Empty);
                _log.LogError("IntegrateService : OnStart",
                              $"Settings file missing. A blank template has been created at {path}");
                // Stop() only requests the stop. The return keeps the rest of OnStart from
                // starting threads.
                Stop();
                return;
            }

            var settingsObj = settingsWorker.GetIntegrateServiceSettings(path);

            // A null result, a port below 1 (0 or negative) or an empty Sites array all end
            // startup the same way.
            if(settingsObj == null || settingsObj.Port < 1 || settingsObj.Sites.Length == 0)
            {
                _log.LogError("IntegrateService : OnStart",
                              $"Settings file at {path} is missing required settings please update");
                Stop();
                return;
            }

            _globalSettings.SetPort(settingsObj.Port);
            _globalSettings.SetSites(Integrate.SharedSchemas.Site.StringListToSiteList(settingsObj.Sites.ToList()));
            _globalSettings.SetServerUrl(settingsObj.ServerUrl);
            _globalSettings.SetMivabexId(settingsObj.MivabexClientId);
            _globalSettings.SetDebug(settingsObj.Debug);
            // The debug flag is copied to the log, so the DebugLogMessage calls below follow the
            // file's setting.
            _log.SetDebug(_globalSettings.GetDebug());

            _log.DebugLogMessage("OnStart", "Starting UDP announcer");
            // Each worker starts in its own try block, so if one fails to build or start, the
            // error is logged and the rest still start.
            try
            {
                // The announcer uses the fixed port 31333. UdpReceiver binds a different port,
                // 31337.
                var announcer = new SharedUdpAnnouncer(31333, _globalSettings.IntegrationName, _log, _globalSettings);
                _udpAnnouncerThread = new Thread(announcer.Start);
                _udpAnnouncerThread.Start();
            }
            catch (Exception ex)
            {
                _log.LogError("OnStart : Error message: " + ex);
            }

            _log.DebugLogMessage("OnStart", "Starting UDP reciver");
            try
            {
                _udpReceiver = new UdpReceiver(_log, _globalSettings);
                _udpReceiverThread = new Thread(_udpReceiver.Start);
                _udpReceiverThread.Start();
            }
            catch (Exception ex)
            {
                _log.LogError("OnStart : Error message: " + ex);
            }

            _log.DebugLogMessage("OnStart", "Starting SOCKET server");
            try
            {
                _integrateSocketServer = new IntegrateServiceSocketServer(_log, _globalSettings);
                _socketServerThread = new Thread(_integrateSocketServer.Start);
                _socketServerThread.Start();
            }
            catch (Exception ex)
            {
                _log.LogError("OnStart : Error message: " + ex);
            }
            
            _log.DebugLogMessage("OnStart", "Starting CLOUD connector");
            try
            {
                var cloudExecutor = new CloudExecutor(_log, _globalSettings);
                _cloudExecutorThread = new Thread(cloudExecutor.Start);
                _cloudExecutorThread.Start();
            }
            catch (Exception ex)
            {
                _log.LogError("OnStart : Error message: " + ex);
            }
        }

        protected override void OnStop()
        {
            Terminate("Service manually stopped");
        }

        protected override void OnShutdown()
        {
            Terminate("Service stopping per computer shutdown");
        }

        private void ConfigureJsonSerialization()
        {
            // The lambda captures this one settings instance, so each read of DefaultSettings
            // returns the same object.
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new SnakeCaseNamingStrategy()
                }
            };
            JsonConvert.DefaultSettings = () => settings;
        }
        
        private void Terminate(string message = "Service exiting.")
        {
            // The monitor is notified and the two listeners stopped before the Joins, because Join
            // blocks until each thread's Start method returns. UdpReceiver.Stop, for example,
            // cancels its loop and wakes its wait so that its thread can end.
            IntegrateServiceMonitor.Instance.NotifyAllThreads();
            _udpReceiver?.Stop();
            _integrateSocketServer?.Stop();
            _udpAnnouncerThread?.Join();
            _socketServerThread?.Join();
            _cloudExecutorThread?.Join();
            _udpReceiverThread?.Join();
            
            // The message is logged only after every Join has returned.
            _log.LogMessage("IntegrateService : Terminate", message);
        
        }
    }
}
