using ComDLL.Util;
using log4net;
using System;
using System.Diagnostics;
using ComDLL.Device.DeviceParameters;

namespace ComDLL.Device.GeneralFunctions
{
    /// <summary>
    /// Class which meets the IGeneralFunctions interface for the Uss protocol.
    /// It gives methods for getting and setting parameters with the uss protocol
    /// </summary>
    public class GeneralFunctionsUss : IGeneralFunctions
    {
        protected IProtocolManager protocolManager;

        public GeneralFunctionsUss(IProtocolManager protocolManager)
        {
            this.protocolManager = protocolManager;
            // A manager without a USS address makes .Value throw InvalidOperationException.
            this.UssAddress = protocolManager.UssAddress.Value;
        }

        /// <summary>
        /// Should the optimized reading of parameter be used.
        /// If the plc program has this function they should use it!
        /// </summary>
        public bool UseOptimizedReading { get; set; }

        /// <summary>
        /// The address for sending Uss messages
        /// </summary>
        public byte UssAddress
        { 
            get;
            private set;
        }

        /// <summary>
        /// Parameter number of the password parameter
        /// </summary>
        public ushort PasswordPnu { get; set; }

        /// <summary>
        /// Get the status of comosa (RDY flag etc)
        /// </summary>
        /// <returns>ConnectedStatus</returns>
        public ConnectedStatus GetStatus()
        {
            uint ret = protocolManager.UssProtocol.RequestPWEArray(501, 0);
            Log.InfoFormat("[USS GetStatus] {0}-{1}.", ret, Enum.GetName(typeof(ConnectedStatus), ret));
            return (ConnectedStatus)ret;
        }

        /// <summary>
        /// Method for Reading a ParameterList from the device
        /// </summary>
        /// <param name="parameterList">Parameter list which should be read</param>
        public void ReadParameterList(ParameterList parameterList)
        {
            if (UseOptimizedReading)
            {
                ReadParameterListOptimized(parameterList);
            }
            else
            {
                ReadParameterListStandard(parameterList);
            }
        }

        /// <summary>
        /// Read a single ParameterValue from device
        /// </summary>
        /// <param name="p">ParameterValue which will be read. Also determinates the required returndata type</param>
        public void ReadParameterValue(ParameterValue p)
        {
            Log.InfoFormat("[USS] Reading parameter({0},{1})", p.Parameter.ParameterNumber, p.Index);

            // The request is sent before the data type is checked, so an unset type still causes a
            // bus read before the exception.
            uint value = protocolManager.UssProtocol.RequestPWEArray(p.Parameter.ParameterNumber, p.Index);

            if (p.Parameter.DataType == DataType.NotSet)
            {
                throw new ParameterException("Unable to read parameter value: Data type not set.");
            }

            var type = TypeUtils.GetCorrespondingType(p.Parameter.DataType);
            p.Value = TypeUtils.UIntToType(value, type);

            Log.InfoFormat("[USS] Read parameter {0}.{1}. Value: {2}", p.Parameter.ParameterNumber, p.Index, p.Value);
        }

