/*
 * Owns one device connection and builds the protocol objects that run over it, choosing them by
 * operation mode and by whether a USS address was given. In normal operation a USS address yields
 * a USS protocol plus an RTP protocol carried over a USS transport layer, while no address yields
 * RTP straight over the connection; XModem mode keeps only an XModem protocol and needs a serial
 * connection. CreateProtocols runs again whenever the connection or mode changes, as ReopenCom and
 * SetConnection do, because the protocol objects are built from the connection in force. Pinging,
 * the connect and disconnect handlers and the connected state all go through the active protocol:
 * USS when enabled, RTP otherwise.
 */
using System;
using System.Globalization;
using ComDLL.Connection;
using ComDLL.Protocols.Rtp;
using ComDLL.Protocols.Uss;
using ComDLL.XModem;
using log4net;
using System.Reflection;

namespace ComDLL.Device
{
    /// <summary>
    /// Class which handles protocols based on different connections.
    /// </summary>
    public class ProtocolManager : IProtocolManager
    {
        #region Private fields

        /// <summary>
        /// Current link; replaced by ReopenCom and SetConnection and set to null by
        /// ClearConnection.
        /// </summary>
        private IConnection connection;

        // Event Handling
        private Action connectDetectedHandler;

        /// <summary>
        /// Both handlers are kept here so StartPinging can register and StopPinging can unregister
        /// the same delegates on the active protocol.
        /// </summary>
        private Action disconnectDetectedHandler;

        /// <summary>
        /// Decides in CreateProtocols which protocols exist; only ReopenCom changes it after
        /// construction.
        /// </summary>
        private OperationMode mode;

        #endregion

        /// <summary>
        /// Instances come only through the internal constructor below.
        /// </summary>
        private ProtocolManager()
        {
        }

        /// <summary>
        /// A null ussAddress means RTP over a socket transport layer; a value enables USS and is
        /// also the address the RTP transport uses.
        /// </summary>
        internal ProtocolManager(byte? ussAddress, IConnection connection, OperationMode mode)
        {
            UssAddress = ussAddress;
            this.connection = connection;
            this.mode = mode;
            // UssAddress, connection, mode and UssEnabled must all be set before CreateProtocols
            // reads them.
            UssEnabled = ussAddress.HasValue;
            CreateProtocols();

            string ussAd;
            if (ussAddress.HasValue)
            {
                // Concatenation prints the byte, so address 3 gives "3"; a null address is logged
                // as the word null instead.
                ussAd = string.Empty + ussAddress;
            }
            else
            {
                ussAd = "null";
            }
            Log.InfoFormat("Created Protocol Manager for {0}, USS address {1}", connection.GetName(), ussAd);
        }

        /// <summary>
        /// Returns true if connected, returns false otherwise
        /// </summary>
        public bool ConnectedState
        {
            get
            {
                // Reads the pinger from USS when enabled, else from RTP; with no pinger the state
                // is false.
                var pinger = UssEnabled ? UssProtocol.pinger : RtpProtocol.pinger;

                return pinger != null ? pinger.ConnectionStatus : false;
            }
        }

        /// <summary>
        /// StartPinging hands this delegate to the active protocol, so a value set after
        /// StartPinging is not registered until StartPinging runs again.
        /// </summary>
        public Action ConnectDetectedHandler
        {
            get
            {
                return connectDetectedHandler;
            }
            set
            {
                connectDetectedHandler = value;
            }
        }

        public Action DisconnectDetectedHandler
        {
            get
            {
                return disconnectDetectedHandler;
            }
            set
            {
                disconnectDetectedHandler = value;
            }
        }

        /// <summary>
        /// USS address of the device. Can be null if USS is disabled.
        /// </summary>
        public byte? UssAddress { get; private set; }

        /// <summary>
        /// Uss enabled or not
        /// </summary>
        public bool UssEnabled { get; private set; }

        /// <summary>
        /// Set only in normal operation with a USS address; null after Disconnect or
        /// ClearConnection.
        /// </summary>
        public UssProtocol UssProtocol
        {
            get;
            private set;
        }

