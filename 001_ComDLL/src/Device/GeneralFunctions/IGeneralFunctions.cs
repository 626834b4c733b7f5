using System;
using System.Linq;
using ComDLL.Device.DeviceParameters;

namespace ComDLL.Device.GeneralFunctions
{
    /// <summary>
    /// General Info Page on the Portaltool for PC, PPC (FPGA-Version)
    /// </summary>
    public interface IGeneralFunctions
    {
        /// <summary>
        /// <para>Device.Version</para>
        /// <para>1. required for: detecting controller power class,</para>
        /// <para>sampling time of sr-1 and LT, </para>
        /// <para>handling valid/invalid OSCi ranges</para>
        /// <para>Device.Object.Text</para>
        /// <para>2. required for: displaying dropditems in the dropdown fields that are related to  parameterNumbers.</para>
        /// <para>Device.Meta</para>
        /// <para>3. required for: Translating status and control words or status and control word items.</para>
        /// <para>Device.Parameter</para>
        /// <para>4. required for: providing general parameter information (see also Properties area, Datamodel).</para>
        /// <para>5. This service is also used to transfer and revice actual data of the components described in the parameter pages.</para>
        /// <para>Device.Service</para>
        /// <para>6. required for: providing (log and error) messages.</para>
        /// </summary>
        void ReadParameterValue(ParameterValue p);

        /// <summary>
        /// The default timeout is in milliseconds, matching IDevice.WriteParameterValue.
        /// </summary>
        void WriteParameterValue(ParameterValue p, int timeout = 5000);

        /// <summary>
        /// Sends the write without waiting for the device to reply, so a failure goes unnoticed.
        /// </summary>
        void WriteParameterValueWithoutConfirmation(ParameterValue p);

        /// <summary>
        /// Gets the status of the device concerning Connected or Rebooting
        /// </summary>
        ConnectedStatus GetStatus();

        /// <summary>
        /// Read a list of parameters from the device.
        /// </summary>
        void ReadParameterList(ParameterList parameterList);

        /// <summary>
        /// Write a list of parameters into the device.
        /// </summary>
        void WriteParameterList(ParameterList parameterList);

        /// <summary>
        /// Logs in using a password
        /// </summary>
        bool SetPassword(ushort passwordPnu, uint password);

        /// <summary>
        /// Should the optimized reading of parameter be used.
        /// </summary>
        bool UseOptimizedReading { get; set; }

        /// <summary>
        /// Can be set here, while IDevice only exposes it for reading.
        /// </summary>
        ushort PasswordPnu { get; set; }
    }
}
