using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using log4net;
using ComDLL.Device.DeviceParameters;

namespace ComDLL.Device
{
    /// <summary>
    /// Wraps the device oscilloscope commands. SetTracedChannels must succeed before GetTraceData
    /// can decode samples.
    /// </summary>
    public class Oscilloscope : IOscilloscope
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ParameterList tracedParameters;
        private readonly IProtocolManager manager;
        private float smallestPeriod = 0f;

        /// <summary>
        /// Returns the smallest period available by the oscilloscope.
        /// </summary>
        public float SmallestPeriod
        {
            get
            {
                // Zero means not yet read. If parsing fails the value stays 0, so the device is
                // queried again on the next get.
                if (smallestPeriod.Equals(0f))
                {
                    Single.TryParse(manager.RtpProtocol.SendRtpCommand("DORBETEC.OSCI.KleinstePeriode").Replace("\"", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out smallestPeriod);
                }
                return smallestPeriod;
            }
        }

        /// <summary>
        /// Generates a new instance of Oscilloscope that implements IOscilloscope.
        /// </summary>
        /// <param name="protocolManager"></param>
        public Oscilloscope(IProtocolManager protocolManager)
        {
            this.tracedParameters = null;
            if (protocolManager == null)
            {
                Log.Error("Protocol Manager null. RTP not available.");
                throw new OscilloscopeException("Protocol Manager null. RTP not available.");
            }
            this.manager = protocolManager;
        }

        /// <summary>
        /// Stops the device from tracing.
        /// </summary>
        public void Stop()
        {
            var response = manager.RtpProtocol.SendRtpCommand("DORBETEC.OSCI.Stop");
            // The device replies "0" on success, and any other reply is treated as a failure.
            if (!response.Equals("0"))
            {
                throw new OscilloscopeException("Unable to stop. Response: " + response);
            }

            Log.Info("Oscilloscope stopped.");
        }

        /// <summary>
        /// Starts the device for tracing.
        /// </summary>
        public void Start()
        {
            var response = manager.RtpProtocol.SendRtpCommand("DORBETEC.OSCI.Start");
            if (!response.Equals("0"))
            {
                Log.Warn("Unable to start the oscilloscope. Device says: " + response);
                throw new OscilloscopeException("Unable to start. Response: " + response);
            }

            Log.Info("Oscilloscope started.");
        }

        /// <summary>
        /// Gets the status of the oscilloscope.
        /// </summary>
        /// <returns>OsciRecordingStatus</returns>
        public OsciRecordingStatus GetStatus()
        {
            OsciRecordingStatus status;
            var response = manager.RtpProtocol.SendRtpCommand("DORBETEC.OSCI.Status"); // 0 == not ready , 1 == ready
            byte statusCode;
            try
            {
                statusCode = System.Convert.ToByte(response);
            }
            catch (FormatException ex)
            {
                Log.Warn("Unexpected response. Device says: " + response, ex);
                throw new OscilloscopeException("Unexpected response: " + response);
            }
            Log.InfoFormat("Oscilloscope status: {0}", statusCode);
            // 1 means ready and 0 means not ready. Any other byte is reported as Error instead of
            // throwing.
            if (statusCode == 1)
                status = OsciRecordingStatus.Ready;
            else if (statusCode == 0)
                status = OsciRecordingStatus.NotReady;
            else
                status = OsciRecordingStatus.Error;
            return status;
        }

        /// <summary>
        /// Sets the trace configuration for the oscilloscope.
        /// </summary>
        /// <param name="sampleRate"></param>
        /// <param name="overallTime"></param>
        /// <param name="timeAfterTrigger"></param>
        /// <returns>Actual sample rate assigned by the device.</returns>
        public float SetTraceConfiguration(float sampleRate, float overallTime, float timeAfterTrigger)
        {
            // Read sampling interval configured in inverter in order to limit in this application
            float minSamplingInterval = 0.000060f; // Please modify this value if inverter does not return valid min value
            string response = manager.RtpProtocol.SendRtpCommand("DORBETEC.OSCI.KleinstePeriode");
            try
            {
                // The device reports microseconds. 60 gives 0.00006 s. A reply that cannot be
                // parsed keeps the default value.
                minSamplingInterval = System.Convert.ToSingle(response, CultureInfo.InvariantCulture) * 0.000001f; // Multiply value to get actual time
            }
            catch (FormatException )
            {
            }

            // Do not allow user to set lower a lower sample Rate than the one read from inverter
            if (sampleRate < minSamplingInterval)
            {
                // Rates below the device minimum are raised to the minimum instead of being
                // rejected.
                sampleRate = minSamplingInterval;
            }

            if (overallTime < 0)
            {
                Log.Warn("Unable to set oscilloscope trace configuration. Overall time is less than 0.");
                throw new OscilloscopeException("Unable to set oscilloscope trace configuration. Overall time is less than 0.");
            }
            if (timeAfterTrigger < 0)
            {
                Log.Warn("Unable to set oscilloscope trace configuration. Time after trigger is less than 0.");
                throw new OscilloscopeException("Unable to set oscilloscope trace configuration. Time after trigger is less than 0.");
            }

            // InvariantCulture keeps '.' as the decimal separator. The F5 format rounds to five
            // decimals and adds no group separators, which the device would read as argument
            // separators.
            response = manager.RtpProtocol.SendRtpCommand(string.Format(
                "DORBETEC.OSCI.SetZeit {0}, {1}, {2}",
                sampleRate.ToString("F5", CultureInfo.InvariantCulture),
                overallTime.ToString("F5", CultureInfo.InvariantCulture),
                timeAfterTrigger.ToString("F5", CultureInfo.InvariantCulture)
            ));
            Log.InfoFormat(
                "[Oscilloscope] SetTraceConfig({0},{1},{2}) successful.",
                sampleRate, overallTime, timeAfterTrigger
            );


            // Get the sample rate calculated by the device
            float actualSampleRate = sampleRate;
            // If the reply is not a number, the requested (possibly raised) rate is returned.
            if (Single.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out actualSampleRate))
            {
                return actualSampleRate;
            }
            return sampleRate;
        }

