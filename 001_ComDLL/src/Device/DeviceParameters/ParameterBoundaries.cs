using System;

namespace ComDLL.Device.DeviceParameters
{
    /// <summary>
    /// Lower and upper limit of a parameter. The limits are kept as given, e.g. as the strings
    /// read from the cache file or as the numbers read from the device.
    /// </summary>
    [Serializable]
    public class ParameterBoundaries
    {
        /// <summary>
        /// Smallest allowed value
        /// </summary>
        public object LowerLimit { get; private set; }

        /// <summary>
        /// Largest allowed value
        /// </summary>
        public object UpperLimit { get; private set; }

        public ParameterBoundaries(object lowerLimit, object upperLimit)
        {
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }
    }
}
