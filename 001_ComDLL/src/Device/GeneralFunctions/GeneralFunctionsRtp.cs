using ComDLL.Util;
using log4net;
using System;
using System.Globalization;
using ComDLL.Device.DeviceParameters;
using ComDLL.Protocols.Rtp;

namespace ComDLL.Device.GeneralFunctions
{
    /// <summary>
    /// Class which meets the IGeneralFunctions interface for the RTP protocol.
    /// It gives methods for getting and setting parameters with the RTP protocol
    /// </summary>
    public class GeneralFunctionsRtp : IGeneralFunctions
    {
        private IProtocolManager protocolManager;

        public GeneralFunctionsRtp(IProtocolManager protocolManager)
        {
            this.protocolManager = protocolManager;
        }

        /// <summary>
        /// Should the optimized reading of parameter be used.
        /// If the plc program has this function they should use it!
        /// </summary>
        public bool UseOptimizedReading { get; set; }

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
            // Parameter 501, index 0 is read as status. Convert.ToInt32 throws FormatException if
            // the reply is not numeric.
            var retString = protocolManager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.GetParameter {0}, {1}", 501, 0));
            int intRet = Convert.ToInt32(retString);

            Log.DebugFormat("[USS GetStatus] {0}-{1}.", intRet, Enum.GetName(typeof(ConnectedStatus), intRet));
            return (ConnectedStatus)intRet;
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
        /// <param name="p">Entry which will be read. Also for the required returndata type!</param>
        public void ReadParameterValue(ParameterValue p)
        {
            // The data type is checked before any command is sent, so an unset type causes no
            // device traffic.
            if (p.Parameter.DataType == DataType.NotSet)
            {
                throw new ParameterException("Unable to read parameter value: Data type not set.");
            }

            var response = protocolManager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.GetParameter {0}, {1}", p.Parameter.ParameterNumber, p.Index));
           
            p.Value = TypeUtils.ConvertFromString(response, p.Parameter.DataType);
        }

        /// <summary>
        /// Method for setting the password
        /// </summary>
        /// <param name="passwordPnu">Password parameter number</param>
        /// <param name="password">The value of the password</param>
        /// <returns>true if password is set correctly, false otherwise</returns>
        public bool SetPassword(UInt16 passwordPnu, UInt32 password)
        {
            // The command is sent outside the try block, so transport exceptions propagate. Only a
            // numeric reply of 0 means success, any other number gives false.
            var response = protocolManager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.SetParameter {0}, {1}, {2}", passwordPnu, 0, password));
            try
            {
                var value = Convert.ToInt64(response);
                Log.DebugFormat("[RTP] SetPassword: {0}", value);
                if (value == 0)
                {
                    return true;
                }
            }
            catch (FormatException e)
            {
                Log.Warn("Unable to set password", e);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Write a list of ParameterValues into the device
        /// </summary>
        /// <param name="parameterList">The parameter list which should be written into device</param>
        public void WriteParameterList(ParameterList parameterList)
        {
            foreach (var pValue in parameterList.GetAllParameterValues())
            {
                // Every parameter uses a fixed timeout of 5000 ms.
                WriteParameterValue(pValue, 5000);
            }
        }

        /// <summary>
        /// Writes a value into a given entry (in with the device should be competent).
        /// The given timeout is used for the RTP command.
        /// </summary>
        /// <param name="p">Entry which will be written.</param>
        /// <param name="timeout">timeout for the RTP command in ms</param>
        public void WriteParameterValue(ParameterValue p, int timeout = 5000)
        {
            ushort pnu = p.Parameter.ParameterNumber;

            if (p.Parameter.DataType == DataType.NotSet)
            {
                throw new ParameterException("Unable to write parameter value: Data type not set.");
            }

            // rtp devices in casa are waiting for a value with american dot instead of comma. Valid syntax:
            // xxx.xxx but not xxx,xxx. Expecting newer firmware revisions to be invariant culture affected

            string valueString = String.Empty;

            // heavy workaround, as not decimals are transported
            if (p.Parameter.DataType == DataType.Float32)
            {
                // Float32 is formatted with the invariant culture so the device receives a dot,
                // for example 16.5 and not 16,5. Other types are formatted by string.Format in the
                // current culture.
                valueString = ((float)p.Value).ToString(CultureInfo.InvariantCulture);
            }

            // The reply is not evaluated, so a write is never confirmed here.
            protocolManager.RtpProtocol.SendRtpCommand(
                        string.Format("DORBETEC.SetParameter {0}, {1}, {2}", pnu, p.Index, (valueString != string.Empty)? valueString :p.Value ), timeout
            );
        }

        /// <summary>
        /// Write a parameter value into device without confirmation
        /// </summary>
        /// <param name="p">ParameterValue which will be written</param>
        public void WriteParameterValueWithoutConfirmation(ParameterValue p)
        {
            this.WriteParameterValue(p, 5000);
        }

        #region private methods

        /// <summary>
        /// Method for reading the ParameterList with an optimzied method
        /// </summary>
        /// <param name="parameterList">Parameter list which should be read</param>
        private void ReadParameterListOptimized(ParameterList parameterList)
        {
            // Split(' ')[0] takes only the command name "DORBETEC.GetParameter", and the list's
            // reading string follows it after a space.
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
