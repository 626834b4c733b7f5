using System;

namespace ComDLL.Device
{
    /// <summary>
    /// Contains information about a change in the Status of a Device.
    /// </summary>
    public class DeviceStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Device status before change.
        /// </summary>
        public DeviceStatus OldStatus { get; private set; }
        /// <summary>
        /// Device status after change.
        /// </summary>
        public DeviceStatus NewStatus { get; private set; }

        /// <summary>
        /// Generates a new instance of DeviceStatusEventArgs
        /// </summary>
        /// <param name="oldStatus"></param>
        /// <param name="newStatus"></param>
        public DeviceStatusEventArgs(DeviceStatus oldStatus, DeviceStatus newStatus)
        {
            // Both statuses are kept as passed, so a handler can compare the state before and
            // after the change.
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }

    }
}
