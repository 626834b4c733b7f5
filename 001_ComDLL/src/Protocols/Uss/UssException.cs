using System;
namespace ComDLL.Protocols.Uss
{
    /// <summary>
    /// Raised when a field is accessed on a block that has no PKW part.
    /// </summary>
    public class UssException : Exception
    {
        public UssException(string message) :base(message) { }
    }

}
