using ComDLL.Connection;
using ComDLL.ConnectionSettings;
using ComDLL.Protocols.Rtp;
using ComDLL.Protocols.Uss;
using ComDLL.XModem;
using System;

namespace ComDLL.Device
{ 
    /// <summary>
    /// Owns the connection and the RTP, USS and XModem protocols. UssAddress is null when USS
    /// is not used.
    /// </summary>
    public interface IProtocolManager
    {
        /// <summary>
        /// Callbacks invoked when a connect or a disconnect is detected.
        /// </summary>
        Action ConnectDetectedHandler { get; set; }
        bool ConnectedState { get; }
        IConnection Connection { get; }
        Action DisconnectDetectedHandler { get; set; }
        OperationMode Mode { get; }
        RtpProtocol RtpProtocol { get; }
        byte? UssAddress { get; }
        bool UssEnabled { get; }
        UssProtocol UssProtocol { get; }
        XModemProtocol XModemProtocol { get; }


        bool Disconnect();
        IConnection GetConnection();
        /// <summary>
        /// waitTimeout is the wait before reconnecting, e.g. while a device reboots.
        /// </summary>
        void Reconnect(int waitTimeout);
        void ReopenCom(OperationMode operationMode);
        /// <summary>
        /// The culture passed in is used by the pinging; StopPinging ends it.
        /// </summary>
        void StartPinging(System.Globalization.CultureInfo culture);
        void StopPinging();
    }
}
