using System;
using System.Globalization;
using ComDLL.Util;
using log4net;

namespace ComDLL.Device.DeviceParameters
{
	/// <summary>
	/// Class which represents a parameter of the drive
	/// </summary>
    [Serializable]
	public class DeviceParameter
	{
        private UInt16 parameterNumber;
        private UInt16 arraySize;
        private DataType dataType;
        private MeasurementUnit measurementUnit;
        private string name;
        private ParameterBoundaries boundaries;
        private ParameterFlags flags;
        private string description;
        private float decimalFactor;

        /// <summary>
        /// Decimal factor of the parameter.
        /// The value with which the parameter should be divided to get the real value. (eg. decFactor = 1000 -> i = 16.325 - 16325)
        /// </summary>
        public float DecimalFactor
        {
            get { return decimalFactor; }
            set { decimalFactor = value; }
        }
        /// <summary>
        /// Decimal factor level of the parameter -> dec=1 --> i=163,25 / dec = 10-> i = 16322
        /// </summary>
        public int DecimalFactorLevel
        {
            get
            {
                // The decimal factor rounded to a power of ten, for example a factor of 1000 gives
                // 3 and 999.9 also gives 3.
                return (int)Math.Round(Math.Log10(decimalFactor)); ;
            }
        }
        /// <summary>
        /// Description of the parameter
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
		/// <summary>
		/// Parameter number of the parameter
		/// </summary>
        public UInt16 ParameterNumber
        {
            get { return parameterNumber; }
            set { parameterNumber = value; }
        }
        /// <summary>
        /// Array size of the parameter
        /// </summary>
        public UInt16 ArraySize
        {
            get { return arraySize; }
            set { arraySize = value; }
        }
        /// <summary>
        /// DataType of the parameter
        /// </summary>
        public DataType DataType
        {
            get { return dataType; }
            set { dataType = value; }
        }
        /// <summary>
        /// Boundaries of the parameter - only on indext 0 they are used -> all other indexes have the same boundaries like index 0.
        /// </summary>
        public ParameterBoundaries Boundaries
        {
            get { return boundaries; }
            set { boundaries = value; }
        }
        /// <summary>
        /// Measurement unit of the parameter
        /// </summary>
        public MeasurementUnit MeasurementUnit
        {
            get { return measurementUnit; }
            set { measurementUnit = value; }
        }
        /// <summary>
        /// Name of the paramter
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        /// <summary>
        /// Flags of the paramter
        /// </summary>
        public ParameterFlags Flags
        {
            get { return flags; }
            set { flags = value; }
        }

		private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Default constructor
		/// </summary>
		public DeviceParameter()
		{
			// Zero limits and default flags, so Boundaries and Flags are never null after this
			// constructor.
			Boundaries = new ParameterBoundaries(0, 0);
            Flags = new ParameterFlags(false, Location.None, PasswordLevel.All, false);
		}
		/// <summary>
		/// Creates a new instance of ParameterEntry with the given params
		/// The decimalfactor internaly calculated
		/// </summary>
		/// <param name="parameterNumber"></param>
		/// <param name="name"></param>
        /// <param name="description"></param>
		/// <param name="arraySize"></param>
		/// <param name="dataType"></param>
		/// <param name="decimalFactor"></param>
		/// <param name="boundaries"></param>
		/// <param name="measurementUnit"></param>
        /// <param name="flags"></param>
		public DeviceParameter(UInt16 parameterNumber, string name, string description, UInt16 arraySize, DataType dataType, float decimalFactor, ParameterBoundaries boundaries, MeasurementUnit measurementUnit, ParameterFlags flags)
		{
			ParameterNumber = parameterNumber;
			ArraySize = arraySize;
			DataType = dataType;
			MeasurementUnit = measurementUnit;
			Name = name;
            Flags = flags;
		    Description = description;
		    DecimalFactor = decimalFactor;
			// If either limit prints as empty text, both limits are kept as given. Otherwise both
			// are printed and reparsed with the invariant culture into the data type's CLR type,
			// for example "1.5" becomes a float for a float type.
			if ((string.IsNullOrEmpty(boundaries.LowerLimit.ToString())) || (string.IsNullOrEmpty(boundaries.UpperLimit.ToString())))
			{
			    Boundaries = boundaries;
			}
			else
			{
				var type = TypeUtils.GetCorrespondingType(dataType);
				Boundaries = new ParameterBoundaries(
					Convert.ChangeType(Convert.ToString(boundaries.LowerLimit, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture),
					Convert.ChangeType(Convert.ToString(boundaries.UpperLimit, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture));
			}
		}
        /// <summary>
        /// Creates a new instance of ParameterEntry with the given params
        /// The decimalfactor internaly calculated
        /// </summary>
        /// <param name="parameterNumber"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
		/// <param name="arraySize"></param>
		/// <param name="dataType"></param>
        /// <param name="decimalFactorLevel"></param>
		/// <param name="boundaries"></param>
		/// <param name="measurementUnit"></param>
		/// <param name="flags"></param>
		public DeviceParameter(UInt16 parameterNumber, string name, string description, UInt16 arraySize, DataType dataType, int decimalFactorLevel, ParameterBoundaries boundaries, MeasurementUnit measurementUnit, ParameterFlags flags)
            :this(parameterNumber,name,description,arraySize,dataType,(float)Math.Pow(10d,decimalFactorLevel),boundaries,measurementUnit,flags)
		{
			
		}
	}
}
