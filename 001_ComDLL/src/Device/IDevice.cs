using System;
using System.Collections.Generic;
using System.Linq;

using ComDLL.Device.DeviceParameters;
using ComDLL.Device.DeviceErrors;
using ComDLL.Protocols.Rtp;
using ComDLL.Protocols.Uss;
using ComDLL.Device.GeneralFunctions;

namespace ComDLL.Device
{
    /// <summary>
    /// A firmware major number used as a reference value when telling devices apart.
    /// </summary>
    public static class DeviceConstants
    {
        public const int SOLSR_FW_MAJOR = 300;
    }

    /// <summary>
    /// Represents a data logger providing functions to GET and SET logging options
    /// </summary>
    public interface IDataLogger
    {
        /// <summary>
        /// Returns a list of logger entries representing the logged values
        /// </summary>
        /// <param name="fromDate">specifies data from this date</param>
        /// <param name="toDate">specifies data to this date</param>
        /// <param name="parameters">list of parameters resembling the logged values</param>
        /// <param name="timeout">timeout to wait until the logging information is available. Default is 60000 ms</param>
        /// <returns>list of logger entries</returns>
        List<DeviceParameters.LoggerEntry> GetLoggedValues(DateTime fromDate, DateTime toDate, DeviceParameters.ParameterList parameters, int timeout = 60000);

        /// <summary>
        /// Returns the logger status
        /// </summary>
        /// <returns>returns 1 if logger is running, otherwise 0</returns>
        int GetStatus();

        /// <summary>
        /// Defines the parameters to be logged
        /// </summary>
        /// <param name="parameters">list of parameters for which the logging should be performed</param>
        /// <returns>returns true if successful</returns>
        bool SetLoggedParameters(DeviceParameters.ParameterList parameters);

        /// <summary>
        /// Defines the interval in which the values are going to be logged
        /// </summary>
        /// <param name="seconds">time of data logging interval in seconds</param>
        void SetLoggingInterval(int seconds);

        /// <summary>
        /// Starts logging
        /// </summary>
        void Start();

        /// <summary>
        /// Stops logging
        /// </summary>
        void Stop();
    }

    /// <summary>
    /// Identity data of a connected device.
    /// </summary>
    public interface IDeviceProperties
    {
        /// <summary>
        /// Represents a property which indicates whether the device is a converter or a starter
        /// </summary>
        /// <value>Returns "Umrichter" or Softstarter"</value>
        string DeviceType { get; }

        /// <summary>
        /// Represents a property containing the firmware version of a device
        /// </summary>
        string FirmwarePackageVersion { get; }

        /// <summary>
        /// Represents a property containing the serial number of a device
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// This is read from the device and not derived locally.
        /// </summary>
        string MacAddress { get; }
        string ParametersCacheFilePath { get; set; }

        void Reset();
    }

    /// <summary>
    /// Per-PNU metadata lookups backed by ParametersList, which is keyed by parameter number.
    /// </summary>
    public interface IDeviceParameters
    {
        List<UInt16> GetParameterNumbers();

        /// <summary>
        /// GetParameterValue and CreateParameterValue both take a PNU and an array index; index 0
        /// is used for non-array parameters.
        /// </summary>
        ParameterValue GetParameterValue(ushort pnu, ushort index);

        ParameterValue CreateParameterValue(ushort pnu, ushort index);

        DeviceParameter ReadParameterInfo(ushort pnu);

        string GetName(ushort pnu);

        DataType GetDataType(ushort pnu);

        int GetDataTypeSize(ushort pnu);

        ushort GetArraySize(ushort pnu);

        ParameterBoundaries GetBoundaries(ushort pnu);

        float GetDecimalFactor(ushort pnu);

        string GetDescription(ushort pnu);

        MeasurementUnit GetMeasurementUnit(ushort pnu);

        ParameterFlags GetFlags(ushort pnu);

        SortedDictionary<ushort, DeviceParameters.DeviceParameter> ParametersList { get; set; }
    }

    /// <summary>
    /// Receives the raw status process data bytes each time they change.
    /// </summary>
    public delegate void StatusDataChangedEventHandler(object sender, byte[] statusData);

    public interface IDevice
    {
        /// <summary>
        /// Specifies the file path where the parameters are cached
        /// </summary>
        string CacheFilePath { get; set; }

        /// <summary>
        /// Provides all data logger relevant functions, i.e. GET and SET logging options
        /// </summary>
        IDataLogger DataLogger { get; }

