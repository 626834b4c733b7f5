using System;
using System.Collections.Generic;

namespace ComDLL.Device.DeviceParameters
{
    /// <summary>
    /// One record of the data logger.
    /// </summary>
    public class LoggerEntry
    {
        /// <summary>
        /// Unix time stamp of the record
        /// </summary>
        public uint TimeStamp { get; set; }

        /// <summary>
        /// Seconds since the previously logged record
        /// </summary>
        public ushort Duration { get; set; }

        /// <summary>
        /// TimeStamp as date
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Logged values, in the order of the requested parameters
        /// </summary>
        public List<ParameterValue> Values { get; set; }
    }
}
