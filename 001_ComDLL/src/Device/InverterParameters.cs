using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ComDLL.Util;
using ComDLL.Device.GeneralFunctions;
using ComDLL.Device.DeviceParameters;
using ComDLL.Protocols.Rtp;

namespace ComDLL.Device
{
    /// <summary>
    /// Reads parameter metadata over the RTP command channel. A full XML query is tried first, and
    /// if it fails the code falls back to one command per attribute.
    /// </summary>
    public class InverterParameters : IDeviceParameters
    {
        /// <summary>
        /// Regular expression matching responses to queries for parameter boundaries
        /// </summary>
        /// Has this format:  "{100,-100.000}"
        public const string BoundariesResponseFormat = @"\{(\+|\-)?(\d+)|(\d+\.\d+),(\+|\-)?(\d+)|(\d+\.\d+)\}";

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IProtocolManager manager;
        private readonly IGeneralFunctions generalFunctions;

        internal InverterParameters(IProtocolManager manager, IGeneralFunctions generalFunctions)
        {
            this.manager = manager;
            this.generalFunctions = generalFunctions;
            ParametersList = new SortedDictionary<ushort, DeviceParameter>();
        }

        /// <summary>
        /// Returns an array with the numbers of the parameters supported in the current firmware package.
        /// </summary>
        /// <returns></returns>
        public List<ushort> GetParameterNumbers()
        {
            List<ushort> parameters = new List<ushort>();

            string response = manager.RtpProtocol.SendRtpCommand("DORBETEC.PARAM_GetNummernListe");
            // The list arrives as "{1,2,3}", possibly wrapped in quotes. Tokens that are not valid
            // ushort values are skipped without any error.
            response = response.Trim(new char[] { '"', '{', '}' });
            string[] tokens = response.Split(new char[] { ',' });

            foreach (String t in tokens)
            {
                ushort pnu = 0;
                if (ushort.TryParse(t, out pnu))
                {
                    parameters.Add(pnu);
                }
            }

            return parameters;
        }

        public SortedDictionary<ushort, DeviceParameter> ParametersList { get; set; }

        /// <summary>
        /// Gets a parameter value associated with the given pnu and index.
        /// </summary>
        /// <param name="pnu">The pnu of the given parameter value.</param>
        /// <param name="index">The index of the given parameter value.</param>
        /// <returns>The ParameterValue object associated with the parameter, read from the device.</returns>
        public ParameterValue GetParameterValue(ushort pnu, ushort index)
        {
            // Creating the value reads the parameter info first, and that can cost several round
            // trips when the info is not cached.
            ParameterValue newValue = CreateParameterValue(pnu, index);
            generalFunctions.ReadParameterValue(newValue);

            return newValue;
        }

        /// <summary>
        /// Creates a parameter value associated with the given pnu and index.
        /// </summary>
        /// <param name="pnu">The pnu of the given parameter value.</param>
        /// <param name="index">The index of the given parameter value.</param>
        /// <returns>The ParameterValue object associated with the parameter.</returns>
        public ParameterValue CreateParameterValue(ushort pnu, ushort index)
        {
            return new ParameterValue(ReadParameterInfo(pnu), index);
        }
        public DeviceParameter ReadParameterInfo(ushort pnu)
        {
            // ParametersList is only read here. Parsed results are never added to it, so only
            // entries that callers placed there skip the device query.
            if (ParametersList.ContainsKey(pnu)) 
                return ParametersList[pnu];
            
            bool successfullyRead = true;
            XDocument xmlResponse = null;

            try
            {
                string response = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.PARAM_GetParameterInfo {0}", pnu));

                // Only one leading and one trailing quote are removed, so that the XML payload can
                // be parsed.
                response = Regex.Replace(response, @"(^\"")|(\""$)", string.Empty); 
                xmlResponse = XDocument.Parse(response);

                XElement root = xmlResponse.Element("answer");
                // Any answer type other than "ok", compared without regard to case, makes the code
                // use the per-attribute fallback.
                if (root.Attribute("type").Value.ToLower() != "ok")
                {
                    successfullyRead = false;
                }
            }
            catch (RtpException ex)
            {
                Log.Warn("Cannot read parameter info.", ex);
                successfullyRead = false;
            }

            if (successfullyRead)
            {
                return new ParameterParser().GetDeviceParameterFromXmlData(pnu, xmlResponse);
            }
             
            return ReadParameterInfoComposite(pnu);
 
        }