        /// <summary>
        /// Provides functions to GET and SET parameter properties
        /// </summary>
        IDeviceProperties Properties { get; }

        /// <summary>
        /// Provides functions to GET and SET parameters
        /// </summary>
        IDeviceParameters Parameters { get; }

        /// <summary>
        /// Provides all oscilloscope relevant operations, i.e. START, STOP, TRIGGER and READ
        /// </summary>
        IOscilloscope Oscilloscope { get; }

        /// <summary>
        /// Provides all functions relevant for the device protocol
        /// </summary>
        IProtocolManager ProtocolManager { get; }

        /// <summary>
        /// Specifies the name of the valid firmware package file
        /// </summary>
        string FirmwareFileName { get; }

        /// <summary>
        /// The password pnu to be used for unlocking the device.
        /// </summary>
        UInt16 PasswordPnu { get; }

        /// <summary>
        /// Specifies the status whether the device is connected, disconnected or rebooting
        /// </summary>
        DeviceStatus Status { get; }

        /// <summary>
        /// the holder for the current device status represented as the earlier used 'statuswort'
        /// </summary>
        byte[] StatusProcessData { get; }

        /// <summary>
        /// the holder for the current control sent to the device represented as the earlier used 'steuerwort'
        /// </summary>
        byte[] ControlProcessData { get; set; }


        /// <summary>
        /// Event that is raised whenever the device status has changed
        /// </summary>
        event Device.DeviceStatusChangedEventHandler DeviceStatusChanged;

        /// <summary>
        /// Raised while the parameter descriptions are being read from the device.
        /// </summary>
        event Device.ReadingParameterInfoProgress ReadingParametersProgress;

        event StatusDataChangedEventHandler StatusDataChanged;

        /// <summary>
        /// Connects to a device
        /// </summary>
        /// <returns>true, if successful</returns>
        bool Connect(bool readParams = true);

        /// <summary>
        /// Disconnects from a device
        /// </summary>
        /// <returns>true, if successful</returns>
        bool Disconnect();

        /// <summary>
        /// Returns the last error of the device
        /// </summary>
        DeviceError GetLastError();

        /// <summary>
        /// numberOfErrors is passed as the count argument of the GetLastErrors device command.
        /// </summary>
        List<DeviceError> GetLastErrors(int numberOfErrors);

        /// <summary>
        /// Returns the status of the device
        /// </summary>
        ConnectedStatus GetStatus();

        /// <summary>
        /// Loads the parameter descriptions from XML files.
        /// </summary>
        void LoadParameterDescriptions();

        /// <summary>
        /// Loads the device parameter descriptions from XML
        /// </summary>
        /// <returns>A sorted dictionary containing all parameter descriptions using the PNU as its key.</returns>
        SortedDictionary<ushort, DeviceParameter> LoadXmlDescriptions();

        /// <summary>
        /// Reads parameter values from the device.
        /// Note that list does not hold the result, but buffers are prepared for the result
        /// </summary>
        void ReadParameterList(ParameterList list);

        /// <summary>
        /// Reads a parameter value from the device
        /// </summary>
        /// <param name="p">parameter value that should be read</param>
        void ReadParameterValue(ParameterValue p);

        /// <summary>
        /// Reads a parameter from the device
        /// </summary>
        /// <param name="pnu">pnu of parameter</param>
        /// <param name="index">index of parameter</param>
        /// <returns>parameter value</returns>
        Object ReadSimpleParameter(ushort pnu, byte index);

        /// <summary>
        /// Reads the firmware version of the S/R device
        /// </summary>
        /// <returns>the firmware string of the device.</returns>
        string ReadSrFirmwareVersion();

        /// <summary>
        /// reboot the device
        /// </summary>
        void Reboot();

        /// <summary>
        /// Each Register and Unregister method below returns whether the matching protocol
        /// instance was available to attach the handler.
        /// </summary>
        bool RegisterRtpCommandReceived(RtpProtocol.CommandReceivedEventHandler RtpProtocol_CommandReceived);

        bool RegisterRtpCommandSent(RtpProtocol.CommandSentEventHandler RtpProtocol_CommandSent);

        bool RegisterRtpTimeoutOccurred(RtpProtocol.TimeOutEventHandler RtpProtocol_TimeoutOccurred);

        bool RegisterUssTelegramReceived(UssProtocol.TelegramReceivedEventHandler UssProtocol_TelegramReceived);

