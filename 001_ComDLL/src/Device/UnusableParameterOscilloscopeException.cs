using System;

namespace ComDLL.Device
{
	/// <summary>
	/// Exception which will be thrown if a recorded parameter is unusabel by the oscilloscope
	/// </summary>
	public class UnusableParameterOscilloscopeException : OscilloscopeException
	{
		/// <summary>
		/// Constructor with message and parameter number
		/// </summary>
		/// <param name="message">Additional message for the exception. Gets added to the prewritten message.</param>
		/// <param name="pnu">The ParameterNumber which is unusable</param>
		public UnusableParameterOscilloscopeException(string message, UInt16 pnu)
			: base(message)
		{
			// Kept so callers can report which parameter number failed.
			ParameterNumber = pnu;
		}
		/// <summary>
		/// The ParameterNumber which is unusable
		/// </summary>
		public UInt16 ParameterNumber { get; private set; }
	}
}
