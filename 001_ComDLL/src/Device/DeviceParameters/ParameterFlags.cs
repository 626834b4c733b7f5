using System;

namespace ComDLL.Device.DeviceParameters
{
    /// <summary>
    /// Flags of a parameter as the device reports them: storage, location, the password level
    /// needed and whether the oscilloscope can trace it.
    /// </summary>
    [Serializable]
    public class ParameterFlags
    {
        /// <summary>
        /// The value is stored permanently on the device
        /// </summary>
        public bool IsStorable { get; private set; }

        /// <summary>
        /// Location of the parameter on the device
        /// </summary>
        public Location Location { get; private set; }

        /// <summary>
        /// Password level needed to access the parameter
        /// </summary>
        public PasswordLevel PasswordLevel { get; private set; }

        /// <summary>
        /// The oscilloscope can trace the parameter
        /// </summary>
        public bool IsOsciable { get; private set; }

        public ParameterFlags(bool isStorable, Location location, PasswordLevel passwordLevel, bool isOsciable)
        {
            IsStorable = isStorable;
            Location = location;
            PasswordLevel = passwordLevel;
            IsOsciable = isOsciable;
        }
    }
}