        bool RegisterUssTelegramSent(UssProtocol.TelegramSentEventHandler UssProtocol_TelegramSent);

        bool RegisterUssTimeoutOccurred(UssProtocol.TimeOutEventHandler UssProtocol_TimeoutOccurred);

        /// <summary>
        /// Writes the descriptions to dir/fileName so a later connect can load them from the cache
        /// instead of reading them from the device.
        /// </summary>
        void SaveParameterDescriptions(SortedDictionary<ushort, DeviceParameter> paramDescriptions, string dir, string fileName);

        /// <summary>
        /// Tries to login the device with a certain password
        /// </summary>
        /// <param name="password">password to login</param>
        /// <returns>true, if successful</returns>
        bool SetPassword(uint password);

        bool UnregisterRtpCommandReceived(RtpProtocol.CommandReceivedEventHandler RtpProtocol_CommandReceived);

        bool UnregisterRtpCommandSent(RtpProtocol.CommandSentEventHandler RtpProtocol_CommandSent);

        bool UnregisterRtpTimeoutOccurred(RtpProtocol.TimeOutEventHandler RtpProtocol_TimeoutOccurred);

        bool UnregisterUssTelegramReceived(UssProtocol.TelegramReceivedEventHandler UssProtocol_TelegramReceived);

        bool UnregisterUssTelegramSent(UssProtocol.TelegramSentEventHandler UssProtocol_TelegramSent);

        bool UnregisterUssTimeoutOccurred(UssProtocol.TimeOutEventHandler UssProtocol_TimeoutOccurred);

        /// <summary>
        /// Writes a list of parameter values to the device.
        /// The result will be available in the list.
        /// </summary>
        void WriteParameterList(ParameterList list);

        /// <summary>
        /// Sends a parameter value to the device
        /// </summary>
        /// <param name="p">parameter that is to be sent</param>
        /// <param name="timeout">timeout until the request is aborted (in ms)</param>
        void WriteParameterValue(ParameterValue p, int timeout = 5000);

        /// <summary>
        /// Forcing overrides a parameter identified by PNU and id until it is released.
        /// PurgeForcedParameter releases every forced parameter at once.
        /// </summary>
        void ForceParameter(uint inPnu, uint inId, object inValue);

        void ReleaseForcedParameter(uint inPnu, uint inId);

        void PurgeForcedParameter();
    }

    /// <summary>
    /// The oscilloscope is configured with channels, trigger and timing, then started. Poll
    /// GetStatus until it reports Ready before calling GetTraceData.
    /// </summary>
    public interface IOscilloscope
    {
        /// <summary>
        /// Gets the smallest sampling rate which can be set for a specific device.
        /// </summary>
        float SmallestPeriod { get; }

        /// <summary>
        /// Returns the status of the oscilloscope.
        /// </summary>
        /// <returns>OsciRecordingStatus</returns>
        OsciRecordingStatus GetStatus();

        /// <summary>
        /// Returns the result of oscilloscope.
        /// </summary>
        /// <returns>list of oscilloscope entries</returns>
        List<OsciEntry> GetTraceData();

        /// <summary>
        /// Sets the traceing configuration for the oscilloscope.
        /// </summary>
        /// <param name="sampleRate">This defines the sampling rate in milliseconds.Returns the new(if restricted!) sampleRate</param>
        /// <param name="overallTime">This defines the overall recording time in milliseconds.</param>
        /// <param name="timeAfterTrigger">This defines the time delay in milliseconds between the trigger detection and the	actual start of recording</param>
        /// <returns>the sample rate in milliseconds</returns>
        float SetTraceConfiguration(float sampleRate, float overallTime, float timeAfterTrigger);

        /// <summary>
        /// Sets the oscilloscope to record the given channels.
        /// </summary>
        /// <param name="parameters">parameter values to be measured.</param>
        void SetTracedChannels(DeviceParameters.ParameterList parameters);

        /// <summary>
        /// Sets the trigger of the oscilloscope.
        /// </summary>
        /// <param name="parameterNumber">Parameter number of the triggered channel</param>
        /// <param name="index">array index if argument is array</param>
        /// <param name="treshold">Trigger treshold of the corresponding process data signal</param>
        /// <param name="type">Flank type</param>
        void SetTrigger(ushort parameterNumber, ushort index, float treshold, TriggerType type);

        /// <summary>
        /// Starts the oscilloscope measurement.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the oscilloscope measurement.
        /// </summary>
        void Stop();
    }
}