        public void SetTrigger(ushort parameterNumber, ushort index, float treshold, TriggerType type)
        {
            // InvariantCulture keeps the threshold's decimal point from being read as an argument
            // separator.
            string arg = parameterNumber + ", " + index + ", " + treshold.ToString(CultureInfo.InvariantCulture) + ", " + (int)type;
            string response = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.OSCI.SetTrigger {0}", arg));
            Log.InfoFormat(
                "[Oscilloscope] SetTrigger({0},{1},{2},{3}) successful.",
                parameterNumber, index, treshold, type
            );
        }

        public void SetTracedChannels(ParameterList parameters)
        {
            // Success does not mean that there might be some parameters that could not be traced
            string response;
            bool atLeastOne = false;
            ParameterList thisConfig = new ParameterList();

            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            if (parameters.Count() == 0)
            {
                Log.Warn("[Oscilloscope] Unable to set traced oscilloscope channels. Empty list of parameters received.");
                throw new OscilloscopeException("Empty list of parameters received.");
            }
            else
            {
                int channels = parameters.Count();

                // The channels are allocated for every parameter passed, even though only osciable
                // ones are installed below.
                response = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.OSCI.AllocChannels {0}", channels));

                foreach (ParameterValue value in parameters.GetAllParameterValues())
                {
                    if (value.Parameter.Flags.IsOsciable)
                    {
                        atLeastOne = true;
                        string args = value.Parameter.ParameterNumber + ", " + value.Index;
                        response = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.OSCI.InstallChannels {0}", args));
                        Log.InfoFormat("[Oscilloscope] Installed channel {0}", args);
                        thisConfig.Add(value);
                    }
                }
            }

            if (!atLeastOne)
            {
                // The channels were reallocated above, so the previous configuration is gone.
                tracedParameters = null;
                throw new UnusableParameterOscilloscopeException("No selected channels.", 0);
            }

            tracedParameters = thisConfig;
        }

