// Replaces the maker's shared library (Integrate.SharedFunctions), written from its callers in src/.
using System;
using System.IO;
using Integrate.SharedSchemas;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// Appends timestamped lines to the service's log file, and a request's session lines to a file
    /// named after its request id. Debug lines are written only after SetDebug(true).
    /// </summary>
    public class Log
    {
        private static readonly object FileLock = new object();
        private readonly string _folder;
        private readonly string _mainFile;
        private readonly string _version;
        private bool _debug;

        public Log(MivabexServices service, string version)
        {
            // The same test OnStart uses to pick the settings path.
            _folder = Environment.OSVersion.ToString().Contains("Unix")
                ? $"/var/log/mivabex/{service.ToString().ToLowerInvariant()}/"
                : $@"C:\Mivabex\{service}\Logs\";
            _mainFile = Path.Combine(_folder, $"{service}.log");
            _version = version;
        }

        public void SetDebug(bool debug)
        {
            _debug = debug;
        }

        public void LogMessage(string message) => LogMessage(null, message);

        public void LogMessage(string source, string message) => Write(_mainFile, "INFO", source, message);

        public void LogError(string message) => LogError(null, message);

        public void LogError(string source, string message) => Write(_mainFile, "ERROR", source, message);

        public void DebugLogMessage(string message) => DebugLogMessage(null, message);

        public void DebugLogMessage(string source, string message)
        {
            if (_debug)
                Write(_mainFile, "DEBUG", source, message);
        }

        public void LogMessageWithExtraSeparator(string source, string message)
        {
            Write(_mainFile, "INFO", source, message + Environment.NewLine + new string('-', 80));
        }

        public void LogSession(string requestId, string message)
        {
            var file = string.IsNullOrEmpty(requestId) ? _mainFile : Path.Combine(_folder, $"{requestId}.log");
            Write(file, "SESSION", null, message);
        }

        private void Write(string file, string level, string source, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{_version}] " +
                       (source == null ? "" : source + " : ") + message + Environment.NewLine;
            lock (FileLock)
            {
                Directory.CreateDirectory(_folder);
                File.AppendAllText(file, line);
            }
        }
    }
}
