namespace IntegrateService
{
    class Constants
    {
 
        /// <summary>
        /// Not used by the socket server, which takes its port from settings.
        /// </summary>
        public const int PortNumber = 7470;

        /// <summary>
        /// Wait between "alive" calls, 6 seconds.
        /// </summary>
        public const int CloudRequestIntervalMilliseconds = 6000;

    }
}
