namespace IntegrateService
{
    class Constants
    {
 
        /// <summary>
        /// The default port, written into a new settings template; the socket server uses the settings.
        /// </summary>
        public const int PortNumber = 7470;

        /// <summary>
        /// Wait between "alive" calls, 6 seconds.
        /// </summary>
        public const int CloudRequestIntervalMilliseconds = 6000;

    }
}
