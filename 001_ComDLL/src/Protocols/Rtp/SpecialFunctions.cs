using System;
namespace ComDLL.Protocols.Rtp {
    #region SpecialFunctions
	/// <summary>
	/// Command text templates sent over RTP. The {n} placeholders are meant to be filled with
	/// String.Format.
	/// </summary>
	public static class SpecialFunctions {
		#region DataLogger Commands
        public static class DataLogger {
            /// <summary>
            /// <code>DORBETEC.DATLOG_GetData {0}</code>
            /// <para>- {0}    timestamp in unix time</para>
            /// </summary>
            public const string GetData = "DORBETEC.DATLOG_GetData {0}";
        }
        #endregion

		#region Device Commands
		/// <summary>
		/// Device-level commands. Those without a placeholder are sent exactly as written.
		/// </summary>
		public static class Device {
			/// <summary>
			/// <code>DORBETEC.SetTime "{0}"</code>
			/// <para>- {0}    timestamp in ISO 8601 representation (2015-08-22T20:50:31.030441+0200)</para>
			/// </summary>
			public const string SetTime = "DORBETEC.SetTime \"{0}\"";

			/// <summary>
			/// The device command names are partly German and must be kept exactly, because the
			/// device matches the string.
			/// </summary>
			public const string GetCountryData = "DORBETEC.GetLaendercodeListe";

			public const string TestPortal = "DORBETEC.PORTAL_Testfunktion";

			public const string GetFirmwareVersion = "DORBETEC.GetFirmwareVersion";

			public const string GetUpdateFirmwarePackage = "DORBETEC.UPDATE_GetFirmwarepackage";

			public const string GetUpdateProgress = "DORBETEC.UPDATE_GetUpdateProgress";

			public const string GetUpdateables = "DORBETEC.UPDATE_GetUpdateables";

			/// <summary>
			/// <code>DORBETEC.UPDATE_DoUpdate {0}, {1}</code>
			/// <para>- {0}: V5200 File Adress</para>
			/// <para>- {1}: V5200 File SIZE</para>
			/// </summary>
			public const string DoUpdate = "DORBETEC.UPDATE_DoUpdate {0}, {1}";

			/// <summary>
			/// <para>Indicates to the device that update mode is running.</para>
			/// </summary>
			public const string UpdateIsRunning = "DORBETEC.UPDATE_UpdateIsRunning";

			/// <summary>
			/// GetFirmwareVersion returns the version, while this returns the build.
			/// </summary>
			public const string GetFirmwareBuild = "DORBETEC.GetFirmwareBuild";

			/// <summary>
			/// <code>DORBETEC.ERROR_GetLastErrors {0}</code>
			/// <para>- {0}    Anzahl der abzurufenden Meldungen</para>
			/// </summary>
			public const string GetLastErrors = "DORBETEC.ERROR_GetLastErrors {0}";

			/// <summary>
			/// Note the GLOBPPC_ prefix, unlike GetLastErrors, which uses ERROR_.
			/// </summary>
			public const string GetLastError = "DORBETEC.GLOBPPC_GetLastError";

			//Memory
			public const string GLOBPPC_RAM_malloc = "DORBETEC.GLOBPPC_RAM_malloc {0}";

			public const string GLOBPPC_RAM_write = "DORBETEC.GLOBPPC_RAM_write {0}";

			public const string GLOBPPC_RAM_free = "DORBETEC.GLOBPPC_RAM_free {0}";

			/// <summary>
			/// Asks the device for the list of commands it supports.
			/// </summary>
			public const string GetCommandList = "DORBETEC.GetCommandList";

			public const string GetPasswordPNU = "DORBETEC.PARAM_GetPasswordPNU";

			/// <summary>
			/// Returns the content of the EEPROM LocalAdminMAC parameter.
			/// Only supported in develop/spperf level on SoftStarters.
			/// </summary>
			public const string GetEEPROMMacAddress = "DORBETEC.I2C5200_EEPROM_GetMacAddress";

			/// <summary>
			/// <code>DORBETEC.GLOBPPC_EnableDisableSelftests {0}</code>
			/// <para>- {0}: [0] Off [1] On</para>
			/// </summary>
			public const string SetSelfTest = "DORBETEC.GLOBPPC_EnableDisableSelftests {0}";

			/// <summary>
			/// <code>DORBETEC.GLOBPPC_Reboot</code>
			/// <para>- {0}: none [0] On</para>
			/// </summary>
			public const string Reboot = "DORBETEC.GLOBPPC_Reboot";

			/// <summary>
			/// The following version queries take no arguments.
			/// </summary>
			public const string GetFPGAVersion = "DORBETEC.FPGA_GetVersion";

			public const string GetWSBootloaderVersion = "DORBETEC.GLOBPPC_WSBootloaderVersion";

			public const string GetWSVersion = "DORBETEC.GLOBPPC_WSVersion";

			/// <summary>
			/// Reports the version of the USS masters.
			/// </summary>
			public const string GetUSSMastersVersion = "DORBETEC.UPDATE_USS_Masters_version";
		}
		#endregion

