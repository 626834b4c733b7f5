using System;
using System.Text;
using ComDLL.Device.DeviceParameters;
using System.Globalization;
namespace ComDLL.Util
{
    public static class TypeUtils
    {

        public static DataType FromInt(int dataTypeValue)
        {
            DataType res = DataType.NotSet;
            try
            {
                // Only the low four bits select the type, so 0x13 and 0x03 give the same DataType.
                // The cast never throws, and an unnamed value passes through unchecked.
                res = (DataType)(dataTypeValue & 0x0F);
            }
            catch { 
            }
            return res;
        }
        /// <summary>
        /// Replaces value in place with the device representation. Float32 becomes its raw IEEE bit
        /// pattern as a uint, for example 1.0f becomes 0x3F800000.
        /// </summary>
        public static void ConvertByDataType(ref Object value, DataType type)
        {
            switch (type)
            {
                case DataType.Bit:
                    value = Convert.ToByte(value);
                    break;
                case DataType.Float32:
                    value = BitConverter.ToUInt32(BitConverter.GetBytes(Convert.ToSingle(value)), 0);
                    break;
                case DataType.Signed8:
                    value = Convert.ToSByte(value);
                    break;
                case DataType.Signed16:
                    value = Convert.ToInt16(value);
                    break;
                case DataType.Unsigned16:
                    value = Convert.ToUInt16(value);
                    break;
                case DataType.Signed32:
                    value = Convert.ToInt32(value);
                    break;
                case DataType.Unsigned32:
                    value = Convert.ToUInt32(value);
                    break;
                case DataType.Unsigned8:
                    value = Convert.ToByte(value);
                    break;
                default:
                    // NotSet and any other unlisted type end here.
                    throw new Exception("DataType conversion error.");
            }

        }
        public static object ConvertFromString(string value, DataType type)
        {
            // A fixed culture makes "1.5" parse the same on every machine, whatever the thread's
            // culture is.
            CultureInfo culture = new CultureInfo("en-US");
            switch (type)
            {
                case DataType.Float32:
                    return float.Parse(value, culture);
                case DataType.Bit:
                case DataType.Unsigned8:
                    // Bit is parsed as a full byte, so "2" is accepted.
                    return Byte.Parse(value, culture);
                case DataType.Signed8:
                    return SByte.Parse(value, culture);
                case DataType.Unsigned16:
                    return UInt16.Parse(value, culture);
                case DataType.Signed16:
                    return Int16.Parse(value, culture);
                case DataType.Unsigned32:
                    return UInt32.Parse(value, culture);
                case DataType.Signed32:
                    return Int32.Parse(value, culture);
                default:
                    throw new Exception("DataType conversion error.");
            }
        }
        /// <summary>
        /// Returns null for an unlisted DataType. Callers passing it on to UIntToType or TypeToUInt
        /// then hit type.Name on null.
        /// </summary>
        public static Type GetCorrespondingType(DataType dataType)
        {
            Type conversionType = null;
            switch (dataType)
            {
                case DataType.Bit:
                case DataType.Unsigned8:
                    conversionType = typeof(byte);
                    break;
                case DataType.Signed8:
                    conversionType = typeof(sbyte);
                    break;
                case DataType.Unsigned16:
                    conversionType = typeof(ushort);
                    break;
                case DataType.Signed16:
                    conversionType = typeof(short);
                    break;
                case DataType.Unsigned32:
                    conversionType = typeof(uint);
                    break;
                case DataType.Signed32:
                    conversionType = typeof(int);
                    break;
                case DataType.Float32:
                    conversionType = typeof(float);
                    break;
                default:
                    break;
            }
            return conversionType;
        }
        /// <summary>
        /// Narrows a raw 32-bit field value to the given type. Integer casts keep only the low
        /// bits, so 0x1FF becomes byte 0xFF and sbyte -1. Float reinterprets the bits and does not
        /// convert the number.
        /// </summary>
        public static object UIntToType(uint value, Type type)
        {
            if (type == typeof(byte))
            {
                return (byte)value;
            }
            else if (type == typeof(sbyte))
            {
                return (sbyte)value;
            }
            else if (type == typeof(short))
            {
                return (short)value;
            }
            else if (type == typeof(ushort))
            {
                return (ushort)value;
            }
            else if (type == typeof(int))
            {
                return (int)value;
            }
            else if (type == typeof(uint))
            {
                return value;
            }
            else if (type == typeof(float))
            {
                return BitConverter.ToSingle(BitConverter.GetBytes(value), 0);
            }
            else
                throw new Exception("No conversion defined for " + type.Name);
        }
        /// <summary>
        /// Inverse of UIntToType. Negative signed values are sign-extended, so short -1 gives
        /// 0xFFFFFFFF. Convert.* throws OverflowException for values outside the target range.
        /// </summary>
        public static uint TypeToUInt(object value, Type type)
        {
            if (type == typeof(byte))
            {
                return Convert.ToByte(value);
            }
            else if (type == typeof(sbyte))
            {
                return (uint)Convert.ToSByte(value);
            }
            else if (type == typeof(short))
            {
                return (uint)Convert.ToInt16(value);
            }
            else if (type == typeof(ushort))
            {
                return Convert.ToUInt16(value);
            }
            else if (type == typeof(int))
            {
                return (uint)Convert.ToInt32(value);

            }
            else if (type == typeof(uint))
            {
                return Convert.ToUInt32(value);
            }
            else if (type == typeof(float))
            {
                // Stores the bit pattern of the float, not its numeric value.
                return BitConverter.ToUInt32(BitConverter.GetBytes(Convert.ToSingle(value)), 0);
            }
            else
                throw new Exception("No conversion defined for " + type.Name);
        }
    }
}
