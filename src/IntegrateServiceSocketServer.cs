/*
 * Listens on the port from settings, not on the Constants default. Each received message is handed
 * to a new thread that runs IntegrateServiceSocketParser with the client socket. The override
 * returns as soon as that thread starts.
 */
using System.Net.Sockets;
using System.Threading;
using Integrate.SharedFunctions;

namespace IntegrateService
{
    class IntegrateServiceSocketServer: AsyncSocketServer
    {
        private readonly IntegrateServiceGlobalSettings _globalSettings;
      
        public IntegrateServiceSocketServer(Log log, IntegrateServiceGlobalSettings globalSettings) 
        {
            // RunningLog is a member of AsyncSocketServer, and it is set here so that both the
            // base class and the parser threads use the same log.
            RunningLog = log;
            _globalSettings = globalSettings;
        }

        public void Start()
        {
            StartListening(_globalSettings.GetPort());
        }
        
        protected override void ParseReceivedMessage(Socket socketHandler, string socketReceivedString)
        {
            var remoteClient = new Thread(new IntegrateServiceSocketParser(socketReceivedString, socketHandler, RunningLog, _globalSettings).Start);
            remoteClient.Start();
        }
    }
}
