/*
 * Carries that byte link over a TCP socket using the IPv4 address family. The constructor shortens
 * dotted IPv4 text by stripping leading zeros. Connect builds a fresh socket and sets the
 * connected flag, and Disconnect checks that flag. Send and Receive pass byte ranges straight to
 * the socket and log them. The timeout getters and setters act on the current socket, so they need
 * Connect to have run first.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;

using log4net;
using ComDLL.ConnectionSettings;
using ComDLL.Util;

namespace ComDLL.Connection
{
    public class SocketConnection : IConnection
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Socket socket;

        public int Port { get; private set; }
        public string Host { get; private set; }

        public bool Connected
        {
            get
            {
                return connected;
            }
        }

        private bool connected = false;

        public SocketConnection(string host, int port)
        {
            // Only text that parses as an IPv4 address is rewritten; host names and IPv6 text are
            // kept as given.
            if (IsIpv4(host))
            {
                host = RemoveLeadingZeros(host);
            }

            this.Host = host;
            this.Port = port;

            Log.Info("Socket object created.");
        }

        public void Connect()
        {
            // Reconnecting while open first shuts down and closes the old socket before the field
            // is replaced.
            if ((socket != null) && socket.Connected)
            {
                Disconnect();
            }

            // A new socket is built on every Connect, so a timeout set through SetReceiveTimeout
            // before reconnecting is lost, and the receive timeout falls back to 30000.
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // set receiving timeout to 30s if there isn't a specific value yet
            if (socket.ReceiveTimeout == 0)
            {
                socket.ReceiveTimeout = 30000;
            }

            try
            {
                socket.Connect(
                    Host,
                    Port
                    );
            }
            catch (Exception)
            {
                // On failure the new socket is closed and the exception rethrown, so the connected
                // flag is not set by this call.
                socket.Close();
                throw;
            }

            connected = true;

            Log.InfoFormat("Connected to {0}:{1}", Host, Port);
        }

        public int Receive(byte[] buffer, int index, int maxRetries)
        {
            // Reads at most the rest of the buffer from index onward; a result of 0 means the peer
            // closed the stream, and a receive timeout surfaces as a SocketException.
            int receivedBytes = socket.Receive(buffer, index, (buffer.Length - index), SocketFlags.None);

            LogUtils.LogBytes(Log, "debug", buffer, 0, receivedBytes, "TcpReceive");

            return receivedBytes;
        }

        public bool Send(byte[] data, int offset, int count)
        {
            try
            {
                // The method returns true whenever Socket.Send does not throw; a failure is logged
                // and rethrown, so false is never returned.
                int sentBytes = socket.Send(data, offset, count, SocketFlags.None);

                if (Log.IsDebugEnabled)
                {
                    LogUtils.LogBytes(Log, "debug", data, offset, count, "TcpSend");
                }

                return true;
            }
            catch (Exception e)
            {
                // Renders the failed bytes as hyphen-separated hex, e.g. bytes 0x01 and 0xAB
                // become "01-AB".
                String bytes = BitConverter.ToString(data, offset, count);
                Log.Error("Socket sending error. Data to be sent: " + bytes, e);

                throw;
            }
        }

        public void Disconnect()
        {
            if (connected)
            {
                // The flag is cleared before Shutdown, so even if Shutdown throws, the socket is
                // still closed and a later Disconnect only logs a warning.
                connected = false;
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
                finally
                {
                    socket.Close();
                }
                Log.InfoFormat("Successfully disconnected {0}:{1}", Host, Port);

            }
            else
            {
                // Calling Disconnect when not connected only logs a warning and throws nothing.
                Log.WarnFormat("Cannot disconnect. No conection establised to {0}:{1}", Host, Port);
            }
        }

        public string GetName()
        {
            return Host + ':' + Port.ToString();
        }

        public void SetReceiveTimeout(int timeout)
        {
            socket.ReceiveTimeout = timeout;
        }

        public void SetSendTimeout(int timeout)
        {
            socket.SendTimeout = timeout;
        }

        public int GetReceiveTimeout()
        {
            return socket.ReceiveTimeout;
        }

        public int GetSendTimeout()
        {
            return socket.SendTimeout;
        }

        private bool IsIpv4(string host)
        {
            IPAddress address;

            if (IPAddress.TryParse(host, out address))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return true;
                }
            }
            
            return false;
        }

        private string RemoveLeadingZeros(string host)
        {
            return Regex.Replace(host, "0*([0-9]+)", "${1}");
        }
    }
}
