/*
 * Drives a device data logger by sending text parameter-write and parameter-read commands through
 * the RTP protocol of the injected protocol manager. Start, Stop and SetLoggingInterval each write
 * one value to a configurable PNU and index. Each treats the device's echo of that value as
 * success. SetLoggedParameters fills two parallel parameter tables slot by slot, and GetStatus
 * reads back the control value. GetLoggedValues requests a time range of records and decodes the
 * Base64 reply into LoggerEntry objects. An echo mismatch or a malformed status reply raises
 * DataLoggerException. The PNU and index properties are public, so a caller may change them after
 * construction and before sending commands.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ComDLL.Connection;
using ComDLL.Device.DeviceParameters;
using ComDLL.Protocols.Rtp;
using ComDLL.Util;
using log4net;
using log4net.Config;
using System.Reflection;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

namespace ComDLL.Device
{
    /// <summary>
    /// Class for DataLogger control and communication
    /// </summary>
    public class DataLogger : IDataLogger
    {
        private readonly static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Constants
        /// <summary>
        /// Defaults copied into the public PNU and index properties by the constructor; the command
        /// strings are built from the properties, not from these constants.
        /// </summary>
        private const UInt16 DATALOGGER_CONTROL_PNU_DEFAULT = 0x01C2; //450
        private const byte DATALOGGER_CONTROL_INDEX_DEFAULT = 0x00;
        private const UInt16 DATALOGGER_INTERVAL_PNU_DEFAULT = 0x01C2; //450
        private const byte DATALOGGER_INTERVAL_INDEX_DEFAULT = 0x00;
        private const UInt16 DATALOGGER_PARAMETER_NUMBERS_PNU_DEFAULT = 0x01C4; //452
        private const UInt16 DATALOGGER_PARAMERTER_INDICES_PNU_DEFAULT = 0x01C5; //453
        #endregion

        /// <summary>
        /// PNU for DataLogger control.
        /// </summary>
        public UInt16 DataLoggerControlPnu { get; set; }

        /// <summary>
        /// Index for DataLogger control.
        /// </summary>
        public byte DataLoggerControlIndex { get; set; }

        /// <summary>
        /// PNU for DataLogger interval.
        /// </summary>
        public UInt16 DataLoggerIntervalPnu { get; set; }

        /// <summary>
        /// Index fpr DataLogger interval.
        /// </summary>
        public byte DataLoggerIntervalIndex { get; set; }

        /// <summary>
        /// PNU for DataLogger parameter numbers.
        /// </summary>
        public UInt16 DataLoggerParameterNumbersPnu { get; set; }

        /// <summary>
        /// PNU for DataLogger parameter indices.
        /// </summary>
        public UInt16 DataLoggerParameterIndicesPnu{ get; set; }


        /// <summary>
        /// Source of the RtpProtocol used by every command in this class; the constructor rejects
        /// null, so the other methods use it without checks.
        /// </summary>
        private IProtocolManager protocolManager;

        /// <summary>
        /// Constructor for COM DataLogger.
        /// </summary>
        public DataLogger(IProtocolManager protocolManager)
        {
            DataLoggerControlPnu = DATALOGGER_CONTROL_PNU_DEFAULT;
            DataLoggerControlIndex = DATALOGGER_CONTROL_INDEX_DEFAULT;
            DataLoggerIntervalPnu = DATALOGGER_INTERVAL_PNU_DEFAULT;
            DataLoggerIntervalIndex = DATALOGGER_INTERVAL_INDEX_DEFAULT;
            DataLoggerParameterNumbersPnu = DATALOGGER_PARAMETER_NUMBERS_PNU_DEFAULT;
            DataLoggerParameterIndicesPnu = DATALOGGER_PARAMERTER_INDICES_PNU_DEFAULT;

            this.protocolManager = protocolManager;

            // Throwing from the constructor means no instance ever exists without a protocol
            // manager.
            if (protocolManager == null)
            {
                Log.Error("Protocol Manager is null. RTP not available.");
                throw new DataLoggerException("Protocol Manager is null. RTP not available.");
            }
        }

        /// <summary>
        /// Starts the DataLogger.
        /// </summary>
        public void Start() 
        {
            // With the defaults this writes 1 to PNU 450, index 0, so the command arguments are
            // 450, 0, 1.
            string response = protocolManager.RtpProtocol.SendRtpCommand(
                String.Format("DORBETEC.SetParameter {0}, {1}, {2}", 
                    DataLoggerControlPnu, 
                    DataLoggerControlIndex, 
                    1
                )
            );

            // The device answers with the value it now holds, so any reply other than "1" means
            // the write was not accepted, and a DataLoggerException is thrown.
            if (!response.Equals("1"))
            {
                Log.ErrorFormat("DataLogger.Start: Task failed. Device response: {0}", response);
                throw new DataLoggerException("Task failed. Device response: " + response);
            }

            Log.Info("DataLogger.Start: Successful.");
        }

        /// <summary>
        /// Stops the DataLogger.
        /// </summary>
        public void Stop()
        {
            // Mirror of Start: writes 0 to the same control PNU and index that GetStatus reads.
            string response = protocolManager.RtpProtocol.SendRtpCommand(
                 String.Format("DORBETEC.SetParameter {0}, {1}, {2}",
                    DataLoggerControlPnu,
                    DataLoggerControlIndex,
                    0
                )
            );

            if (!response.Equals("0"))
            {
                Log.ErrorFormat("DataLogger.Stop: Task failed. Device response: {0}", response);
                throw new DataLoggerException("Task failed. Device response: " + response);
            }

            Log.Info("DataLogger.Stop: Successful.");
        }

        /// <summary>
        /// Nastavi parametry, ktere se maji zaznamenavat v datalogeru
        /// </summary>
        /// <param name="parameters">List parametru</param>
        /// <returns></returns>
        public Boolean SetLoggedParameters(ParameterList parameters)
        {

            // counter is the slot number shared by both tables: the n-th parameter in the list
            // goes into slot n of the numbers PNU and slot n of the indices PNU. Only slots 0 to
            // count-1 are written.
            int counter = 0;
            UInt16 parameterNumber; // Pnu pro aktualni parametr
            String response; // Odpoved zarizeni
            Boolean status = true;

            // Pro kazdy parameter v listu
            foreach (ParameterValue parameter in parameters.GetAllParameterValues())
            {
                
                // Example with the default PNUs: a second list entry with PNU 27 and index 1 sends
                // 452, 1, 27 and then 453, 1, 1, expecting the echoes "27" and then "1".
                parameterNumber = parameter.Parameter.ParameterNumber;

                // Nastavime DataLoggerParameterNumbersPNU cislo paramteru z DataLogParameterNumbersPnu
                response = protocolManager.RtpProtocol.SendRtpCommand(
                    String.Format("DORBETEC.SetParameter {0}, {1}, {2}",
                        DataLoggerParameterNumbersPnu,
                        counter, 
                        parameterNumber
                    )
               );

                // Otestujeme, zda pozadavek byl uspesne proveden
                if (!response.Equals(parameterNumber.ToString()))
                {
                    Log.ErrorFormat("DataLogger.SetLoggedParameters: Failed to set (452,{0},{1}). Device response: {2}", counter, parameterNumber, response);
                    throw new DataLoggerException("Failed to set (452," + counter.ToString() + "," + parameterNumber.ToString() + ").");
                }

                // Nastavime  DataLoggerParameterIndicesPNU index na hodnotu z DataLogParameterNumbersPnu
                response = protocolManager.RtpProtocol.SendRtpCommand(
                    String.Format("DORBETEC.SetParameter {0}, {1}, {2}",
                        DataLoggerParameterIndicesPnu,
                        counter, 
                        parameter.Index
                    )
                );

                // Otestujeme, zda pozadavek byl uspesne proveden
                if (!response.Equals(parameter.Index.ToString()))
                {
                    Log.ErrorFormat("DataLogger.SetLoggedParameters: Failed to set (453,{0},{1}). Device response: {2}", counter, parameter.Index, response);
                    throw new DataLoggerException("Failed to set (453," + counter.ToString() + "," + parameter.Index.ToString() + ").");
                }

                Log.InfoFormat("DataLogger: Added parameter {0}.{1} for logging.", parameterNumber, parameter.Index);

                // Advanced only after both writes for this slot succeed. A failed write throws and
                // leaves the earlier slots already written on the device.
                counter++;
            }

            // Always true when reached, because every failure leaves by exception. An empty list
            // sends nothing and returns true.
            return status;
        }

        /// <summary>
        /// Sets the logging interval.
        /// </summary>
        /// <param name="seconds">Interval in seconds.</param>
        public void SetLoggingInterval(int seconds)
        {
            // Writes seconds to the interval PNU and index. Success is an echo of the same decimal
            // text, e.g. 60 must come back as "60".
            string response = protocolManager.RtpProtocol.SendRtpCommand(
                String.Format("DORBETEC.SetParameter {0}, {1}, {2}",
                    DataLoggerIntervalPnu,
                    DataLoggerIntervalIndex,
                    seconds
                )
            );

            if (!response.Equals(seconds.ToString())) 
            {
                Log.ErrorFormat("DataLogger.SetLoggingInterval: Task failed. Device response: {0}", response);
                throw new DataLoggerException("Task failed. Device response: " + response);
            }

            Log.InfoFormat("DataLogger: Logging interval set to {0} seconds.", seconds);
        }

        /// <summary>
        /// Gets logged values from given period.
        /// </summary>
        /// <param name="fromDate">Start time.</param>
        /// <param name="toDate">End time.</param>
        /// <param name="parameters">Parameters to return.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <returns></returns>
        public List<LoggerEntry> GetLoggedValues(DateTime fromDate, DateTime toDate, ParameterList parameters, int timeout = 60000)
        {
            string response;
            string getDataCommand = string.Empty;

            // Convert DateTimes to UnixTimestamp
            Int64 fromDateUnix = DateTimeUtils.DateTimeToUnixTimestamp(fromDate);
            Int64 toDateUnix = DateTimeUtils.DateTimeToUnixTimestamp(toDate);

            List<LoggerEntry> loggerEntries = new List<LoggerEntry>();

            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            // The list must be non-empty, because its count defines both the request's id list and
            // the record size used to decode the reply.
            if (parameters.Count() == 0)
            {
                throw new ArgumentException("Parameter list is empty", "parameters");
            }

            // Equal dates are allowed; only an end strictly before the start is rejected.
            if (toDateUnix < fromDateUnix)
            {
                Log.Error("Logger end date is earlier than begin date.");
                throw new DataLoggerException("Logger end date is earlier than begin date.");
            }

            // Create GetData command
            
            getDataCommand = fromDateUnix.ToString() + ", " + toDateUnix.ToString() + ", {";
            
            foreach (ParameterValue parameter in parameters.GetAllParameterValues()) {
                // Each id packs the index into the upper 16 bits and the PNU into the lower bits:
                // PNU 452 with index 3 gives 452 + (3 << 16) = 197060.
                uint parameterNumber = parameter.Parameter.ParameterNumber + ((uint)parameter.Index << 16);
                getDataCommand += parameterNumber.ToString() + ", ";
            }
            // Turns the trailing ", " into the closing brace, e.g. "1000, 2000, {452, 197060, "
            // becomes "1000, 2000, {452, 197060}". The list is known to be non-empty, so a
            // trailing separator is always present.
            getDataCommand = new Regex(", $").Replace(getDataCommand, "}");

            string rtpRequest = String.Format("DORBETEC.DATLOG_GetData {0}",
                getDataCommand
            );

            Log.DebugFormat("GetLoggedValues: Calling {0}", rtpRequest);

            // Passes the caller's timeout in milliseconds through, so callers can lengthen the
            // wait for this reply.
            response = protocolManager.RtpProtocol.SendRtpCommand(rtpRequest, timeout);
            
            
            Log.DebugFormat("GetLoggedValues: Received reply: {0}", response);

            // Response is a Base64 string in from: <fwejfwoeFjwfoj...>
            if (response.Contains("<>"))
            {
                // A reply containing "<>" yields an empty list instead of a decode attempt.
                Log.WarnFormat("{0} {1}", rtpRequest, ": No data available for given parameters!");
                return loggerEntries;
            }

            // Removes every angle bracket, leaving only the Base64 text for
            // Convert.FromBase64String, which throws FormatException if the rest is not valid
            // Base64.
            StringBuilder responseSB = new StringBuilder(response);
            responseSB.Replace(">", string.Empty);
            responseSB.Replace("<", string.Empty);

            byte[] decodedTrace = Convert.FromBase64String(responseSB.ToString());

            /* Structure of a record:
             * 1. 32-bit time stamp
             * 2. 16-bit time interval since previously logged record
             * 3. Values of logged properties
             */
            int recordSize = 4 + 2 + parameters.Count()*8;
            // Each record is 6 header bytes plus one 8-byte double per requested parameter. With 3
            // parameters a record is 30 bytes, so a 95-byte trace gives 3 records and the 5
            // leftover bytes are never read.
            int records = decodedTrace.Length / recordSize;

            // Fields are read strictly in record order: the timestamp, the interval, then one
            // double per parameter.
            BigEndianStream stream = new BigEndianStream(decodedTrace);
            BinaryReader traceReader = new BinaryReader(stream);
            
            for (int i = 0; i < records; i++)
            {
                // Read the actual log attributes
                UInt32 timeStamp = traceReader.ReadUInt32();
                // The interval is stored in tenths of a second: a raw 125 becomes 12.5, and the
                // UInt16 cast below keeps 12.
                double duration = traceReader.ReadUInt16() / 1E1;

                LoggerEntry entry = new LoggerEntry();
                entry.TimeStamp = timeStamp;
                entry.Duration = (UInt16)duration;

                entry.Time = DateTimeUtils.UnixTimestampToDateTime(timeStamp);
                
                entry.Values = new List<ParameterValue>();
                // Values are matched to parameters by position, so this must enumerate in the same
                // order as the loop that built the id list.
                foreach (ParameterValue logParameter in parameters.GetAllParameterValues())
                {
                    // Each record gets its own ParameterValue built from the requested parameter
                    // and index, so entries do not share value objects.
                    ParameterValue parameter = new ParameterValue(logParameter.Parameter, logParameter.Index);
                    double val = traceReader.ReadDouble();
                    // NaN samples are stored as 0.
                    if (Double.IsNaN(val)) {
                        parameter.Value = 0;
                    }
                    else {
                        parameter.Value = val;
                    }
                    

                    entry.Values.Add(parameter);
                }
                
                loggerEntries.Add(entry);
            }

            ComDLL.Util.LogUtils.Log(Log, "info", "GetData successful. Returned base64 string: " + response, "GetLoggedValues");

            return loggerEntries;
        }

        /// <summary>
        /// Gets the current status of DataLogger.
        /// </summary>
        /// <returns>Integer representation of the status.</returns>
        public int GetStatus()
        {
            // Reads back the control value that Start sets to 1 and Stop sets to 0.
            string response = protocolManager.RtpProtocol.SendRtpCommand(
                String.Format("DORBETEC.GetParameter {0}, {1}", 
                    DataLoggerControlPnu, 
                    DataLoggerControlIndex
                )
            );

            int status;
            try
            {
                // Only FormatException is translated into DataLoggerException; the parsed integer
                // is returned as is.
                status = Convert.ToInt32(response);
            }
            catch (FormatException)
            {
                throw new DataLoggerException("Malformed response from device");
            }

            Log.InfoFormat("DataLogger: Status is {0}", status);

            return status;
        }
    }
}
