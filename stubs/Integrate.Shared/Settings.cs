// Replaces the maker's shared library (Integrate.SharedFunctions), written from its callers in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.ServiceManagement;
using Newtonsoft.Json;

namespace Integrate.SharedFunctions
{
    public class FileManager
    {
        private readonly Log _log;

        public FileManager(Log log)
        {
            _log = log;
        }

        public bool DoesFileExist(string path)
        {
            var exists = File.Exists(path);
            _log.DebugLogMessage("FileManager", $"{path} exists: {exists}");
            return exists;
        }
    }

    /// <summary>
    /// Writes and reads the service's settings file as JSON (keys as JsonConvert's defaults give them).
    /// </summary>
    public class SharedSettingsWorker
    {
        private readonly Log _log;
        private readonly FileManager _fileManager;

        public SharedSettingsWorker(Log log, FileManager fileManager)
        {
            _log = log;
            _fileManager = fileManager ?? new FileManager(log);
        }

        public void GenerateIntegrateServiceSettings(string path, MivabexServices service, int port, bool debug,
            string[] sites, string serverUrl, string mivabexClientId)
        {
            var settings = new IntegrateServiceSettings
            {
                Port = port,
                Debug = debug,
                Sites = sites,
                ServerUrl = serverUrl,
                MivabexClientId = mivabexClientId
            };
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(settings, Formatting.Indented));
            _log.LogMessage("SharedSettingsWorker", $"{service} settings template written to {path}");
        }

        public IntegrateServiceSettings GetIntegrateServiceSettings(string path)
        {
            if (!_fileManager.DoesFileExist(path))
            {
                _log.LogError("SharedSettingsWorker", $"No settings file at {path}");
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<IntegrateServiceSettings>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                _log.LogError("SharedSettingsWorker", $"Could not read the settings at {path}: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// The settings every service keeps while it runs; the derived class names the integration and
    /// gives the site list.
    /// </summary>
    public class BaseGlobalSettings
    {
        private int _port;
        private string _serverUrl;
        private string _mivabexId;
        private bool _debug;

        public string IntegrationName { get; protected set; }
        public List<Site> Sites { get; protected set; }

        public int GetPort() => _port;
        public void SetPort(int port) => _port = port;
        public List<Site> GetSites() => Sites;
        public void SetSites(List<Site> sites) => Sites = sites;
        public string GetServerUrl() => _serverUrl;
        public void SetServerUrl(string serverUrl) => _serverUrl = serverUrl;
        public string GetMivabexId() => _mivabexId;
        public void SetMivabexId(string mivabexId) => _mivabexId = mivabexId;
        public bool GetDebug() => _debug;
        public void SetDebug(bool debug) => _debug = debug;

        public bool SiteExists(string siteId)
        {
            return Sites.Any(site => site.SiteId == siteId);
        }
    }
}
