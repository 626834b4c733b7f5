using System;

namespace ComDLL.Device.DeviceParameters
{
    /// <summary>
    /// Thrown when a parameter value cannot be read or written.
    /// </summary>
    public class ParameterException : Exception
    {
        public ParameterException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when the device did not confirm a written value in time.
    /// </summary>
    public class ParameterWriteTimeoutException : ParameterException
    {
        public ParameterWriteTimeoutException(string message) : base(message) { }
    }
}
