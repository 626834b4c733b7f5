using System;
using log4net;

namespace ComDLL.Util
{
    /// <summary>
    /// Writes tagged log lines at a level named by text, so callers can pick the level at run
    /// time.
    /// </summary>
    public static class LogUtils
    {
        /// <summary>
        /// Writes "[tag] message" to the logger at the named level ("info"). Any other name logs
        /// at debug.
        /// </summary>
        public static void Log(ILog log, string level, string message, string tag)
        {
            string line = string.Format("[{0}] {1}", tag, message);

            switch (level.ToLowerInvariant())
            {
                case "info":
                    log.Info(line);
                    break;
                default:
                    log.Debug(line);
                    break;
            }
        }

        /// <summary>
        /// Writes count bytes of data from offset as hex, e.g. "02-0E-80", at the named level.
        /// </summary>
        public static void LogBytes(ILog log, string level, byte[] data, int offset, int count, string tag)
        {
            Log(log, level, BitConverter.ToString(data, offset, count), tag);
        }
    }
}
