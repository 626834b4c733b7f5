using System;

namespace ComDLL.Device
{
    /// <summary>
    /// Exception throw by Devices.
    /// </summary>
    public class DeviceException : Exception
    {
        /// <summary>
        /// Generates a new instance of type DeviceException
        /// </summary>
        /// <param name="message">Exception message.</param>
        public DeviceException(string message) : base(message) { }

        /// <summary>
        /// Generates a new instance of type DeviceException
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException"></param>
        public DeviceException(string message, Exception innerException) : base(message, innerException) { }
    }
}