		#region Meta Commands
		/// <summary>
		/// Meta texts used to translate the status and control words.
		/// </summary>
		public static class Meta {
			/// <summary>
			/// <para>Information resource about menu-sets that are defined and their text for a specific language.</para>
			/// <code>DORBETEC.META_GetMenueTexte {0}</code>
			/// <para>- {0}: language</para>
			/// </summary>
			public const string GetMenusTexts = "DORBETEC.META_GetMenueTexte {0}";

			/// <summary>
			/// The German "Statuswort" and "Steuerwort" name the status and control words.
			/// </summary>
			public const string GetStatusValueLists = "DORBETEC.META_GetStatuswortListe";

			public const string GetControlValueLists = "DORBETEC.META_GetSteuerwortListe";
		}
		#endregion

		#region Oscilloscope Commands
		/// <summary>
		/// Oscilloscope commands. Typical order: AllocChannels, InstallChannels, SetZeit,
		/// SetTrigger, Start, then poll Status and call GetData.
		/// </summary>
		public static class Osci {
			/// <summary>
			/// returns the smallest possible sampling rate
			/// </summary>
			public const string SmallestSampleRate = "DORBETEC.OSCI.KleinstePeriode";

			/// <summary>
			/// connects the oscilloscope to a specific trace buffer for data exchange.
			/// <code>DORBETEC.OSCI.AllocChannels {0}</code>
			/// <para>- {0}: buffer number</para>
			/// </summary>
			public const string AllocChannels = "DORBETEC.OSCI.AllocChannels {0}";

			/// <summary>
			/// installs the trace channel/*s*/ that are to be recorded by the oscilloscope.
			/// <code>DORBETEC.OSCI.InstallChannels {0}</code>
			/// <para>- {0}: PNU:idx pairs string. single pairs are comma seperated</para>
			/// <para>example: 1333:0,1074:0,1120:0,1122:0,1124:0,1334:0</para>
			/// </summary>
			public const string InstallChannel = "DORBETEC.OSCI.InstallChannels {0}";

			/// <summary>
			/// <code>DORBETEC.OSCI.SetZeit {0}, {1}, {2}</code>
			/// <para>- {0}: SampleRate[ms]: time interval of the sampling rate.</para>
			/// <para>- {1}: OverallTime[ms]: length of the oscillogram.</para>
			/// <para>- {2}: TimeAfterTrigger[ms]: time delay between detection and start of oscillogram recording</para>
			/// <para>returns sampleRate[ms]: The actual sampling rate. This may be higher than the SampleRate parameter, when the SampleRate is less than the smallest period for this hardware.</para>
			/// </summary>
			public const string SetTraceConfiguration = "DORBETEC.OSCI.SetZeit {0}, {1}, {2}";

			/// <summary>
			/// Stops the oscilloscope.
			/// </summary>
			public const string Stop = "DORBETEC.OSCI.Stop";

			/// <summary>
			/// Starts the oscilloscope.
			/// </summary>
			public const string Start = "DORBETEC.OSCI.Start";

			/// <summary>
			/// Sets the trigger signal
			/// <para>"PNU,index,threshold,type;PNU,index,threshold,type</para>
			/// <para>PNU: TriggerDetectorChannel. PNU of the trace channel that is used for triggering.</para>
			/// <para>index: TriggerDetectorChannel. index of the trace channel that is used for triggering.</para>
			/// <para>threshold:  TriggerThreshold. The threshold of PNU:index for the trigger event.</para>
			/// <para>type: TriggerFlankType. The flank type to be detected.</para>
			/// <para> Values are:</para>
			/// <para> 0 = rising edge</para>
			/// <para> 1= falling edge</para>
			/// <para> 2= any edge</para>
			/// <para> 3= bigger or equal</para>
			/// <para> 4= smaller or equal</para>
			/// <para> 5= notrigger</para>
			/// <para>example: 1124,0,2000,3</para>
			/// <para>in doc: DORBETEC.OSCI.SetTrigger 1333,0,10,3;1074,0,150,3</para>
			/// <code>DORBETEC.OSCI.SetTrigger {0}</code>
			/// <para>- {0}: PNU:idx pairs string. single pairs are comma seperated with their corresponding threshold of the trigger pnu and the trigger type</para>
			/// </summary>
			public const string SetTrigger = "DORBETEC.OSCI.SetTrigger {0}";

			/// <summary>
			/// status return values are
			/// <para>"-1" (error),</para>
			/// <para>"0"  (oscilloscope not ready to send)</para>
			/// <para>"1"  (oscilloscope ready to send).</para>
			/// </summary>
			public const string GetStatus = "DORBETEC.OSCI.Status";

			/// <summary>
			/// Returns an oscilloscope dataset.
			/// </summary>
			public const string GetData = "DORBETEC.OSCI.GetData";
		}
		#endregion

