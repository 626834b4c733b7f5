using System;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using ComDLL.Util;

namespace ComDLL.Device
{
    /// <summary>
    /// Device identity values are read lazily and cached until they are cleared.
    /// </summary>
    public class InverterProperties : IDeviceProperties
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // PNU of Firmware package version parameter
        private const int FIRMWARE_PACKAGE_VERSION_PNU = 0;
        private const ushort DEVICE_TYPE_PNU = 20;
        private const ushort SERIAL_NUMBER_PNU = 43;

        private readonly IProtocolManager manager;
        private string firmwarePackageVersion = string.Empty;
        private string deviceType = string.Empty;
        private string serialNumber = string.Empty;
        private string macAddress = string.Empty;
        private string parametersCacheFilePath = string.Empty;

        internal InverterProperties(IProtocolManager manager)
        {
            FirmwarePackageVersionPnu = FIRMWARE_PACKAGE_VERSION_PNU;
            DeviceTypePnu = DEVICE_TYPE_PNU;
            SerialNumberPnu = SERIAL_NUMBER_PNU;
            this.manager = manager;
        }

        public ushort DeviceTypePnu
        {
            get;
            set;
        }

        public ushort FirmwarePackageVersionPnu
        {
            get;
            set;
        }
        public ushort SerialNumberPnu
        {
            get;
            set;
        }

        public string FirmwarePackageVersion
        {
            get
            {
                // An empty cached value counts as not read, so a device that returns an empty
                // string is queried again on every get.
                if (string.IsNullOrEmpty(firmwarePackageVersion))
                {
                    // Setting the field here does not return early. A null manager still reaches
                    // the try block, and the catch handles it.
                    if (manager == null)
                        firmwarePackageVersion = string.Empty;

                    try
                    {
                        // Unlike the other properties, this one uses CallSpecialFunction, and its
                        // result does not have quotes stripped.
                        firmwarePackageVersion = manager.RtpProtocol.CallSpecialFunction<string>("DORBETEC.GetStringParameter {0}", FirmwarePackageVersionPnu);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Cannot get FWP.", ex);
                        firmwarePackageVersion = string.Empty;
                    }
                }

                return firmwarePackageVersion;
            }
            set
            {
                firmwarePackageVersion = value;
            }
        }

        public string DeviceType
        {
            get
            {
                if (string.IsNullOrEmpty(deviceType))
                {
                    if (manager == null)
                        deviceType = string.Empty;

                    try
                    {
                        var response = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.GetStringParameter {0}", DeviceTypePnu));
                        response = new Regex("^\"").Replace(response, string.Empty);
                        response = new Regex("\"$").Replace(response, string.Empty);

                        deviceType = response;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Cannot get Device type.", ex);
                        deviceType = string.Empty;
                    }
                }
                return deviceType;
            }
            set
            {
                deviceType = value;
            }
        }

        public string SerialNumber
        {
            get
            {
                if (string.IsNullOrEmpty(serialNumber))
                {
                    if (manager == null)
                        serialNumber = string.Empty;

                    try
                    {
                        var response = manager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.GetStringParameter {0}", SerialNumberPnu));
                        response = new Regex("^\"").Replace(response, string.Empty);
                        response = new Regex("\"$").Replace(response, string.Empty);

                        serialNumber = response;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Cannot get serial number.", ex);
                        serialNumber = string.Empty;
                    }
                }
                return serialNumber;
            }
            internal set
            {
                serialNumber = value;
            }
        }

        public string MacAddress
        {
            get
            {
                if (string.IsNullOrEmpty(macAddress))
                {
                    if (manager == null)
                        macAddress = string.Empty;

                    try
                    {
                        var response = manager.RtpProtocol.SendRtpCommand("DORBETEC.I2C5200_EEPROM_GetMacAddress");
                        response = new Regex("^\"").Replace(response, string.Empty);
                        response = new Regex("\"$").Replace(response, string.Empty);

                        macAddress = response;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Cannot get mac address.", ex);
                        macAddress = string.Empty;
                    }
                }
                // The address is upper-cased on every get, including values that were set
                // directly.
                if (macAddress != null)
                    macAddress = macAddress.ToUpper();
                return macAddress;
            }
            set
            {
                macAddress = value;
            }
        }

        public string ParametersCacheFilePath
        {
            get
            {
                return parametersCacheFilePath;
            }
            set
            {
                parametersCacheFilePath = value;
            }
        }

        /// <summary>
        /// Clearing these fields makes the next get query the device again. The firmware version
        /// and MAC address stay cached.
        /// </summary>
        public void Reset()
        {
            SerialNumber = null;
            DeviceType = null;
        }

    }
}
