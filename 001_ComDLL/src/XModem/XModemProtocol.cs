using ComDLL.Connection;

namespace ComDLL.XModem
{
    /// <summary>
    /// Holds the serial link while ProtocolManager runs it in XModem mode, where the USS and RTP
    /// protocols are not usable.
    /// </summary>
    public class XModemProtocol
    {
        public ComConnection Connection { get; private set; }

        public XModemProtocol(ComConnection connection)
        {
            Connection = connection;
        }
    }
}