        public int GetDataTypeSize(ushort pnu)
        {
            int dataSize = 0;
            string response = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.PARAM_GetDatentypFor {0}", pnu));

            try
            {
                int dataType = Convert.ToInt32(response);

                // The mask keeps bits 8 to 12, but the shift is by 9, so bit 8 is dropped. 0x0A00
                // gives 5.
                dataSize = (dataType & 0x1F00) >> 9;
            }
            catch (Exception e)
            {
                // Any conversion failure is wrapped, with the raw response attached, so the caller
                // sees one exception type.
                throw new FormatException(string.Format("Invalid DataType string format in parameter {0}: {1}", pnu, response), e);
            }

            return dataSize;
        }

        public string GetName(ushort pnu)
        {
            // Every quote character is removed from the name, not just the ones wrapping it.
            return manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.PARAM_GetName {0}", pnu)).Replace("\"", string.Empty);
        }

        public DataType GetDataType(ushort pnu)
        {
            DataType dataType = DataType.NotSet;
            string response = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.PARAM_GetDatentypFor {0}", pnu));

            try
            {
                dataType = TypeUtils.FromInt(Convert.ToInt32(response));
            }
            catch (Exception e)
            {
                throw new FormatException(string.Format("Invalid DataType string format in parameter {0}: {1}", pnu, response), e);
            }

            return dataType;
        }

        public ushort GetArraySize(ushort pnu)
        {
            ushort arraySize = 0;
            string response = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.PARAM_GetArraySizeFor {0}", pnu));

            if (!ushort.TryParse(response, out arraySize))
            {
                throw new FormatException(string.Format("Invalid ArraySize string format in parameter {0}: {1}", pnu, response));
            }

            return arraySize;
        }

        public ParameterBoundaries GetBoundaries(ushort pnu)
        {
            string query = string.Format("DORBETEC.PARAM_GetMinMaxFor {0}", pnu);
            string response = manager.RtpProtocol.SendRtpCommand(query);

            Regex regex = new Regex(BoundariesResponseFormat);
            if (!regex.IsMatch(response))
            {
                throw new FormatException(string.Format("The response to '{0}' does not match the required '{1}' format: {2}", query, BoundariesResponseFormat, response));
            }

            response = response.Trim(new char[] { '{', '}' });
            string[] tokens = response.Split(new char[] { ',' });

            double minimum = 0, maximum = 0;
            try
            {
                minimum = Convert.ToDouble(tokens[0], CultureInfo.InvariantCulture);
                maximum = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new FormatException(string.Format("Invalid Boundaries string formats in parameter {0}: [{1},{2}]", pnu, tokens[0], tokens[1]), e);
            }

            return new ParameterBoundaries(minimum, maximum);
        }

        public float GetDecimalFactor(ushort pnu)
        {
            float decimalFactor = 0;
            string response = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.PARAM_GetDezimalfaktorFor {0}", pnu));

            try
            {
                int decimalExponent = Convert.ToInt32(response);
                // The device returns a power-of-ten exponent. -2 gives a factor of 0.01.
                decimalFactor = (float)Math.Pow(10, decimalExponent);
            }
            catch (Exception e)
            {
                throw new FormatException(string.Format("Invalid DecimalFactor string format in parameter {0}: {1}", pnu, response), e);
            }

            return decimalFactor;
        }

