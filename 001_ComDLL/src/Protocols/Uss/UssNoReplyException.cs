using System;
namespace ComDLL.Protocols.Uss
{
    public class UssNoReplyException : Exception
    {
        /// <summary>
        /// Raised when a device does not reply to a request.
        /// </summary>
        public UssNoReplyException(string message) : base(message) { }
    }

}
