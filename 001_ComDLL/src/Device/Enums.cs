using ComDLL.Protocols.Rtp;

namespace ComDLL.Device
{
    public enum OperationMode
    {
        /// <summary>
        /// XModem is the mode ReopenCom can switch the connection to.
        /// </summary>
        NormalOperation,
        XModem
    }

    public enum DeviceStatus
    {
        Disconnected,   ///< device is not connected
        Connected,      ///< device is connected
        Rebooting       ///< device is rebooting
    }

    /// <summary>
    /// Values 0 to 7 follow the device's own numbering, so keep them. Indetermined is local to this
    /// library.
    /// </summary>
    public enum ConnectedStatus
    {
       Indetermined = -1, // this value is not part of the state machine of the device, but a status when the detection did not succeed ==> used for online switch
       Initializing = 0,  ///< device is in init mode
       SwitchedOff = 1,   ///< device is in switched off mode
       Activating = 2,    ///< device is in activating mode
       Ready = 3,         ///< device is ready
       Operation = 4,     ///< device is in operation mode
       Stoppage = 5,      ///< device is in stoppage mode
       TransientFailure = 6, ///< device has transient failure
       Failure = 7        ///< device is in failure mode
    }

    public enum MeasurementStatus
    {
        None = 0,
        Initializing = 1,
        WaitingTrigger = 2,
        LoadingValues = 3,
        Disposing = 4,
        Evaluating = 5
    }

    /// <summary>
    /// These must match the flank type codes of the SetTrigger command, 0 to 5.
    /// </summary>
    public enum TriggerType
    {
        RisingEdge = 0x00,
        TrailingEdge = 0x01,
        Edge = 0x02,
        BiggerOrEqual = 0x03,
        SmallerOrEqual = 0x04,
        NoTrigger = 0x05
    }

    /// <summary>
    /// Mirrors the -1, 0 and 1 strings returned by DORBETEC.OSCI.Status.
    /// </summary>
    public enum OsciRecordingStatus
    {
        Error = -1,
        NotReady = 0,
        Ready = 1
    }

}