        /// <summary>
        /// In normal operation built over USS or over the socket transport; null in XModem mode and
        /// after Disconnect.
        /// </summary>
        public RtpProtocol RtpProtocol
        {
            get;
            private set;
        }

        /// <summary>
        /// Set only in XModem mode.
        /// </summary>
        public XModemProtocol XModemProtocol
        {
            get;
            private set;
        }

        public IConnection Connection
        {
            get
            {
                return connection;
            }
        }

        public OperationMode Mode
        {
            get
            {
                return mode;
            }
        }

        #region Public Methoden

        /// <summary>
        /// Closes the serial port, reopens it with the settings for the new mode and rebuilds the
        /// protocols; a non-serial connection throws before anything is touched.
        /// </summary>
        public void ReopenCom(OperationMode operationMode)
        {
            if (!(connection is ComConnection))
            {
                throw new ProtocolException("XModem not supported on Ethernet!");
            }

            // The old port is closed before a new ComConnection is opened on the same port name.
            connection.Disconnect();
            mode = operationMode;

            var comConnection = connection as ComConnection;

            switch (mode)
            {
                case OperationMode.NormalOperation:
                    // The other managers on the port get the new normal-operation connection.
                    connection = new ComConnection(comConnection.PortName, 115200, System.IO.Ports.Parity.Even, 8, System.IO.Ports.StopBits.One);
                    ConnectionManager.Instance.XModemFinished(this, (ComConnection)connection);
                    break;

                case OperationMode.XModem:
                    // ConnectionManager is told before the port reopens without parity, whereas
                    // normal operation uses even parity and informs it afterwards.
                    ConnectionManager.Instance.XModemStarted(this, comConnection.PortName);
                    connection = new ComConnection(comConnection.PortName, 115200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                    break;
            }

            // The port is opened before CreateProtocols builds the protocols on it.
            connection.Connect();
            CreateProtocols();
        }

        /// <summary>
        /// Acts only on the active protocol, mirroring StartPinging.
        /// </summary>
        public void StopPinging()
        {
            if (UssEnabled)
            {
                UssProtocol.UnregisterConnectDetectedHandler(ConnectDetectedHandler);
                UssProtocol.UnregisterDisconnectDetectedHandler(DisconnectDetectedHandler);
                UssProtocol.StopPinging();
            }
            else
            {
                RtpProtocol.UnregisterConnectDetectedHandler(ConnectDetectedHandler);
                RtpProtocol.UnregisterDisconnectDetectedHandler(DisconnectDetectedHandler);
                RtpProtocol.StopPinging();
            }
        }

        public void StartPinging(CultureInfo culture)
        {
            if (UssEnabled)
            {
                // Pinging starts first; null handlers are skipped rather than registered.
                UssProtocol.StartPinging(culture);

                if (ConnectDetectedHandler != null)
                {
                    UssProtocol.RegisterConnectDetectedHandler(ConnectDetectedHandler);
                }
                if (DisconnectDetectedHandler != null)
                {
                    UssProtocol.RegisterDisconnectDetectedHandler(DisconnectDetectedHandler);
                }
            }
            else
            {
                RtpProtocol.StartPinging(culture);

                if (ConnectDetectedHandler != null)
                {
                    RtpProtocol.RegisterConnectDetectedHandler(ConnectDetectedHandler);
                }
                if (DisconnectDetectedHandler != null)
                {
                    RtpProtocol.RegisterDisconnectDetectedHandler(DisconnectDetectedHandler);
                }
            }
        }

        /// <summary>
        /// Only socket connections are closed; a serial port stays open. Either way the calling
        /// thread then blocks for waitTimeout milliseconds.
        /// </summary>
        public void Reconnect(int waitTimeout)
        {
            if (connection is SocketConnection)
            {
                connection.Disconnect();
            }
            else
            {
                //do NOTHING (OBSOLETE way of reconnecting com port, but maybe life purposes)
            }
            System.Threading.Thread.Sleep(waitTimeout);
        }

        /// <summary>
        /// disconnect this Protocol manager
        /// </summary>
        public bool Disconnect()
        {
            // disconnect the protocols
            if (UssProtocol != null)
            {
                // Pinging is stopped on both protocols, since with USS enabled both exist.
                UssProtocol.StopPinging();
            }
            if (RtpProtocol != null)
            {
                RtpProtocol.StopPinging();
            }

            // The protocol properties stay null until SetConnection or ReopenCom rebuilds them.
            UssProtocol = null;
            RtpProtocol = null;
            XModemProtocol = null;

            // Socket connections are closed at once; serial ports can carry several USS addresses
            // and are tracked per port name in ConnectionManager.Instance.ComDevices.
            if (connection is SocketConnection)
            {
                connection.Disconnect();

                return true;
            }
            else
            {
                // Any exception in this block is swallowed, for example the cast of a null
                // UssAddress, and Disconnect still returns true.
                try
                {
                    // this exception handling is in, because of the time when ethernet can use other frames than USS, nothing is done within com connections
                    var comConnection = connection as ComConnection;

                    // remove this device under its com port
                    ConnectionManager.Instance.ComDevices[comConnection.PortName].Remove((byte)UssAddress);
                    Log.InfoFormat("Disconnected Protocol Manager for {0}", comConnection.PortName);

                    // if no other devices are connected over this port, close the port
                    if (ConnectionManager.Instance.ComDevices[comConnection.PortName].Count == 0)
                    {
                        ConnectionManager.Instance.ComDevices.Remove(comConnection.PortName);

                        connection.Disconnect();

                        return true;
                    }
                }
                catch
                {
                }

                // Also returned when other devices keep the port open, so true does not mean the
                // port was closed.
                return true;
            }
        }

        #endregion Public Methoden

        #region Setter Getter

        public IConnection GetConnection()
        {
            return connection;
        }

        /// <summary>
        /// Drops the connection and all protocols without closing anything; a later SetConnection
        /// rebuilds them in normal operation.
        /// </summary>
        internal void ClearConnection()
        {
            connection = null;
            UssProtocol = null;
            RtpProtocol = null;
            XModemProtocol = null;
        }

        /// <summary>
        /// Ignored in XModem mode, so the XModem link is kept; in normal operation the protocols
        /// are rebuilt on the given connection.
        /// </summary>
        internal void SetConnection(ComConnection connection)
        {
            if (Mode == OperationMode.NormalOperation)
            {
                this.connection = connection;

                CreateProtocols();
            }
        }

        #endregion Setter Getter

        #region private methods

        /// <summary>
        /// Builds the protocols for the current Mode; protocols the mode cannot use are set to
        /// null.
        /// </summary>
        private void CreateProtocols()
        {
            switch (Mode)
            {
                case OperationMode.NormalOperation:
                    XModemProtocol = null;
                    if (UssEnabled)
                    {
                        UssProtocol = new UssProtocol(connection, UssAddress.Value);
                        // RTP uses this same UssProtocol as its transport, so both share one link
                        // and one address.
                        RtpProtocol = new RtpProtocol(new UssTransportLayer(UssProtocol, UssAddress.Value));
                    } else
                    {
                        // Without USS, RTP runs over the connection through a socket transport
                        // layer, whatever the connection type.
                        RtpProtocol = new RtpProtocol(new SocketTransportLayer(connection));
                    }
                    break;

                case OperationMode.XModem:
                    // null all other protocols, because they are not usable during xmodem operation
                    UssProtocol = null;
                    RtpProtocol = null;

                    // XModem needs a ComConnection; any other connection throws here after USS and
                    // RTP were already set to null.
                    if (connection is ComConnection)
                    {
                        XModemProtocol = new XModemProtocol(connection as ComConnection);
                    } else
                    {
                        throw new ProtocolException("Serial connection required for XModem!");
                    }
                    break;
            }
        }

        #endregion private methods

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