        public List<OsciEntry> GetTraceData()
        {
            List<OsciEntry> entries = new List<OsciEntry>();
            int time = 0;
            int pos = 0;

            if (tracedParameters == null)
            {
                Log.Warn("[Oscilloscope] GetData: Trace parameters not set.");
                throw new OscilloscopeException("Trace parameters not set.");
            }

            var response = manager.RtpProtocol.SendRtpCommand("DORBETEC.OSCI.GetData");

            // Response may be "<>"
            if (response.Equals("<>"))
            {
                // No data
                Log.Warn("[Oscilloscope] Oscilloscope trace does not contain any data.");
                return entries;
            }

            Log.Debug("Trace data: " + response);
            response = System.Text.RegularExpressions.Regex.Replace(response, @"^<", string.Empty);
            response = System.Text.RegularExpressions.Regex.Replace(response, @">$", string.Empty);
            
            // The payload is Base64 inside angle brackets. Each sample holds the traced values in
            // channel order with no separators.
            byte[] data = System.Convert.FromBase64String(response);

            // The loop assumes the data length is a whole number of samples. A truncated final
            // sample makes Array.Copy throw.
            while (pos < data.Length)
            {
                OsciEntry entry = new OsciEntry();
                entry.Time = time++;
                entry.Values = new List<object>();

                foreach (ParameterValue value in tracedParameters.GetAllParameterValues())
                {
                    // Each sample gets its own clones, so the values decoded for one sample do not
                    // overwrite the values of another.
                    entry.Values.Add(value.Clone());
                }

                foreach (ParameterValue value in entry.Values)
                {
                    byte[] buffer = null;

                    switch (value.Parameter.DataType)
                    {
                        case DataType.Bit:
                        case DataType.Unsigned8:
                            value.Value = data[pos++];
                            break;
                        case DataType.Signed8:
                            value.Value = (sbyte)data[pos++];
                            break;
                        case DataType.Signed16:
                            buffer = new byte[2];
                            Array.Copy(data, pos, buffer, 0, 2);
                            pos += 2;
                            // The values are big-endian. Reversing assumes a little-endian host,
                            // which BitConverter then reads correctly.
                            Array.Reverse(buffer);
                            value.Value = BitConverter.ToInt16(buffer, 0);
                            break;

                        case DataType.Unsigned16:
                            buffer = new byte[2];
                            Array.Copy(data, pos, buffer, 0, 2);
                            pos += 2;
                            Array.Reverse(buffer);
                            value.Value = BitConverter.ToUInt16(buffer, 0);
                            break;

                        case DataType.Unsigned32:
                            buffer = new byte[4];
                            Array.Copy(data, pos, buffer, 0, 4);
                            pos += 4;
                            Array.Reverse(buffer);
                            value.Value = BitConverter.ToUInt32(buffer, 0);
                            break;

                        case DataType.Signed32:
                            buffer = new byte[4];
                            Array.Copy(data, pos, buffer, 0, 4);
                            pos += 4;
                            Array.Reverse(buffer);
                            value.Value = BitConverter.ToInt32(buffer, 0);
                            break;

                        // Data types not listed here consume no bytes, which would misalign every
                        // value that follows.
                        case DataType.Float32:
                            buffer = new byte[4];
                            Array.Copy(data, pos, buffer, 0, 4);
                            pos += 4;
                            Array.Reverse(buffer);
                            value.Value = BitConverter.ToSingle(buffer, 0);
                            break;

                    }
                }
                entries.Add(entry);
            }

            return entries;
        }

    }
}
