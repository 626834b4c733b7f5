/*
 * Exceptions that carry the Rtp command string along with the message; the no-response subtype
 * adds no data, so callers can catch that case separately.
 */
using System;

namespace ComDLL.Protocols.Rtp
{
    public class RtpException : Exception
    {
        public string Command
        {
            get;
            private set;
        }

        public RtpException( string message, string command ) : base( message )
        {
            Command = command;
        }
    }

    public class RtpNoResponseException : RtpException
    {
        public RtpNoResponseException( string message, string command )
            : base( message, command )
        {
        }
    }
}
