using System;
using System.Collections.Generic;
using System.Linq;
using ComDLL.Util;

namespace ComDLL.Device.DeviceParameters
{
    /// <summary>
    /// Ordered list of parameter values. Requests built from it and the replies decoded into it
    /// follow the order in which the values were added.
    /// </summary>
    public class ParameterList
    {
        private readonly List<ParameterValue> values = new List<ParameterValue>();

        public void Add(ParameterValue value)
        {
            values.Add(value);
        }

        public int Count()
        {
            return values.Count;
        }

        /// <summary>
        /// The values in the order they were added.
        /// </summary>
        public List<ParameterValue> GetAllParameterValues()
        {
            return values;
        }

        /// <summary>
        /// Argument list of DORBETEC.GetParameter that reads all values in one command:
        /// pnu:index pairs separated by commas, e.g. "405:2,450:0".
        /// </summary>
        public string GetStringForReading()
        {
            return string.Join(",", values.Select(v => v.ParameterNumber + ":" + v.Index).ToArray());
        }

        /// <summary>
        /// Sets the values, in order, from the strings the device returned for
        /// GetStringForReading, converted to each parameter's data type.
        /// </summary>
        public void UpdateValues(object[] newValues)
        {
            for (int i = 0; i < values.Count; i++)
            {
                values[i].Value = TypeUtils.ConvertFromString(Convert.ToString(newValues[i]).Trim(), values[i].Parameter.DataType);
            }
        }
    }
}
