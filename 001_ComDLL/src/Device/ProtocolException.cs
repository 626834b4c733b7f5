using System;

namespace ComDLL.Device
{
    /// <summary>
    /// Internal exception type used for protocol-level failures.
    /// </summary>
    class ProtocolException : Exception
    {
        public ProtocolException(string message) : base(message) { }
    }
}