		#region Parameter Commands
		/// <summary>
		/// Parameter commands. Most take a PNU as their only argument.
		/// </summary>
		public static class Parameters {
			/// <summary>
			/// Gets a list of all available parameter pnus.
			/// </summary>
			public const string GetAllParameterInfo = "DORBETEC.PARAM_GetAllParameterInfo";

			/// <summary>
			/// <code>DORBETEC.PARAM_GetParameterInfo {0}</code>
			/// <para>- {0}: PNU</para>
			/// </summary>
			public const string GetParameterInfo = "DORBETEC.PARAM_GetParameterInfo {0}";

			/// <summary>
			/// Triggers the persist of all parameters with the
			/// VOLATILE flag set in the slave processor.
			/// </summary>
			public const string PersistParametersToFlash = "DORBETEC.GLOBPPC_WS_WriteFlash";

			/// <summary>
			/// Has the same effect as persistParametersToFlash, but can be called via RTP.
			/// </summary>
			public const string RtpCommandPersistParameters = "DORBETEC.GLOBPPC_WS_WriteFlash";

			/// <summary>
			/// Disables auto flush in Development level and above.
			/// Has no effect in lower passwd levels.
			/// </summary>
			public const string DisableSRAutoFlush = "DORBETEC.PARAM_AutoFlushing_Disable";

			/// <summary>
			/// Enables auto flush in Development level and above.
			/// Has no effect in lower passwd levels.
			/// </summary>
			public const string EnableSRAutoFlush = "DORBETEC.PARAM_AutoFlushing_Enable";

			/// <summary>
			/// <code>DORBETEC.PARAM_GetName {0}</code>
			/// <para>- {0}: PNU</para>
			/// </summary>
			public const string GetName = "DORBETEC.PARAM_GetName {0}";

			/// <summary>
			/// <code>DORBETEC.PARAM_GetText {0}</code>
			/// <para>- {0}: PNU</para>
			/// </summary>
			public const string GetText = "DORBETEC.PARAM_GetText {0}";

			/// <summary>
			/// <code>DORBETEC.PARAM_GetArraySizeFor {0}</code>
			/// <para>- {0}: PNU</para>
			/// </summary>
			public const string GetArraySize = "DORBETEC.PARAM_GetArraySizeFor {0}";

			/// <summary>
			/// <code>DORBETEC.PARAM_GetDatentypFor {0}</code>
			/// <para>- {0}: PNU</para>
			/// </summary>
			public const string GetDataType = "DORBETEC.PARAM_GetDatentypFor {0}";

			/// <summary>
			/// <code>DORBETEC.PARAM_GetDezimalfaktorFor {0}</code>
			/// <para>- {0}: PNU</para>
			/// </summary>
			public const string GetDecimalFactor = "DORBETEC.PARAM_GetDezimalfaktorFor {0}";

			/// <summary>
			/// <code>DORBETEC.PARAM_GetEinheitFor {0}</code>
			/// <para>- {0}: PNU</para>
			/// </summary>
			public const string GetUnit = "DORBETEC.PARAM_GetEinheitFor {0}";

			/// <summary>
			/// <code>DORBETEC.PARAM_GetMinMaxFor {0}</code>
			/// <para>- {0}: PNU</para>
			/// </summary>
			public const string GetBoundaries = "DORBETEC.PARAM_GetMinMaxFor {0}";

			/// <summary>
			/// <code>DORBETEC.PARAM_GetFlagsFor {0}</code>
			/// <para>- {0}: PNU</para>
			/// </summary>
			public const string GetFlags = "DORBETEC.PARAM_GetFlagsFor {0}";

			/// <summary>
			/// <code>DORBETEC.PARAM_GetRWCfor {0}</code>
			/// <para>- {0}: PNU</para>
			/// </summary>
			public const string GetRWC = "DORBETEC.PARAM_GetRWCfor {0}";

			/// <summary>
			/// <code>DORBETEC.SetParameter {0}, {1}, {2}</code>
			/// <para>- {0}: PNU</para>
			/// <para>- {1}: INDEX</para>
			/// <para>- {2}: VALUE</para>
			/// </summary>
			public const string SetParameter = "DORBETEC.SetParameter {0}, {1}, {2}";

			/// <summary>
			/// <code>DORBETEC.GetParameter {0}, {1}</code>
			/// <para>- {0}: PNU</para>
			/// <para>- {1}: INDEX</para>
			/// <para>- returns: VALUE</para>
			/// </summary>
			public const string GetParameter = "DORBETEC.GetParameter {0}, {1}";

			/// <summary>
			/// <code>DORBETEC.GetStringParameter {0}</code>
			/// <para>- {0}: PNU</para>
			/// <para>- returns: STRING</para>
			/// </summary>
			public const string GetStringParameter = "DORBETEC.GetStringParameter {0}";

			/// <summary>
			/// Not used anymore - could be deprecated and removed from the device
			/// <para>returns number list (stared with 'OK DY&LT; END') else clear text error message.</para>
			/// </summary>
			public const string GetParameterNumbers = "DORBETEC.PARAM_GetNummernListe";
		}
		#endregion
	}
    #endregion
}
