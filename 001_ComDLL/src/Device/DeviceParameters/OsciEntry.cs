using System.Collections.Generic;

namespace ComDLL.Device.DeviceParameters
{
    /// <summary>
    /// One sample of the oscilloscope.
    /// </summary>
    public class OsciEntry
    {
        /// <summary>
        /// Number of the sample
        /// </summary>
        public int Time { get; set; }

        /// <summary>
        /// Traced values (ParameterValue), in the order of the traced channels
        /// </summary>
        public List<object> Values { get; set; }
    }
}
