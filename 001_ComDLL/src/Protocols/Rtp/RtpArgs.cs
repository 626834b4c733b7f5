/*
 * Event arguments that carry one Rtp command string, set at construction and read-only afterwards.
 */
using System;

namespace ComDLL.Protocols.Rtp
{
    public class RtpArgs : EventArgs
    {
        private string rtpStringData;
        public string RtpStringData
        {
            get { return rtpStringData; }
        }

        public RtpArgs(string rtpCommand)
        {
            rtpStringData = rtpCommand;
        }
    }
}
