/*
 * Message-only exception raised when a data logger command fails.
 */
using System;

namespace ComDLL.Device
{
    public class DataLoggerException : Exception
    {
        public DataLoggerException(String message)
            :
            base(message) { }
    }
}
