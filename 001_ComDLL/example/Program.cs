using System;
using ComDLL.ConnectionSettings;
using ComDLL.Device;
using ComDLL.Device.DeviceParameters;

namespace ComDLL.Example
{
    /// <summary>
    /// Connects to a device, prints what identifies it and its state, and disconnects.
    /// Usage: ComDLL.Example.exe [host] [port]; port 21062 talks USS (address 0), others RTP.
    /// </summary>
    public static class Program
    {
        private const ushort USS_PORT = 21062;

        /// <summary>
        /// Data logger control, a parameter every device has.
        /// </summary>
        private const ushort SHOWN_PNU = 450;

        public static int Main(string[] args)
        {
            EthernetConnectionSettings settings = new EthernetConnectionSettings();
            settings.IpAddress = args.Length > 0 ? args[0] : "127.0.0.1";
            // The port defaults to 21063 when no second argument is given. Convert.ToUInt16 throws
            // on text that is not a number or on a value above 65535.
            settings.Port = args.Length > 1 ? Convert.ToUInt16(args[1]) : (ushort)21063;
            // Only the exact USS_PORT switches the link to USS. Every other port, the default
            // included, talks RTP.
            settings.UseUssProtocol = settings.Port == USS_PORT;
            settings.UssAddress = 0;

            Device.Device device = new Device.Device(ConnectionManager.Instance.GetProtocolManager(settings));
            if (!device.Connect())
            {
                Console.WriteLine("Connection to {0} failed.", settings);
                return 1;
            }

            Console.WriteLine("Firmware version: {0}", device.Properties.FirmwarePackageVersion);
            Console.WriteLine("Device type:      {0}", device.Properties.DeviceType);
            Console.WriteLine("Serial number:    {0}", device.Properties.SerialNumber);
            Console.WriteLine("Device state:     {0}", device.GetStatus());

            // Reads index 0 of SHOWN_PNU. The description that supplies the name comes from the
            // parameter list the device reported.
            ParameterValue value = device.Parameters.GetParameterValue(SHOWN_PNU, 0);
            Console.WriteLine("Parameter {0} ({1}): {2}", SHOWN_PNU, value.Parameter.Name, value.Value);

            Console.WriteLine("Last errors:");
            foreach (DeviceError error in device.GetLastErrors(5))
            {
                Console.WriteLine("  {0}", error);
            }

            // Reached only after a successful Connect. A failed connect returns 1 above without
            // calling Disconnect.
            device.Disconnect();
            return 0;
        }
    }
}
