using System;

namespace ComDLL.Device
{
    /// <summary>
    /// Exception thrown when Oscilloscope encounters a problem.
    /// </summary>
    public class OscilloscopeException : Exception
    {
        /// <summary>
        /// Generates a new instance of OscilloscopeException
        /// </summary>
        /// <param name="message"></param>
        public OscilloscopeException(string message) : base(message) { }
    }
}
