/*
 * Pairs each RTP reply type with its opening and closing text. A bare CR LF reply is Simple, while
 * a brace or quote after the opening CR LF marks a compound reply that must end with the same
 * character before CR LF.
 */
using System.Collections.Generic;

namespace ComDLL.Protocols.Rtp
{
    public enum TransmissionType
    {
        Simple,
        CompoundDefault,
        CompoundString
    }

    public static class TransmissionData
    {
        public static Dictionary<TransmissionType, string> BeginMarker = new Dictionary<TransmissionType, string>()
        {
            {TransmissionType.Simple, "\r\n"},
            {TransmissionType.CompoundDefault, "\r\n{"},
            {TransmissionType.CompoundString, "\r\n\""},
        };

        public static Dictionary<TransmissionType, string> EndMarker = new Dictionary<TransmissionType, string>()
        {
            {TransmissionType.Simple, "\r\n"},
            {TransmissionType.CompoundDefault, "}\r\n"},
            {TransmissionType.CompoundString, "\"\r\n"},
        };
    }
}
