using System;
using ComDLL.Protocols.Rtp;
using log4net;
using System.Reflection;
using ComDLL.Protocols.Uss;

namespace ComDLL.Device
{
    /// <summary>
    /// Simple device allowing basic operations on a device which is connected to the laptop directly
    /// </summary>
    public class SimpleDevice
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IProtocolManager protocolManager;

        private DeviceStatus status;

        public byte UssAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// The write task used for ChangePWE-Task
        /// </summary>
        public enum WriteTask
        {
            /// <summary>
            /// Writing only 16 Bit
            /// </summary>
            Write16Bit = 0,

            /// <summary>
            /// Writing 32 Bit
            /// </summary>
            Write32Bit = 1
        }
        /// <summary>
        /// Executes the connect command on the selected IProtocolManager
        /// 
        /// </summary>
        /// <remarks>Convenience constructor without RTP type, which will then default to USS!</remarks>
        /// <param name="protocolManager"></param>
        /// <exception cref="DeviceException">If protocolManager == null or USS not enabled</exception>
        public SimpleDevice(IProtocolManager protocolManager)
        {
            // Starts out disconnected until Connect succeeds.
            status = DeviceStatus.Disconnected;

            if (protocolManager != null)
            {
                this.protocolManager = protocolManager;
            }
            else
            {
                Log.Error("[Simple Device constructor] Protocol Manager is null");
                throw new DeviceException("Protocol Manager is null");
            }

            // Only USS devices are accepted, so UssAddress.Value always has a value here.
            if (this.protocolManager.UssEnabled)
            {
                UssAddress = protocolManager.UssAddress.Value;
            }
            else
            {
                Log.Error("[Simple Device constructor] USS Protocol not enabled. Verify connection settings.");
                throw new DeviceException("USS Protocol not enabled. Verify connection settings.");
            }
        }

