namespace ComDLL.Device.DeviceParameters
{
    /// <summary>
    /// Datatypes symbolize a device parameter.
    /// </summary>
    public enum DataType {
        /// <summary>
        /// These numeric values are sent as the data type codes, so they must not be renumbered.
        /// </summary>
        NotSet = 0,
        Bit = 1,
        Signed8 = 2,
        Signed16 = 3,
        Signed32 = 4,
        Unsigned8 = 5,
        Unsigned16 = 6,
        Unsigned32 = 7,
        Float32 = 8,
        Float64 = 9
	};
    /// <summary>
    /// The location definition for an parameter.
    /// </summary>
    public enum Location{
		/// <summary>
		/// Location on the device: SR or LT.
		/// </summary>
		None = 0, 
		SR = 1, 
		LT = 2
	};

    /// <summary>
    /// Measurment units of parameters resembling a physical value.
    /// </summary>
    public enum MeasurementUnit {
		/// <summary>
		/// The values are unit codes exchanged with the device and are not contiguous, so never
		/// renumber them. Minute, Hour and Day are large composite codes.
		/// </summary>
		None = 0		,
		Meter = 1		,
		Quadratmeter = 2		,
		CubicMeter = 3		,
		Second = 4		,
		Newton = 5		,
		Pascal = 6		,
		Watt = 9		,
		Hertz = 20	,
		Volt = 21		,
		Ampere = 34	,
		Coulomb = 48	,
		Henry = 49	,
		Siemens = 50	,
		Ohm = 51		,
		Kelvin = 52	,
		CelsiusDegree = 53	,
		Degree = 54		,
		VoltPerSecond = 55		,
		AmperePerSecond = 56		,
		HerzPerSecond = 57		,
		Farad = 58		,
		Radian = 113		,
		Weg = 254		,
		Speed = 255		,
		Bar = 1286		,
		Minute = 17924		,
		Hour = 18948		,
		Day = 19716	
	};

    /// <summary>
    /// The numbers order the access levels, and a higher value means more rights. The comments on
    /// the Parameters commands refer to "Development level and above" in this ordering.
    /// </summary>
    public enum PasswordLevel {
		All = 0x0000,
		User = 0x0001,
		Reserved2 = 0x0002,
		Einrichter = 0x0003,
		Service = 0x0004,
		Production = 0x0005,
		Development = 0x0006,
		Debug = 0x0007,
		SpReserved8 = 0x0008,
		SpLimit = 0x0009,
		SpCountryCode = 0x000A,
		SpCountrySettings = 0x000B,
		SpReserved12 = 0x000C,
		SpReserved13 = 0x000D,
		SpReserved14 = 0x000E,
		SpInit = 0x000F
	};
}