        /// <summary>
        /// Method for setting the password
        /// </summary>
        /// <param name="passwordPnu">Password parameter number</param>
        /// <param name="password">The value of the password</param>
        /// <returns>true if password is set correctly, false otherwise</returns>
        public bool SetPassword(UInt16 passwordPnu, UInt32 password)
        {
            try
            {
                // The password is written as Unsigned32 at index 0 without confirmation. Any
                // exception gives false.
                WriteParameterValueWithoutConfirmation(new ParameterValue(
                    new DeviceParameter(passwordPnu, "Paswort", string.Empty, 1, DataType.Unsigned32, 1,
                        new ParameterBoundaries(0, 0), MeasurementUnit.None,
                        new ParameterFlags(false, Location.SR, PasswordLevel.All, false)), 0, password));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Write a list of ParameterValues into the device
        /// </summary>
        /// <param name="parameterList">The parameter list which should be written into device</param>
        public void WriteParameterList(ParameterList parameterList)
        {
            foreach (var pValue in parameterList.GetAllParameterValues())
            {
                WriteParameterValue(pValue, 5000);
            }
        }

        /// <summary>
        /// Writes a value into a given entry (in with the device should be competent) and confirms it by the value of the response
        /// </summary>
        /// <param name="p">ParameterValue which will be written.</param>
        /// <param name="timeout">timeout for waiting for the confirmation in ms</param>
        public void WriteParameterValue(ParameterValue p, int timeout = 5000)
        {
            // The password parameter skips the confirmation loop. Until PasswordPnu is set it is
            // 0, so parameter number 0 takes this path too.
            if (p.Parameter.ParameterNumber == PasswordPnu)
            {
                WriteParameterValueWithoutConfirmation(p);
            }
            else
            {
                if (p.Parameter.DataType == DataType.NotSet)
                {
                    throw new ParameterException("Unable to write parameter value: Data type not set.");
                }

                var type = TypeUtils.GetCorrespondingType(p.Parameter.DataType);
                uint value = TypeUtils.TypeToUInt(p.Value, type);

                Stopwatch sw = new Stopwatch();
                sw.Start();
                // The value is rewritten until the device echoes it back. At least one write
                // happens even with a timeout of 0. Equals compares boxed values, so p.Value must
                // have exactly the type GetCorrespondingType returns, or it never matches and the
                // loop ends in a timeout.
                do
                {
                    var response = protocolManager.UssProtocol.ChangePWEArrayDWord(
                                    p.Parameter.ParameterNumber,
                                    p.Index,
                                    value);

                    object objResponse = TypeUtils.UIntToType(response, type);

                    Log.DebugFormat("[USS] WriteParameter({0},{1}). Response: {2}.", p.Parameter.ParameterNumber, p.Index, objResponse);
                    if (objResponse.Equals(p.Value))
                    {
                        return;
                    }
                } while (sw.ElapsedMilliseconds < timeout);

                // Reached only when no echo matched within the timeout.
                throw new ParameterWriteTimeoutException(string.Format("WriteParameterValue: Received value does not equal the set one and timed out after {0}ms", timeout));
            }
        }

        /// <summary>
        /// Write a parameter value into device without confirmation
        /// </summary>
        /// <param name="p">ParameterValue which will be written</param>
        public void WriteParameterValueWithoutConfirmation(ParameterValue p)
        {
            if (p.Parameter.DataType == DataType.NotSet)
            {
                throw new ParameterException("Unable to write parameter value: Data type not set.");
            }

            var type = TypeUtils.GetCorrespondingType(p.Parameter.DataType);
            uint value = TypeUtils.TypeToUInt(p.Value, type);

           
            var response = protocolManager.UssProtocol.ChangePWEArrayDWord(p.Parameter.ParameterNumber, p.Index, value);

            object objResponse = TypeUtils.UIntToType(response, type);

            Log.DebugFormat("[USS] WriteParameter({0},{1}). Response: {2}.", p.Parameter.ParameterNumber, p.Index, objResponse);
        }

        #region private methods

        /// <summary>
        /// Method for reading the ParameterList with an optimzied method
        /// </summary>
        /// <param name="parameterList">Parameter list which should be read</param>
        private void ReadParameterListOptimized(ParameterList parameterList)
        {
            // Optimized reading goes through the RTP protocol, which the manager tunnels over the
            // USS transport.
            var command = string.Format("{0} {1}", "DORBETEC.GetParameter {0}, {1}".Split(' ')[0], parameterList.GetStringForReading());
            var result = protocolManager.RtpProtocol.CallSpecialFunctionArray(command, new Type[] { typeof(string) });

            parameterList.UpdateValues(result);
        }

        /// <summary>
        /// Method for reading the ParameterList with standard reading
        /// </summary>
        /// <param name="parameterList">Parameter list which should be read</param>
        private void ReadParameterListStandard(ParameterList parameterList)
        {
            foreach (var pValue in parameterList.GetAllParameterValues())
            {
                ReadParameterValue(pValue);
            }
        }

        #endregion private methods

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
