namespace ComDLL.Device
{
    /// <summary>
    /// Error registered on an Inverter
    /// </summary>
    public class DeviceError
    {
        /// <summary>
        /// Error code
        /// </summary>
        public uint ErrorCode { get; private set; }
        /// <summary>
        /// Time when the error occured.
        /// </summary>
        public uint TimeStamp { get; private set; }
        /// <summary>
        /// Name of the error.
        /// </summary>
        public string ErrorName { get; private set; }
        /// <summary>
        /// Device state before the error occurred.
        /// </summary>
        public byte DeviceStateBeforeError { get; private set; }
        /// <summary>
        /// Id of the error logger.
        /// </summary>
        public ushort ErrorLoggerId { get; private set; }
        /// <summary>
        /// Optional Value
        /// </summary>
        public int ShortValue { get; private set; }
        /// <summary>
        /// Indicates whether the error is extended or not.
        /// </summary>
        public bool IsExtendedError { get; private set; }
        /// <summary>
        /// Optional value
        /// </summary>
        public long LongValue { get; private set; }
        /// <summary>
        /// Optional value.
        /// </summary>
        public uint ProjectValue { get; private set; }
        public ushort StripState { get; private set; }
        /// <summary>
        /// Device control word
        /// </summary>
        public ushort ControlWord { get; private set; }
        /// <summary>
        /// Indicates when the error occured.
        /// </summary>
        public System.DateTime Date { get; private set; }
        /// <summary>
        /// The simplified error code
        /// </summary>
        public uint SimpleErrorCode { get; private set; }
        /// <summary>
        /// The simplified error code in hexadecimal format.
        /// </summary>
        public string SimpleErrorCodeHex { get { return SimpleErrorCode.ToString("X6"); } }
        /// <summary>
        /// Indicates the error type.
        /// </summary>
        public int ErrorType { get; private set; }

        /// <summary>
        /// Generates a new instance of DeviceError containing the data given as parameter.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="timeStamp"></param>
        /// <param name="errorName"></param>
        /// <param name="deviceStateBeforeError"></param>
        /// <param name="errorLoggerId"></param>
        /// <param name="shortValue"></param>
        /// <param name="extendedError"></param>
        /// <param name="longValue"></param>
        /// <param name="projectValue"></param>
        /// <param name="stripState"></param>
        /// <param name="controlWord"></param>
        public DeviceError(string errorCode, string timeStamp, string errorName, string deviceStateBeforeError,
            string errorLoggerId, string shortValue, string extendedError, string longValue, string projectValue,
            string stripState, string controlWord)
        {
            // The constructor takes every field as the text sent by the device, and each Convert
            // call throws FormatException or OverflowException when a field is not a plain number
            // in range.
            ErrorCode = System.Convert.ToUInt32(errorCode);
            TimeStamp = System.Convert.ToUInt32(timeStamp);
            // The device sends the name inside double quotes; every quote character is removed,
            // including any inside the name.
            ErrorName = errorName.Replace("\"", string.Empty);
            DeviceStateBeforeError = System.Convert.ToByte(deviceStateBeforeError);
            ErrorLoggerId = System.Convert.ToUInt16(errorLoggerId);
            ShortValue = System.Convert.ToInt32(shortValue);
            // Only the exact text "0" means not extended; any other value, including an empty
            // string, sets the flag.
            IsExtendedError = (extendedError.CompareTo("0") == 0) ? false : true;
            LongValue = System.Convert.ToInt64(longValue);
            ProjectValue = System.Convert.ToUInt32(projectValue);
            StripState = System.Convert.ToUInt16(stripState);
            ControlWord = System.Convert.ToUInt16(controlWord);
            // Date is derived from TimeStamp, so TimeStamp has to be assigned before this line.
            Date = Util.DateTimeUtils.UnixTimestampToDateTime(TimeStamp);
            ErrorType = ExtractErrorType(ErrorCode);
            SimpleErrorCode = ExtractSimpleErrorCode(ErrorCode);
        }

        /// <summary>
        /// Generates a string representation of the current DeviceError
        /// </summary>
        /// <returns>Error code + error name</returns>
        public override string ToString()
        {
            return Date + " - " + SimpleErrorCodeHex + " - " + ErrorName;
        }

        /// <summary>
        /// Extracts the error type from the Device error code.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        private int ExtractErrorType(uint errorCode)
        {
            int errorType = 0;

            // The hex text is padded to eight digits: 0x0A001234 gives "0a001234".
            string hexErrorCode = System.Convert.ToString(errorCode, 16).PadLeft(8, '0'); //Transforma a hexadecimal de 32 bits

            // The first two hex digits are parsed as hex. For code 0x12345678 the result is 0x12.
            int.TryParse(hexErrorCode.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out errorType);

            return errorType;
        }

        /// <summary>
        /// Extracts the simple error code from the device error code 
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        private uint ExtractSimpleErrorCode(uint errorCode)
        {
            string hexErrorCode = System.Convert.ToString(errorCode, 16).PadLeft(8, '0');

            // Everything after the first two hex digits is read back as hex. 0x12345678 gives
            // 0x345678.
            return System.Convert.ToUInt32(hexErrorCode.Substring(2), 16);
        }
    }
}
