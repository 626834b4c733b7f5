using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ComDLL.Util;

namespace ComDLL.Device.DeviceParameters
{
    /// <summary>
    /// Builds a DeviceParameter from the XML answer of DORBETEC.PARAM_GetParameterInfo (and of
    /// each entry of DORBETEC.PARAM_GetAllParameterInfo). The answer carries what the
    /// per-attribute commands return, decoded the same way:
    /// <code>
    /// &lt;answer type="ok"&gt;
    ///   &lt;name&gt;Device state&lt;/name&gt;      PARAM_GetName
    ///   &lt;text&gt;Base64&lt;/text&gt;            PARAM_GetText (code page 1252)
    ///   &lt;arraysize&gt;1&lt;/arraysize&gt;     PARAM_GetArraySizeFor
    ///   &lt;datatype&gt;3078&lt;/datatype&gt;    PARAM_GetDatentypFor (low 4 bits: DataType)
    ///   &lt;decimal&gt;-2&lt;/decimal&gt;        PARAM_GetDezimalfaktorFor (power of ten)
    ///   &lt;unit&gt;20&lt;/unit&gt;              PARAM_GetEinheitFor (MeasurementUnit)
    ///   &lt;min&gt;0&lt;/min&gt;&lt;max&gt;650&lt;/max&gt;   PARAM_GetMinMaxFor
    ///   &lt;flags&gt;273&lt;/flags&gt;           PARAM_GetFlagsFor (bits 0-3 password level, 4-7 location, 8 osciable)
    ///   &lt;rwc&gt;1&lt;/rwc&gt;                 PARAM_GetRWCfor (any of the low 3 bits: storable)
    /// &lt;/answer&gt;
    /// </code>
    /// </summary>
    public class ParameterParser
    {
        public DeviceParameter GetDeviceParameterFromXmlData(ushort pnu, XDocument answer)
        {
            XElement root = answer.Root;

            string name = root.Element("name").Value;
            string text = root.Element("text").Value.Trim();
            string description = text.Length > 0 ? StringUtils.Base64Decode(text) : string.Empty;
            description = new Regex("\r\n$").Replace(description, string.Empty);

            ushort arraySize = Convert.ToUInt16(root.Element("arraysize").Value);
            DataType dataType = TypeUtils.FromInt(Convert.ToInt32(root.Element("datatype").Value));
            float decimalFactor = (float)Math.Pow(10, Convert.ToInt32(root.Element("decimal").Value));
            MeasurementUnit unit = (MeasurementUnit)Enum.Parse(typeof(MeasurementUnit), root.Element("unit").Value);
            ParameterBoundaries boundaries = new ParameterBoundaries(
                Convert.ToDouble(root.Element("min").Value, CultureInfo.InvariantCulture),
                Convert.ToDouble(root.Element("max").Value, CultureInfo.InvariantCulture));

            int flags = Convert.ToInt32(root.Element("flags").Value);
            bool isStorable = (Convert.ToInt32(root.Element("rwc").Value) & 0x07) != 0;
            ParameterFlags parameterFlags = new ParameterFlags(isStorable, (Location)((flags & 0xF0) >> 4),
                (PasswordLevel)(flags & 0x0F), (flags & 0x100) != 0);

            return new DeviceParameter(pnu, name, description, arraySize, dataType, decimalFactor, boundaries, unit, parameterFlags);
        }
    }
}