        /// <summary>
        /// Convenience method for connection
        /// </summary>
        public bool Connect()
        {
            return Connect(true);
        }
        /// <summary>
        /// Connect to comport. Used for initial connection.
        /// If checkConnected is true, a validation message is send to check if a device is physically connected
        /// </summary>
        /// <param name="checkConnected"></param>
        /// <returns></returns>
        public bool Connect(bool checkConnected)
        {
            bool passed;
            try
            {
                // Only a USS no-reply counts as a failed attempt. Any other exception from
                // connecting or sending propagates to the caller.
                protocolManager.GetConnection().Connect();
                if (checkConnected)
                {
                    // A telegram without a task only checks that a device at this address answers.
                    passed = protocolManager.UssProtocol.SendNoTask();
                }
                else
                {
                    passed = true;
                }
            }
            catch (UssNoReplyException)
            {
                passed = false;
            }

            if (passed)
            {
                status = DeviceStatus.Connected;
                return true;
            }
            else
            {
                Log.Warn("Connect attempt to simple device failed.");
                // A failed attempt disconnects the manager, which stops pinging and may close a
                // shared serial port.
                protocolManager.Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        public bool Disconnect()
        {
            var ret = protocolManager.Disconnect();
            status = DeviceStatus.Disconnected;
            return ret;
        }

        /// <summary>
        /// Get Starter status
        /// </summary>
        /// <returns>Connection status</returns>
        public ConnectedStatus GetStatus()
        {
            // Parameter 501, index 0 holds the status word. It is cast to ConnectedStatus without
            // a range check, so an undefined value logs an empty name.
            ConnectedStatus connectedStatus = (ConnectedStatus)protocolManager.UssProtocol.RequestPWEArray(501, 0);
            Log.InfoFormat("[SimpleDevice] Status: {0} - {1}", connectedStatus, Enum.GetName(typeof(ConnectedStatus), connectedStatus));
            return connectedStatus;
        }

        /// <summary>
        /// Executes the ReadParameter-Task
        /// </summary>
        /// <param name="parameterNumber">The PNU/the parameter number</param>
        /// <param name="index">The parameter index</param>
        /// <returns>The read value</returns>
        public uint ReadParameterValue(ushort parameterNumber, byte index)
        {
            // Scratch PZD buffer of 12 bytes that is thrown away after the call.
            byte[] emptyPZD = new byte[UssProtocol.PZD_LENGTH];
            return this.ReadParameterValue(parameterNumber, index, ref emptyPZD);
        }
        /// <summary>
        /// Executes the ReadParameter-Task
        /// </summary>
        /// <param name="parameterNumber">The PNU/the parameter number</param>
        /// <param name="index">The index</param>
        /// <param name="pzd">Referenced byte[] which contains the PZD of the response</param>
        /// <returns></returns>
        public uint ReadParameterValue(ushort parameterNumber, byte index, ref byte[] pzd)
        {
            return protocolManager.UssProtocol.RequestPWEArray(parameterNumber, index, ref pzd);
        }
        /// <summary>
        /// Executes the WriteParameter-Task
        /// </summary>
        /// <param name="parameterNumber">The PNU/the parameter number</param>
        /// <param name="index">The index</param>
        /// <param name="value">Value which will be written into device</param>
        /// <param name="writeTask">Standard is 32Bit - there are two tasks to write a parameter</param>
        /// <returns>The written value which shouldbe then confirmed by other methods</returns>
        public uint WriteParameterValue(ushort parameterNumber, byte index, uint value, WriteTask writeTask = WriteTask.Write32Bit)
        {
            byte[] emptyPZD = new byte[UssProtocol.PZD_LENGTH];
            return this.WriteParameterValue(parameterNumber, index, value, ref emptyPZD, writeTask);
        }
        /// <summary>
        /// Executes the WriteParameter-Task
        /// </summary>
        /// <param name="parameterNumber">The PNU/the parameter number</param>
        /// <param name="index">The index</param>
        /// <param name="value">Value which will be written into device</param>
        /// <param name="pzd">Referenced byte[] which will be used for PZD. Used to save time on creating and receiving a 12 byte long empty PZD.</param>
        /// <param name="writeTask">Standard is 32Bit - there are two tasks to write a parameter</param>
        /// <returns>The written value which should be then confirmed by other methods</returns>
        public uint WriteParameterValue(ushort parameterNumber, byte index, uint value, ref byte[] pzd, WriteTask writeTask = WriteTask.Write32Bit)
        {
            // Throws DeviceException when the manager has no USS protocol, for example after
            // Disconnect has cleared it.
            if (protocolManager.UssProtocol != null)
            {

                uint newValue = 0;
                if (writeTask == WriteTask.Write32Bit)
                {
                    newValue = protocolManager.UssProtocol.ChangePWEArrayDWord(parameterNumber, index, value, ref pzd);
                }
                else
                {
                    // In 16-bit mode Convert.ToUInt16 throws OverflowException for values above
                    // 65535, for example 70000.
                    newValue = protocolManager.UssProtocol.ChangePWEArrayWord(parameterNumber, index, Convert.ToUInt16(value), ref pzd);
                }

                Log.InfoFormat("[SimpleDevice] WriteParameterValue({0},{1},{2})={3}", parameterNumber, index, value, newValue);
                return newValue;
            }
            else
            {
                Log.Warn("Unable to write parameter value. USS protocol not initialized.");
                throw new DeviceException("Unable to write parameter value. USS protocol not initialized.");
            }
        }

        /// <summary>
        /// Registers an event delegate, which fires if an USS telegram is sent
        /// </summary>
        /// <param name="ussConnection_TelegramSent"></param>
        /// <returns>true if registration was successfull, false otherwise</returns>
        public bool RegisterUssTelegramSent(UssProtocol.TelegramSentEventHandler ussConnection_TelegramSent)
        {
            // Handlers attach to the current UssProtocol object. When the manager rebuilds its
            // protocols they stay on the old object. Returns false instead of throwing when no USS
            // protocol exists.
            if (protocolManager.UssProtocol != null)
            {
                protocolManager.UssProtocol.TelegramSent += ussConnection_TelegramSent;
                return true;
            }
            else
            {
                Log.Warn("Unable to register USS event - no USS connection");
                return false;
            }
        }

        /// <summary>
        /// Unregisters an event delegate, which fires if an USS telegram is sent
        /// </summary>
        /// <param name="ussConnection_TelegramSent"></param>
        /// <returns>true if deregistration was successfull, false otherwise</returns>
        public bool UnregisterUssTelegramSent(UssProtocol.TelegramSentEventHandler ussConnection_TelegramSent)
        {
            // Removing a handler that was never added has no effect but still returns true.
            if (protocolManager.UssProtocol != null)
            {
                protocolManager.UssProtocol.TelegramSent -= ussConnection_TelegramSent;
                return true;
            }
            else
            {
                Log.Warn("Unable to unregister USS event - no USS connection");
                return false;
            }
        }

        /// <summary>
        /// Registers an event delegate, which fires if an USS telegram is received
        /// </summary>
        /// <param name="ussConnection_TelegramReceived"></param>
        /// <returns>true if registration was successfull, false otherwise</returns>
        public bool RegisterUssTelegramReceived(UssProtocol.TelegramReceivedEventHandler ussConnection_TelegramReceived)
        {
            if (protocolManager.UssProtocol != null)
            {
                protocolManager.UssProtocol.TelegramReceived += ussConnection_TelegramReceived;
                return true;
            }
            else
            {
                Log.Warn("Unable to register USS event - no USS connection");
                return false;
            }
        }

        /// <summary>
        /// Unregisters an event delegate, which fires if an USS telegram is received
        /// </summary>
        /// <param name="ussConnection_TelegramReceived"></param>
        /// <returns>true if deregistration was successfull, false otherwise</returns>
        public bool UnregisterUssTelegramReceived(UssProtocol.TelegramReceivedEventHandler ussConnection_TelegramReceived)
        {
            if (protocolManager.UssProtocol != null)
            {
                protocolManager.UssProtocol.TelegramReceived -= ussConnection_TelegramReceived;
                return true;
            }
            else
            {
                Log.Warn("Unable to unregister USS event - no USS connection");
                return false;
            }
        }

        /// <summary>
        /// Registers an event delegate, which fires if a timeout occurs
        /// </summary>
        /// <param name="ussConnection_TimeoutOccurred"></param>
        /// <returns>true if registration was successfull, false otherwise</returns>
        public bool RegisterUssTimeoutOccurred(UssProtocol.TimeOutEventHandler ussConnection_TimeoutOccurred)
        {
            if (protocolManager.UssProtocol != null)
            {
                protocolManager.UssProtocol.TimeOut += ussConnection_TimeoutOccurred;
                return true;
            }
            else
            {
                Log.Warn("Unable to register USS event - no USS connection");
                return false;
            }
        }

        /// <summary>
        /// Unregisters an event delegate, which fires if a timeout occurs
        /// </summary>
        /// <param name="ussConnection_TimeoutOccurred"></param>
        /// <returns>true if deregistration was successfull, false otherwise</returns>
        public bool UnregisterUssTimeoutOccurred(UssProtocol.TimeOutEventHandler ussConnection_TimeoutOccurred)
        {
            if (protocolManager.UssProtocol != null)
            {
                protocolManager.UssProtocol.TimeOut -= ussConnection_TimeoutOccurred;
                return true;
            }
            else
            {
                Log.Warn("Unable to unregister USS event - no USS connection");
                return false;
            }
        }
    }
}