        public string GetDescription(ushort pnu)
        {
            string description = string.Empty;
            string response = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.PARAM_GetText {0}", pnu));
            StringBuilder strbuilder = new StringBuilder(response);

            try
            {
                // The text comes as a Base64 payload inside angle brackets, which are removed
                // before decoding. An empty payload gives an empty description.
                strbuilder.Replace(">", string.Empty);
                strbuilder.Replace("<", string.Empty);
                if (strbuilder.Length > 0)
                {
                    description = StringUtils.Base64Decode(strbuilder.ToString());
                }

                // Only one trailing CRLF is removed.
                description = new Regex("\r\n$").Replace(description, string.Empty);
            }
            catch (Exception e)
            {
                throw new FormatException(string.Format("Invalid Description string format in parameter {0}: {1} (decoded as {2})", pnu, response, description), e);
            }

            return description;
        }

        public MeasurementUnit GetMeasurementUnit(ushort pnu)
        {
            string response = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.PARAM_GetEinheitFor {0}", pnu));
            MeasurementUnit measurementUnit;

            // Enum.TryParse also accepts numeric text, including values that have no named member.
            if (!Enum.TryParse(response, out measurementUnit))
            {
                throw new FormatException(string.Format("Invalid MeasurementUnit string format in parameter {0}: {1}", pnu, response));
            }

            return measurementUnit;
        }

        public ParameterFlags GetFlags(ushort pnu)
        {
            string rwcResponse = string.Empty;
            string flagsResponse = string.Empty;
            bool isStorable = false;
            Location location = Location.None;
            PasswordLevel pwdLevel = PasswordLevel.All;
            bool isOsciable = false;

            try
            {
                flagsResponse = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.PARAM_GetFlagsFor {0}", pnu));
                int flags = Convert.ToInt32(flagsResponse);

                // Bits 4 to 7 hold the location, bits 0 to 3 the password level, and bit 8 the
                // oscilloscope flag. 0x125 gives location 2, level 5 and osciable.
                int location_value = (flags & 0xF0);
                location_value = location_value >> 4;
                location = (Location)location_value;

                int pwdLevel_value = (flags & 0x0F);
                pwdLevel = (PasswordLevel)pwdLevel_value;

                int oscy_value = (flags & 0x100);
                oscy_value = oscy_value >> 8;
                isOsciable = Convert.ToBoolean(oscy_value);
            }
            catch (Exception e)
            {
                Log.Warn("Cannot get flags", e);
                throw new FormatException(string.Format("Invalid flags string format in parameter {0}: {1}", pnu, flagsResponse));
            }

            try
            {
                rwcResponse = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.PARAM_GetRWCfor {0}", pnu));
                // Any of the three low RWC bits being set marks the parameter as storable.
                isStorable = (Convert.ToInt32(rwcResponse) & 0x07) != 0;
            }
            catch (Exception e)
            {
                Log.Warn("Cannot get storable.", e);
                throw new FormatException(string.Format("Invalid RWC string format in parameter {0}: {1}", pnu, rwcResponse));
            }

            return new ParameterFlags(isStorable, location, pwdLevel, isOsciable);
        }

        /// <summary>
        /// The fallback sends eight separate commands, and the first one that fails stops it with a
        /// FormatException.
        /// </summary>
        private DeviceParameter ReadParameterInfoComposite(ushort pnu)
        {
            float decimalFactor = GetDecimalFactor(pnu);
            string name = GetName(pnu);
            string description = GetDescription(pnu);
            ushort arraySize = GetArraySize(pnu);
            DataType dataType = GetDataType(pnu);
            ParameterBoundaries boundaries = GetBoundaries(pnu);
            MeasurementUnit measurementUnit = GetMeasurementUnit(pnu);
            ParameterFlags flags = GetFlags(pnu);

            return new DeviceParameter(pnu, name, description, arraySize, dataType, decimalFactor, boundaries, measurementUnit, flags);
        }
    }
}
