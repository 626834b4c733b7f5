/*
 * Holds the parameters for an Ethernet or a serial link. The USS flag and USS address that both
 * kinds share sit in the base class.
 */
using System;
using System.IO.Ports;

namespace ComDLL.ConnectionSettings
{
    public abstract class ConnectionSettingsBase
    {
        public bool UseUssProtocol { get; set; }
        public byte UssAddress { get; set; }

        protected ConnectionSettingsBase()
        {
        }
    }

    public class EthernetConnectionSettings : ConnectionSettingsBase
    {
        public string IpAddress { get; set; }
        public ushort Port { get; set; }

        public override string ToString()
        {
            return String.Format("{0}:{1}", this.IpAddress, this.Port);
        }
    }

    public class SerialConnectionSettings : ConnectionSettingsBase
    {
        public String ComPort { get; set; }
        public Parity Parity { get; set; }
        public int BaudRate { get; set; }

        public override string ToString()
        {
            // Serial settings print as port and USS address, e.g. "COM3:5", unlike Ethernet
            // settings, which print IP and TCP port.
            return String.Format("{0}:{1}", this.ComPort, this.UssAddress);
        }
    }
}
