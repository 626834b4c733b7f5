namespace ComDLL.Device.DeviceParameters
{
    /// <summary>
    /// Holder of a value read from or written to the device.
    /// </summary>
    public class SimpleParameterValue
    {
        /// <summary>
        /// The value, typed as the parameter's data type once it was read
        /// </summary>
        public object Value { get; set; }
    }

    /// <summary>
    /// Value of one array element (index) of a device parameter.
    /// </summary>
    public class ParameterValue : SimpleParameterValue
    {
        /// <summary>
        /// Description of the parameter the value belongs to
        /// </summary>
        public DeviceParameter Parameter { get; private set; }

        /// <summary>
        /// Array index of the value; 0 for parameters that are no arrays
        /// </summary>
        public ushort Index { get; private set; }

        /// <summary>
        /// Parameter number of the described parameter
        /// </summary>
        public ushort ParameterNumber
        {
            get { return Parameter.ParameterNumber; }
        }

        public ParameterValue(DeviceParameter parameter, ushort index, object value = null)
        {
            Parameter = parameter;
            Index = index;
            Value = value;
        }

        /// <summary>
        /// Copy of this value for the same parameter and index; the description is shared.
        /// </summary>
        public ParameterValue Clone()
        {
            return new ParameterValue(Parameter, Index, Value);
        }
    }
}
