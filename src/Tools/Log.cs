/*
 * Exposes an NLog logger, requested again from LogManager on each access.
 */
using NLog;

namespace BluBoxControlServer.Tools
{
    internal static class Log
    {
        public static Logger Instance
        {
            get
            {
                return LogManager.GetCurrentClassLogger();
            }
        }
    }
}
