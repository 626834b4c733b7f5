/*
 * Wraps a protocol manager as the drive-level API: connecting, reading the firmware identity,
 * caching parameter descriptions, reading and writing parameter values, querying errors and
 * rebooting. Connect must run first, because it fills the firmware version and build date fields
 * from which firmwareFileName is built, and LoadParameterDescriptions and
 * SaveParameterDescriptions read and write that file. Parameter descriptions come either from that
 * XML cache or from the device, through one bulk XML request or one request per parameter number,
 * and the merged result is written back to the cache. Protocol event handlers passed to the
 * Register methods are remembered so that Reboot can subscribe them again after reconnecting.
 * Values that have been read can be overridden by ForcedParameterList before the caller sees them.
 */
using System.Collections.Generic;

namespace ComDLL.Device
{

    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Threading;
    using System.Xml.Linq;
    using log4net;
    using ParameterOverriding;
    using DeviceErrors;
    using DeviceParameters;
    using GeneralFunctions;
    using Protocols.Rtp;
    using Protocols.Uss;


    /// <summary>
    /// Api class for all operation on AC-Drive
    /// </summary>
    public class Device : IDevice
    {
        /// <summary>
        /// Logger shared by all Device instances and named after this class.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Milliseconds passed to ProtocolManager.Reconnect while Reboot waits for the drive to
        /// come back.
        /// </summary>
        private const int REBOOT_TIME_DEFAULT = 60000; //1 Minute
        /// <summary>
        /// Default attempt count for the firmware version and build date reads; with 2, each is
        /// tried at most twice.
        /// </summary>
        private const int COMMAND_SEND_RETRIES_DEFAULT = 2;
        /// <summary>
        /// Full path of the XML description cache built in Connect, in the form
        /// CacheFilePath\major.minor.x.y-seconds.xml; it stays null until a connect succeeds.
        /// </summary>
        private string firmwareFileName;
        private IGeneralFunctions generalFunctions;
        /// <summary>
        /// Cached result of GetPasswordParameter; Connect sets it back to null so the next
        /// PasswordPnu access queries the drive again.
        /// </summary>
        private ushort? passwordPnu;
        private IProtocolManager protocolManager;
        /// <summary>
        /// The handler fields hold the handler most recently passed to each Register method, so
        /// Reboot can subscribe it again after reconnecting; only one handler per event kind is
        /// remembered.
        /// </summary>
        private RtpProtocol.CommandReceivedEventHandler rtpCommandReceived;
        private RtpProtocol.CommandSentEventHandler rtpCommandSent;
        private RtpProtocol.TimeOutEventHandler rtpTimeout;
        /// <summary>
        /// Filled by ReadSrFirmwareBuildDate and used as the seconds part of the cache file name;
        /// set to DateTime.MinValue after a failed parse.
        /// </summary>
        private DateTime srFirmwareBuildDate;
        /// <summary>
        /// The dot-separated parts of the last firmware version reply; Connect only continues when
        /// there are exactly four.
        /// </summary>
        private string[] srFirmwareVersion;
        private DeviceStatus status;
        private UssProtocol.TelegramReceivedEventHandler ussTelegramReceived;
        private UssProtocol.TelegramSentEventHandler ussTelegramSent;
        private UssProtocol.TimeOutEventHandler ussTimeout;
        /// <summary>
        /// Decides whether SaveParameterDescriptions rewrites the cache file: false after a cache
        /// load whose count matched the device, true after reading from the device or after the
        /// merge adds entries.
        /// </summary>
        private bool xmlParametersChanged;

        /// <summary> List of parameters that shall be forced with a predefined value </summary>  
        public ForcedParameters ForcedParameterList;


        /// <summary>
        /// Reboot wait in milliseconds, defaulting to REBOOT_TIME_DEFAULT; callers can change it
        /// before calling Reboot.
        /// </summary>
        public int RebootTime { get; set; }


        /// <summary>
        /// Assigning ProtocolManager through its private setter also builds the oscilloscope, data
        /// logger, properties, general functions and parameters helpers, so every one of them
        /// shares the same manager.
        /// </summary>
        public Device(IProtocolManager protocolManager)
        {
            CommandSendRetries = COMMAND_SEND_RETRIES_DEFAULT;
            RebootTime = REBOOT_TIME_DEFAULT;
            // Setting Status raises DeviceStatusChanged, so a handler can only see this first
            // change if it was attached before construction, which is never the case, so in
            // practice no event fires here.
            Status = DeviceStatus.Disconnected;
            ProtocolManager = protocolManager;
            ForcedParameterList = new ForcedParameters();
        }

        /// <summary>
        /// Signature of DeviceStatusChanged; the event args carry both the previous and the new
        /// status.
        /// </summary>
        public delegate void DeviceStatusChangedEventHandler(object sender, DeviceStatusEventArgs e);


        /// <summary>
        /// Event that occurs when the status of the device is changed, for instance when a error occurs
        /// </summary>
        public event DeviceStatusChangedEventHandler DeviceStatusChanged;

        /// <summary>
        /// Raised once per parameter number while descriptions are read one by one; pnu is the
        /// parameter number itself, not a running index.
        /// </summary>
        public delegate void ReadingParameterInfoProgress(object sender, int pnu, int totalPnus);

        public event ReadingParameterInfoProgress ReadingParametersProgress;


        /// <summary>
        /// Event that occurs when the PZD changes in the device
        /// </summary>
        public event StatusDataChangedEventHandler StatusDataChanged;

        /// <summary>
        /// Folder for the description cache; if it is null or blank at connect time, Connect fills
        /// it with the entry assembly's directory.
        /// </summary>
        public string CacheFilePath { get; set; }

        /// <summary>
        /// Forwards to the USS protocol's control process data; both get and set throw
        /// DeviceException when the manager has no USS protocol, unlike StatusProcessData, which
        /// returns null.
        /// </summary>
        public byte[] ControlProcessData
        {
            get
            {

                if (ProtocolManager.UssProtocol != null)
                {
                    return ProtocolManager.UssProtocol.ControlProcessData;
                }
                else
                {
                    throw new DeviceException("Process Data is not supported because USS protocol is not in use.");
                }
            }

            set
            {
                if (ProtocolManager.UssProtocol != null)
                {
                    ProtocolManager.UssProtocol.ControlProcessData = value;
                }
                else
                {
                    throw new DeviceException("Process Data is not supported because USS protocol is not in use.");
                }
            }
        }

        public IDataLogger DataLogger { get; private set; }

        public string FirmwareFileName
        {
            get { return firmwareFileName; }
        }

        /// <summary>
        /// True when the major firmware version equals DeviceConstants.SOLSR_FW_MAJOR; it turns on
        /// optimized reading and the bulk description request.
        /// </summary>
        public bool IsSolSR { get; private set; }

        /// <summary>
        /// Number of command send retries (only for ascii commands)
        /// </summary>
        public int CommandSendRetries { get; set; }

        public IOscilloscope Oscilloscope { get; private set; }

        public IDeviceParameters Parameters { get; private set; }

        /// <summary>
        /// Lazily asks the drive for the password parameter number on first access and caches it; a
        /// reply that is not a valid ushort makes the getter throw DeviceException.
        /// </summary>
        public ushort PasswordPnu
        {
            get
            {
                if (!passwordPnu.HasValue)
                {
                    passwordPnu = GetPasswordParameter();
                }

                return passwordPnu.Value;
            }
        }

        public IDeviceProperties Properties { get; private set; }

        /// <summary>
        /// <see cref="IDevice.ProtocolManager"/>
        /// </summary>
        public IProtocolManager ProtocolManager
        {
            get
            {
                return protocolManager;
            }

            // The order matters: the general functions variant must exist before
            // InverterParameters, which receives it. The USS variant is chosen whenever a USS
            // protocol is present, otherwise the RTP variant.
            private set
            {
                protocolManager = value;
                Oscilloscope = new Oscilloscope(protocolManager);
                DataLogger = new DataLogger(protocolManager);
                Properties = new InverterProperties(protocolManager);
                if (ProtocolManager.UssProtocol != null)
                {
                    generalFunctions = new GeneralFunctionsUss(protocolManager);
                }
                else
                {
                    generalFunctions = new GeneralFunctionsRtp(protocolManager);
                }

                // Parameters is replaced here, so any description list loaded before is lost if
                // the manager is ever assigned again.
                Parameters = new InverterParameters(protocolManager, generalFunctions);
            }
        }

        /// <summary>
        /// Status of the connection to the device <see cref="DeviceStatus"/>
        /// </summary>
        public DeviceStatus Status
        {
            get
            {
                return status;
            }

            // The event fires on every assignment, even when the new status equals the old one.
            private set
            {
                DeviceStatus oldStatus = status;
                status = value;
                OnDeviceStatusChanged(oldStatus, status);
            }
        }

        /// <summary>
        /// Will return the latest Status data
        /// </summary>
        public byte[] StatusProcessData
        {
            get
            {
                // Without USS there is no process data, so null is returned instead of throwing.
                if (ProtocolManager.UssProtocol != null)
                {
                    return ProtocolManager.UssProtocol.StatusProcessData;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns false for socket or IO failures and for a firmware version reply without four
        /// parts; any other exception from the connection propagates. On success it sets Connected,
        /// fixes the cache path and, when readParams is true, loads parameter descriptions, which
        /// may take several seconds.
        /// </summary>
        public bool Connect(bool readParams = true)
        {
            bool connected;

            // try to connect
            // could throw exception if connection couldn't be stabilised
            try
            {
                ProtocolManager.GetConnection().Connect();
                // The handler is subscribed to USS telegrams here, before any reply has been read,
                // so status data events flow as soon as the link is up.
                MonitorTelegramsForStatusProcessData();
            }
            catch (Exception e)
            {
                // Only physical link failures are turned into a false result; any other exception
                // type is rethrown unchanged.
                if (e is SocketException || e is IOException) // couldn't get stable connection to device (PAS physical connection failed)
                {
                    Log.Error("Connect exception", e);
                    Status = DeviceStatus.Disconnected;
                    return false;                        
                }
                else 
                {                   
                    throw;
                }
            }

            // IP/UDP OK -> now try harder; the version must have the four fields the cache file
            // name is built from.
            connected = ReadSrFirmwareVersion().Length > 0 && srFirmwareVersion.Length == 4;

            // check, if initial contact is made
            if (!connected)
            {
                // Reached when the version reply is empty or does not split into exactly four
                // parts after all retries; for example, a reply of 1.2.3 gives three parts and
                // fails.
                Log.Warn("Failed to connect");

                Status = DeviceStatus.Disconnected;

                return false;
            }
            {
                Log.Info("Connect:" + connected);

                // Clearing the cached number forces the PasswordPnu getter on the next line to ask
                // the drive, because the password parameter can differ after a reboot.
                passwordPnu = null;   ////here only because a reconnect may occur after reboot.

                generalFunctions.PasswordPnu = PasswordPnu;

                Status = DeviceStatus.Connected;

                // The major version is compared as text, so 07 would not match a constant of 7.
                IsSolSR = srFirmwareVersion[0] == DeviceConstants.SOLSR_FW_MAJOR.ToString();

                generalFunctions.UseOptimizedReading = IsSolSR;

                // Must run before firmwareFileName is built, because the build date supplies the
                // seconds part of the name; it throws after its retries fail, after Status has
                // already been set to Connected.
                ReadSrFirmwareBuildDate();
                if (string.IsNullOrWhiteSpace(CacheFilePath))
                {
                    // Use entry assembly location if no folder for caching is explicitly specified                
                    CacheFilePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                }
#pragma warning disable CC0021 // Use nameof

                firmwareFileName = CacheFilePath + @"\" + srFirmwareVersion[0] + "." + srFirmwareVersion[1] + "." +
                                   srFirmwareVersion[2] + "." + srFirmwareVersion[3] + "-" +
                                   (srFirmwareBuildDate - new DateTime(1970, 1, 1)).TotalSeconds + ".xml";
#pragma warning restore CC0021 // Use nameof

                Log.Info("Connect:3");

                // With readParams false the description list is left as it was, so callers must
                // call LoadParameterDescriptions themselves before relying on
                // Parameters.ParametersList.
                if (readParams) LoadParameterDescriptions();
                return true;
            }
        }

        /// <summary>
        /// Status changes to Disconnected only when the manager reports success; on false the
        /// status and log are left untouched.
        /// </summary>
        public bool Disconnect()
        {
            bool disconnect = ProtocolManager.Disconnect();
            if (disconnect)
            {
                Status = DeviceStatus.Disconnected;
                Log.Info("Device Disconnected.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Get all warning and errors that are currently active <see cref="DeviceError"/>
        /// Uses RTP Protocol
        /// </summary>
        /// <returns>List of device errors</returns>
        public DeviceError GetLastError()
        {
            // Asks the drive for its single most recent error over RTP; this needs an RTP protocol
            // on the manager.
            string errorData =
                ProtocolManager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.ERROR_GetLastErrors {0}", 1));

            // Takes the first parsed entry; if the reply parses to an empty list, the index throws
            // ArgumentOutOfRangeException.
            return new DeviceErrorParser().GetErrorsListFromStringData(errorData)[0];
        }

        /// <summary>
        /// Same request as GetLastError, with the count passed through unchanged; the list holds
        /// whatever the parser extracts from the reply.
        /// </summary>
        public List<DeviceError> GetLastErrors(int numberOfErrors)
        {
            string errorData =
                ProtocolManager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.ERROR_GetLastErrors {0}", numberOfErrors));

            return new DeviceErrorParser().GetErrorsListFromStringData(errorData);
        }

        /// <summary>
        ///     Will get device status <see cref="ConnectedStatus" />
        /// </summary>
        /// <returns></returns>
        public ConnectedStatus GetStatus()
        {
            // The answer comes from the USS or RTP general functions variant chosen when the
            // manager was assigned.
            return generalFunctions.GetStatus();
        }

        /// <summary>
        /// Will Load the available parameters (if not already loaded) and any parameter information for password parameter
        /// </summary>
        public void LoadParameterDescriptions()
        {
            // Starts from an empty list so that a missing cache file leads straight to reading
            // from the device.
            Parameters.ParametersList = new SortedDictionary<ushort, DeviceParameter>();
            if (File.Exists(firmwareFileName))
            {  
                Log.Info("LoadParameterDescriptions from file:" + firmwareFileName);
                // The cached file is only trusted if its entry count equals the device's parameter
                // count. Up to four checks run, each after a one second pause.
                Parameters.ParametersList = LoadXmlDescriptions();
                xmlParametersChanged = false;
                string[] pnuList;
                for (int i = 0; i < 4; i++)
                {
                    Thread.Sleep(1000);  
                    // The reply is stripped of surrounding quotes and braces, then split on
                    // commas; an empty reply still gives one element, so it can never match an
                    // empty cache.
                    string paramnumbers = ProtocolManager.RtpProtocol.SendRtpCommand("DORBETEC.PARAM_GetNummernListe").Trim(new char[] { '"', '{', '}' });
                    pnuList = paramnumbers.Split(new char[] { ',' });
                    // Example: a cache with 500 entries and a device list of 502 numbers fails all
                    // four checks, about four seconds in total, and then falls through to a full
                    // read from the device.
                    if (Parameters.ParametersList.Count == pnuList.Length) return;
                    Log.Warn("GetParamNumbers: " + paramnumbers);
                    Log.Warn("The parameters count in the existing parameter file does not match the parameter count in the device (Count=" + pnuList.Length +"). Trying to re-read parameters from device.");
                }                
                // The stale cache contents are dropped so the device read below starts clean;
                // SaveParameterDescriptions later merges back any cache entries the device did not
                // report.
                Parameters.ParametersList.Clear();
            }                

            Log.Info("LoadParameterDescriptions from device");
            // Marking the list as changed makes the save below rewrite the cache file.
            xmlParametersChanged = true;
            SmartReadAllParameterDescriptions();
            // Saving reads the cache file again and adds any parameter numbers present there but
            // missing from the device read.
            SaveParameterDescriptions();
            Log.Info("LoadParameterDescriptionsDone");
        }


       /// Will load all parameter descriptions from xml file located in firmwareFileName
       public SortedDictionary<ushort, DeviceParameter> LoadXmlDescriptions()
        {
            // Reads the cache file named in firmwareFileName into a new dictionary keyed by PNU; a
            // missing file yields an empty dictionary. Any missing element, bad number or unknown
            // enum name throws and aborts the whole load.
            SortedDictionary<ushort, DeviceParameter> parameterList = new SortedDictionary<ushort, DeviceParameter>();

            // Locking on the Device type object serializes cache file reads and writes across all
            // Device instances in the process, not just this one.
            lock (typeof (Device))
            {
                Log.DebugFormat("Aquired lock for reading {0}", firmwareFileName);
                if (File.Exists(firmwareFileName))
                {
                    // Every DeviceParameter element directly under the root is read; elements with
                    // other names are ignored.
                    List<XElement> elements =
                        XElement.Load(firmwareFileName)
                            .Elements("DeviceParameter")
                            .ToList();

                    foreach (XElement element in elements)
                    {
                        // Enum fields are stored by name and parsed with Enum.Parse, matching how
                        // SaveParameterDescriptions writes them with the enum ToString.
                        ushort pnu = Convert.ToUInt16(element.Element("PNU").Value);
                        string name = element.Element("Name").Value;
                        string description = element.Element("Description").Value;
                        ushort arraySize = Convert.ToUInt16(element.Element("ArraySize").Value);
                        DataType dataType =
                            (DataType) Enum.Parse(typeof (DataType), element.Element("DataType").Value);
                        int decimalFactorLevel = Convert.ToInt32(element.Element("DecimalFactor").Value);

                        // Boundaries are kept as the raw element strings, not converted to the
                        // parameter's data type.
                        object lowerBoundary = element.Element("LowerBoundary").Value;
                        object upperBoundary = element.Element("UpperBoundary").Value;

                        MeasurementUnit measurementUnit =
                            (MeasurementUnit)
                                Enum.Parse(typeof (MeasurementUnit), element.Element("MeasurementUnit").Value);

                        Location location =
                            (Location) Enum.Parse(typeof (Location), element.Element("Location").Value);
                        PasswordLevel passwordLevel =
                            (PasswordLevel) Enum.Parse(typeof (PasswordLevel), element.Element("PasswordLevel").Value);
                        // Convert.ToBoolean accepts the True and False text that XElement produces
                        // when the save writes bool values.
                        bool isOsciable = Convert.ToBoolean(element.Element("OsciAble").Value);
                        bool isStorable = Convert.ToBoolean(element.Element("StoreAble").Value);

                        ParameterBoundaries boundaries = new ParameterBoundaries(lowerBoundary, upperBoundary);
                        ParameterFlags parameterFlags = new ParameterFlags(isStorable, location, passwordLevel, isOsciable);

                        DeviceParameter devicePar = new DeviceParameter(pnu, name, description, arraySize,
                                                                           dataType,
                                                                           decimalFactorLevel, boundaries, measurementUnit,
                                                                           parameterFlags);

                        // The indexer means a PNU that appears twice in the file keeps its last
                        // entry rather than throwing.
                        parameterList[pnu] = devicePar;
                    }
                }
            }

            Log.DebugFormat("Released lock for reading {0}", firmwareFileName);

            return parameterList;
        }

        /// <summary>
        /// Will update the data ref the Param-pnu list <see cref="ParameterList"/> with actual data
        /// from the device
        /// </summary>
        /// <param name="list"></param>
        public void ReadParameterList(ParameterList list)
        {
            // The values are read first, then any forced overrides are applied to each value in
            // the list; with an empty forced list the device values are returned unchanged.
            generalFunctions.ReadParameterList(list);
            if (!ForcedParameterList.IsEmpty())
            {
                List<ParameterValue> pvList = list.GetAllParameterValues();
                for (int i = 0; i < pvList.Count(); i++)
                {
                    ParameterValue p = pvList[i];
                    // The second argument, true, is passed for every value; the call's return
                    // value is ignored, so only what it changes on p has an effect.
                    ForcedParameterList.IsParameterForced(ref p, true);
                }
            }
        }

        /// <summary>
        /// Will update the data ref in the <see cref="ParameterValue"/>
        /// </summary>
        /// <param name="p"></param>
        public void ReadParameterValue(ParameterValue p)
        {
            // Same as ReadParameterList for a single value: device read first, forced value
            // applied afterwards.
            generalFunctions.ReadParameterValue(p);
            if (!ForcedParameterList.IsEmpty())
            {
                ForcedParameterList.IsParameterForced(ref p, true);
            }
        }

        /// <summary>
        /// Read a parameter described by its id an sub index
        /// </summary>
        /// <param name="pnu"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        [Obsolete]
        public object ReadSimpleParameter(ushort pnu, byte index)
        {
            // Uses the cached description when present, otherwise asks the device for it; either
            // way, the value is read through ReadParameterValue, so forced values apply here too.
            DeviceParameter deviceParameter;
            if (Parameters.ParametersList != null && Parameters.ParametersList.ContainsKey(pnu) && Parameters.ParametersList[pnu] != null)
            {
                deviceParameter = Parameters.ParametersList[pnu];
            }
            else
            {
                // A description read here is not added to ParametersList, so each call for an
                // uncached PNU asks the device again.
                deviceParameter = Parameters.ReadParameterInfo(pnu);
            }

            ParameterValue paramValue = new ParameterValue(deviceParameter, index, null);

            ReadParameterValue(paramValue);

            return paramValue.Value;
        }

        /// <summary>
        /// Repeats the version query until the reply splits into four dot-separated parts or the
        /// attempts run out. With CommandSendRetries at 2 there are at most two queries; a value of
        /// 1 or less allows exactly one.
        /// </summary>
        public string ReadSrFirmwareVersion()
        {
            string firmVersion = string.Empty;
            int retries = 0;
            bool validFirmwareResponseReceived = true;
            do
            {
                // Each attempt, including the first, waits one second before sending, so a connect
                // costs at least one second here.
                Thread.Sleep(1000);
                firmVersion = ProtocolManager.RtpProtocol.SendRtpCommand("DORBETEC.GetFirmwareVersion");
                firmVersion = firmVersion.Trim(new char[] { '"', '{', '}' });
                // srFirmwareVersion is updated on every attempt, so after failures it holds the
                // parts of the last reply; Connect checks its length.
                srFirmwareVersion = firmVersion.Split(new char[] { '.' });
                validFirmwareResponseReceived = srFirmwareVersion.Length == 4;
            } while (!validFirmwareResponseReceived && (++retries < CommandSendRetries));

            // The trimmed text of the last reply is returned even when it is invalid, so callers
            // must also check srFirmwareVersion.
            return firmVersion;
        }

        /// <summary>
        /// Clears cached descriptions and properties, turns off self tests, sends the reboot
        /// command, waits RebootTime inside Reconnect, then runs Connect, which reloads
        /// descriptions, and finally subscribes the remembered handlers again. It throws
        /// DeviceException if the reconnect cannot connect.
        /// </summary>
        public void Reboot()
        {
            Status = DeviceStatus.Rebooting;

            // clear cached parameter list       
            Parameters.ParametersList.Clear();

            // clear cached properties
            Properties.Reset();

            // program reboot
            Log.Info(DateTime.Now.ToLongTimeString() + @":Rebooting");
            try
            {
                // Failure of the self-test command is only logged, so the reboot command is still
                // sent.
                string result = ProtocolManager.RtpProtocol.SendRtpCommand(string.Format("DORBETEC.GLOBPPC_EnableDisableSelftests {0}", 0));
                Log.Info("DORBETEC.GLOBPPC_EnableDisableSelftests 0 = " + result);
            }
            catch (Exception e)
            {
                Log.Error("DORBETEC.GLOBPPC_EnableDisableSelftests 0 = " + e.Message);
                //just try to reboot if an exception ocurrs
            }
            // Sent without waiting for a reply, since the drive goes down while rebooting.
            ProtocolManager.RtpProtocol.SendRtpWithoutReceive("DORBETEC.GLOBPPC_Reboot");
            Log.Info(DateTime.Now.ToLongTimeString() + @":Rebooting Sent");

            // reconnect the manager with the device
            ProtocolManager.Reconnect(RebootTime);

            // restablish srFirmare and other stuff
            if (!Connect())
            {
                throw new DeviceException("Connection failed!");
            }

            // Each remembered handler is removed first and then added, so it ends up subscribed
            // exactly once on the current protocol object, whether or not the old subscription
            // survived the reconnect.
            if (ProtocolManager.UssProtocol != null)
            {
                if (ussTelegramSent != null)
                {
                    UnregisterUssTelegramSent(ussTelegramSent);
                    RegisterUssTelegramSent(ussTelegramSent);
                }

                if (ussTelegramReceived != null)
                {
                    UnregisterUssTelegramReceived(ussTelegramReceived);
                    RegisterUssTelegramReceived(ussTelegramReceived);
                }


                if (ussTimeout != null)
                {
                    UnregisterUssTimeoutOccurred(ussTimeout);
                    RegisterUssTimeoutOccurred(ussTimeout);
                }
            }
            else
            {
                Log.Error("[Reboot]: Failed to re-initialize USS.");
            }

            // RTP handlers are treated the same way as the USS handlers above.
            if (ProtocolManager.RtpProtocol != null)
            {
                if (rtpCommandSent != null)
                {
                    UnregisterRtpCommandSent(rtpCommandSent);
                    RegisterRtpCommandSent(rtpCommandSent);
                }

                if (rtpCommandReceived != null)
                {
                    UnregisterRtpCommandReceived(rtpCommandReceived);
                    RegisterRtpCommandReceived(rtpCommandReceived);
                }

                if (rtpTimeout != null)
                {
                    UnregisterRtpTimeoutOccurred(rtpTimeout);
                    RegisterRtpTimeoutOccurred(rtpTimeout);
                }
            }
            else
            {
                Log.Error("[Reboot]: Failed to re-initialize RTP.");
            }
            Log.Info(DateTime.Now.ToLongTimeString() + @":Rebooting Finished");
        }

        /// <summary>
        /// Writes the given descriptions to dir\fileName as an XML document with windows-1252
        /// encoding, creating the folder if needed and overwriting any existing file. The element
        /// names match those LoadXmlDescriptions reads back.
        /// </summary>
        public void SaveParameterDescriptions(SortedDictionary<ushort, DeviceParameter> paramDescriptions, string dir, string fileName)
        {
            XDocument doc = new XDocument(
                new XDeclaration("1.0", "windows-1252", "no"),
                new XComment("List of parameter descriptions(DeviceParameter class)"),
                new XElement("ParameterDescriptions",
                             paramDescriptions.Values.Select(
                                 parameter =>
                                 new XElement("DeviceParameter",
                                              new XElement("PNU", parameter.ParameterNumber),
                                              new XElement("ArraySize", parameter.ArraySize),
                                              new XElement("DataType", parameter.DataType),
                                              new XElement("DecimalFactor", parameter.DecimalFactorLevel),
                                              new XElement("MeasurementUnit", parameter.MeasurementUnit),
                                              new XElement("LowerBoundary", parameter.Boundaries.LowerLimit),
                                              new XElement("UpperBoundary", parameter.Boundaries.UpperLimit),
                                              new XElement("PasswordLevel", parameter.Flags.PasswordLevel),
                                              new XElement("Location", parameter.Flags.Location),
                                              new XElement("OsciAble", parameter.Flags.IsOsciable),
                                              new XElement("StoreAble", parameter.Flags.IsStorable),
                                              new XElement("Name", parameter.Name),
                                              new XElement("Description", parameter.Description)
                                     ))
                    ));
         
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);

            string path = Path.Combine(dir, fileName);
            doc.Save(path);
            Log.InfoFormat("Saved device parameter information in {0}.", path);
        }

        /// <summary>
        /// Reading PasswordPnu may query the drive first if the number is not cached yet.
        /// </summary>
        public bool SetPassword(uint password)
        {
            return generalFunctions.SetPassword(PasswordPnu, password);
        }

        /// <summary>
        /// Will write all <see cref="ParameterValue"/> List into the device
        /// </summary>
        /// <param name="list"></param>
        public void WriteParameterList(ParameterList list)
        {
            // Writes go straight to the general functions, with no check against the forced
            // parameter list.
            generalFunctions.WriteParameterList(list);
        }

        /// <summary>
        /// Will write the <see cref="ParameterValue"/> into the connected device
        /// </summary>
        /// <param name="p"></param>
        /// <param name="timeout"></param>
        public void WriteParameterValue(ParameterValue p, int timeout=12000)
        {
            // The default timeout is 12000, passed through unchanged; its unit is decided by the
            // general functions.
            generalFunctions.WriteParameterValue(p, timeout);
        }


        /// <summary>
        /// Raises DeviceStatusChanged with the old and new status; nothing happens when no handler
        /// is attached.
        /// </summary>
        protected void OnDeviceStatusChanged(DeviceStatus oldStatus, DeviceStatus newStatus)
        {
            if (DeviceStatusChanged != null)
            {
                var e = new DeviceStatusEventArgs(oldStatus, newStatus);

                DeviceStatusChanged(this, e);
            }
        }

        /// <summary>
        /// Raises ReadingParametersProgress; used by ReadAllParameterDescriptions once per
        /// parameter number.
        /// </summary>
        protected void OnReadingParametersProgress(int pnu, int totalPnus)
        {
            if (ReadingParametersProgress != null)
            {
                ReadingParametersProgress(this, pnu, totalPnus);
            }
        }

        /// <summary>
        /// Raises StatusDataChanged with the raw process data bytes taken from a received USS
        /// telegram.
        /// </summary>
        protected void OnStatusDataChanged(byte[] statusProcessData)
        {
            if (StatusDataChanged != null)
            {
                StatusDataChanged(this, statusProcessData);
            }
        }


        /// <summary>
        /// Tests if the value is a valid DataType according to <see cref="DataType"/>
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool DataTypeIsValid(int value)
        {
            // Checks membership by comparing the integer against the value of each DataType member
            // in turn, which takes linear time in the number of members.
            foreach (var dataType in Enum.GetValues(typeof (DataType)))
            {
                if ((int) dataType == value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Asks the drive for the password parameter number over RTP and converts the reply text to
        /// ushort.
        /// </summary>
        private ushort GetPasswordParameter()
        {
            ushort passwordParameter;
            string data = ProtocolManager.RtpProtocol.SendRtpCommand("DORBETEC.PARAM_GetPasswordPNU");
            try
            {
                passwordParameter = Convert.ToUInt16(data);
                Log.InfoFormat("Password parameter: {0}", passwordParameter);
            }
            catch (FormatException fe)
            {
                // Both a non-numeric reply and one outside 0 to 65535 are wrapped in
                // DeviceException, with the original exception kept as the inner exception.
                throw new DeviceException("Unable to get password parameter!", fe);
            }
            catch (OverflowException oe)
            {
                throw new DeviceException("Unable to get password parameter!", oe);
            }

            return passwordParameter;
        }

        /// <summary>
        /// Tests if the value is a valid MeasurementUnit according to <see cref="MeasurementUnit"/>
        ///  Enumeration.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool MeasurementUnitIsValid(int value)
        {
            // Same linear member scan as DataTypeIsValid, applied to MeasurementUnit.
            foreach (var measurementUnit in Enum.GetValues(typeof (MeasurementUnit)))
            {
                if ((int) measurementUnit == value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Without a USS protocol there are no telegrams to watch, so no status data events are
        /// raised.
        /// </summary>
        private void MonitorTelegramsForStatusProcessData()
        {
            if (ProtocolManager.UssProtocol != null)
            {
                // Removing before adding keeps exactly one subscription when Connect runs more
                // than once, for example again after a reboot.
                ProtocolManager.UssProtocol.TelegramReceived -= StatusDataChangedHandler;
                ProtocolManager.UssProtocol.TelegramReceived += StatusDataChangedHandler;
            }
        }
        /// <summary>
        /// Reads descriptions one parameter at a time: it fetches the list of parameter numbers,
        /// then sends one description request per number. This is slow for large lists but works on
        /// any firmware.
        /// </summary>
        private void ReadAllParameterDescriptions()
        {
            string paramnumbers = ProtocolManager.RtpProtocol.SendRtpCommand("DORBETEC.PARAM_GetNummernListe");
            paramnumbers = paramnumbers.Trim(new char[] { '"', '{', '}' });
            string[] pnuList = paramnumbers.Split(new char[] { ',' });

            // The total is the number of comma-separated tokens, which progress handlers can use
            // to size a progress display.
            int totalPnus = pnuList.Length;

            foreach (string pnuString in pnuList)
            {
                // ushort.Parse throws on an empty or non-numeric token, which stops the whole
                // read.
                ushort pnu = ushort.Parse(pnuString);

                OnReadingParametersProgress(pnu, totalPnus);

                DeviceParameter deviceParameter = Parameters.ReadParameterInfo(pnu);

                // The entry is keyed by the number in the returned description, not by the
                // requested number, and existing entries with the same key are overwritten.
                Parameters.ParametersList[deviceParameter.ParameterNumber] = deviceParameter;
                Log.DebugFormat("Read Parameter: {0}", pnu);
            }
        }

        /// <summary>
        /// Fetches every description in one RTP reply that is XML wrapped in quotes. The root
        /// element is allParams, and each child holds a usspnu number and an answer subtree.
        /// </summary>
        private void ReadAllParameterDescriptionsSR()
        {
            DeviceParameters.ParameterParser parameterParser = new DeviceParameters.ParameterParser();
            string allParameters = ProtocolManager.RtpProtocol.SendRtpCommand("DORBETEC.PARAM_GetAllParameterInfo");
            // The anchored patterns remove only one leading and one trailing double quote; quotes
            // inside the text are kept for the XML parser.
            allParameters = new System.Text.RegularExpressions.Regex("^\"").Replace(allParameters, string.Empty);
            allParameters = new System.Text.RegularExpressions.Regex("\"$").Replace(allParameters, string.Empty);
            // A reply that is not well-formed XML throws an XmlException here, which
            // SmartReadAllParameterDescriptions does not catch.
            XDocument allXmlParameters = XDocument.Parse(allParameters);

            var iter = allXmlParameters.Element("allParams").Elements();
            foreach (XElement oneParam in iter)
            {
                ushort pnu = Convert.ToUInt16(oneParam.Element("usspnu").Value);

                // use parameter info up to aswer item only (ignore value subnode in this context)
                XDocument xOneParam = new XDocument(oneParam.Element("answer"));

                // Only the answer subtree is handed to the parser; other child nodes of the
                // parameter, such as a value, are left out.
                DeviceParameter deviceParameter = parameterParser.GetDeviceParameterFromXmlData(pnu, xOneParam);

                // Entries are written straight into the shared list, so any parsed before an
                // exception stay in it.
                Parameters.ParametersList[deviceParameter.ParameterNumber] = deviceParameter;
                Log.DebugFormat("Read Parameter: {0}", pnu);
            }
        }

        /// <summary>
        /// Reads and parses the firmware build date, with the same attempt count rule as
        /// ReadSrFirmwareVersion. It throws a plain Exception when no reply can be parsed.
        /// </summary>
        private void ReadSrFirmwareBuildDate()
        {
            // A one second pause before the first query; failed parses add another second before
            // each retry.
            Thread.Sleep(1000);

            int retries = 0;
            bool validFirmwareBuildDateResponseReceived = true;
            do
            {
                string firmBuildDate = ProtocolManager.RtpProtocol.SendRtpCommand("DORBETEC.GetFirmwareBuild");
                firmBuildDate = firmBuildDate.Trim(new char[] { '"', '{', '}' });

                try
                {
                    // DateTime.Parse uses the current culture, so the accepted date format depends
                    // on the machine's regional settings.
                    srFirmwareBuildDate = DateTime.Parse(firmBuildDate);
                    validFirmwareBuildDateResponseReceived = true;
                }
                catch (Exception e)
                {
                    // A reply that cannot be parsed marks the attempt as failed, resets the date
                    // to MinValue and logs the text that was received.
                    if (e is FormatException || e is ArgumentNullException)
                    {
                        validFirmwareBuildDateResponseReceived = false;
                        srFirmwareBuildDate = DateTime.MinValue;
                        Log.Warn(@"ReadSrFirmwareBuildDate: Cannot convert string to DateTime [" + firmBuildDate + "]");
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            } while (!validFirmwareBuildDateResponseReceived && (++retries < CommandSendRetries));

            // With the default of 2 attempts, two unparsable replies end here, and the exception
            // leaves Connect.
            if (!validFirmwareBuildDateResponseReceived)
            {
                throw new Exception("FW build date could not be retreived!");
            }

        }

        /// <summary>
        /// Merges the in-memory list with the current cache file: numbers found only in the file
        /// are copied in and mark the list as changed. The file is rewritten only when something
        /// changed.
        /// </summary>
        private void SaveParameterDescriptions()
        {
            Log.Info("SaveParameterDescriptions:" + Parameters.ParametersList.Count);
            // The file is read under its own lock before the write lock below is taken, so another
            // instance could write the file between the two steps.
            SortedDictionary<ushort, DeviceParameter> fileParameters = LoadXmlDescriptions();


            lock (typeof(Device))
            {
                Log.DebugFormat("Aquired lock for writing {0}", firmwareFileName);
                // Cache entries never overwrite descriptions already read from the device; they
                // only fill gaps.
                foreach (ushort parameterNumber in fileParameters.Keys)
                {
                    if (!Parameters.ParametersList.ContainsKey(parameterNumber))
                    {
                        Parameters.ParametersList[parameterNumber] = fileParameters[parameterNumber];
                        xmlParametersChanged = true;
                    }
                }
                if (xmlParametersChanged)
                {
                    SaveParameterDescriptions(Parameters.ParametersList, CacheFilePath, firmwareFileName.Substring(CacheFilePath.Length + 1));
                }
                else
                {
                    Log.Info("No new parameter info aquired. XML file writing skipped.");
                }
            }
            Log.DebugFormat("Released lock for writing {0}", firmwareFileName);
        }

        /// <summary>
        /// On firmware with the matching major version, the single bulk request is tried first.
        /// </summary>
        private void SmartReadAllParameterDescriptions()
        {
            if (IsSolSR)
            {
                try
                {
                    ReadAllParameterDescriptionsSR();
                }
                catch (RtpException)
                {
                    // Only an RtpException falls back to reading one parameter at a time; entries
                    // already added by the bulk read stay and are overwritten where the same
                    // numbers come back.
                    ReadAllParameterDescriptions();
                }
            }
            else
            {
                ReadAllParameterDescriptions();
            }
        }

        /// <summary>
        /// Special telegrams are skipped, so StatusDataChanged only reports the process data bytes
        /// of ordinary telegrams.
        /// </summary>
        private void StatusDataChangedHandler(object sender, UssTelegramArgs e)
        {
            if (!e.Telegram.IsSpecialTelegram)
            {
                OnStatusDataChanged(e.Telegram.NetDataBlock.PZD);
            }
        }

        /// <summary>
        /// <see cref="IDevice.RegisterRtpCommandReceived" />
        /// </summary>
        /// <param name="rtpCommandReceived"></param>
        /// <returns></returns>
        public bool RegisterRtpCommandReceived(RtpProtocol.CommandReceivedEventHandler RtpProtocol_CommandReceived)
        {
            // The Register methods subscribe only when the protocol exists and only then remember
            // the handler for Reboot; otherwise they log and return false.
            if (ProtocolManager.RtpProtocol != null)
            {
                ProtocolManager.RtpProtocol.CommandReceived += RtpProtocol_CommandReceived;
                // A second registration replaces the remembered handler, although the earlier one
                // stays subscribed to the event.
                this.rtpCommandReceived = RtpProtocol_CommandReceived;
                return true;
            }
            else
            {
                Log.Warn("RTP connection is null. Unable to register receive handler");
                return false;
            }
        }
        /// <summary>
        /// <see cref="IDevice.RegisterRtpCommandSent" />
        /// </summary>
        /// <param name="rtpCommandSent"></param>
        /// <returns></returns>
        public bool RegisterRtpCommandSent(RtpProtocol.CommandSentEventHandler RtpProtocol_CommandSent)
        {
            if (ProtocolManager.RtpProtocol != null)
            {
                ProtocolManager.RtpProtocol.CommandSent += RtpProtocol_CommandSent;
                this.rtpCommandSent = RtpProtocol_CommandSent;
                return true;
            }
            else
            {
                Log.Warn("RTP connection is null. Unable to register send handler");
                return false;
            }
        }
        /// <summary>
        /// <see cref="IDevice.RegisterRtpTimeoutOccurred" />
        /// </summary>
        /// <param name="RtpProtocol_TimeoutOccurred"></param>
        /// <returns></returns>
        public bool RegisterRtpTimeoutOccurred(RtpProtocol.TimeOutEventHandler RtpProtocol_TimeoutOccurred)
        {
            if (ProtocolManager.RtpProtocol != null)
            {
                ProtocolManager.RtpProtocol.TimeOut += RtpProtocol_TimeoutOccurred;
                this.rtpTimeout = RtpProtocol_TimeoutOccurred;
                return true;
            }
            else
            {
                Log.Warn("RTP connection is null. Unable to register timeout handler");
                return false;
            }
        }

        /// <summary>
        /// <see cref="IDevice.RegisterUssTelegramReceived" />
        /// </summary>
        /// <param name="UssTelReceivedHandler"></param>
        /// <returns></returns>
        public bool RegisterUssTelegramReceived(UssProtocol.TelegramReceivedEventHandler UssProtocol_TelegramReceived)
        {
            if (ProtocolManager.UssProtocol != null)
            {
                ProtocolManager.UssProtocol.TelegramReceived += UssProtocol_TelegramReceived;
                this.ussTelegramReceived = UssProtocol_TelegramReceived;
                return true;
            }
            else
            {
                Log.Warn("Unable to register USS event - no USS connection");
                return false;
            }
        }
        /// <summary>
        /// <see cref="IDevice.RegisterUssTelegramSent" />
        /// </summary>
        /// <param name="UssTelSentHandler"></param>
        /// <returns></returns>
        public bool RegisterUssTelegramSent(UssProtocol.TelegramSentEventHandler UssProtocol_TelegramSent)
        {
            if (ProtocolManager.UssProtocol != null)
            {
                ProtocolManager.UssProtocol.TelegramSent += UssProtocol_TelegramSent;
                this.ussTelegramSent = UssProtocol_TelegramSent;
                return true;
            }
            else
            {
                Log.Warn("Unable to register USS event - no USS connection");
                return false;
            }
        }
        /// <summary>
        /// <see cref="IDevice.RegisterUssTimeoutOccurred" />
        /// </summary>
        /// <param name="UssTimeoutHandler"></param>
        /// <returns></returns>
        public bool RegisterUssTimeoutOccurred(UssProtocol.TimeOutEventHandler UssProtocol_TimeoutOccurred)
        {
            if (ProtocolManager.UssProtocol != null)
            {
                ProtocolManager.UssProtocol.TimeOut += UssProtocol_TimeoutOccurred;
                this.ussTimeout = UssProtocol_TimeoutOccurred;
                return true;
            }
            else
            {
                Log.Warn("Unable to register USS event - no USS connection");
                return false;
            }
        }

        /// <summary>
        /// <see cref="IDevice.UnregisterRtpCommandReceived" />
        /// </summary>
        /// <param name="rtpCommandReceived"></param>
        /// <returns></returns>
        public bool UnregisterRtpCommandReceived(RtpProtocol.CommandReceivedEventHandler RtpProtocol_CommandReceived)
        {
            // The Unregister methods only remove the subscription from the protocol event and
            // return false when that protocol is absent.
            if (ProtocolManager.RtpProtocol != null)
            {
                ProtocolManager.RtpProtocol.CommandReceived -= RtpProtocol_CommandReceived;
                return true;
            }
            else
            {
                Log.Warn("RTP connection is null. Unable to unregister receive handler");
                return false;
            }
        }
        /// <summary>
        /// <see cref="IDevice.UnregisterRtpCommandSent" />
        /// </summary>
        /// <param name="rtpCommandSent"></param>
        /// <returns></returns>
        public bool UnregisterRtpCommandSent(RtpProtocol.CommandSentEventHandler RtpProtocol_CommandSent)
        {
            if (ProtocolManager.RtpProtocol != null)
            {
                ProtocolManager.RtpProtocol.CommandSent -= RtpProtocol_CommandSent;
                return true;
            }
            else
            {
                Log.Warn("RTP connection is null. Unable to unregister send handler");
                return false;
            }
        }
        /// <summary>
        /// <see cref="IDevice.UnregisterRtpTimeoutOccurred" />
        /// </summary>
        /// <param name="RtpProtocol_TimeoutOccurred"></param>
        /// <returns></returns>
        public bool UnregisterRtpTimeoutOccurred(RtpProtocol.TimeOutEventHandler RtpProtocol_TimeoutOccurred)
        {
            if (ProtocolManager.RtpProtocol != null)
            {
                ProtocolManager.RtpProtocol.TimeOut -= RtpProtocol_TimeoutOccurred;
                return true;
            }
            else
            {
                Log.Warn("RTP connection is null. Unable to unregister timeout handler");
                return false;
            }
        }
        /// <summary>
        /// <see cref="IDevice.UnregisterUssTelegramReceived" />
        /// </summary>
        /// <param name="UssTelReceivedHandler"></param>
        /// <returns></returns>
        public bool UnregisterUssTelegramReceived(UssProtocol.TelegramReceivedEventHandler UssProtocol_TelegramReceived)
        {
            if (ProtocolManager.UssProtocol != null)
            {
                ProtocolManager.UssProtocol.TelegramReceived -= UssProtocol_TelegramReceived;
                return true;
            }
            else
            {
                Log.Warn("Unable to unregister USS event - no USS connection");
                return false;
            }
        }
        /// <summary>
        /// <see cref="IDevice.UnregisterUssTelegramSent" />
        /// </summary>
        /// <param name="UssTelSentHandler"></param>
        /// <returns></returns>
        public bool UnregisterUssTelegramSent(UssProtocol.TelegramSentEventHandler UssProtocol_TelegramSent)
        {
            if (ProtocolManager.UssProtocol != null)
            {
                ProtocolManager.UssProtocol.TelegramSent -= UssProtocol_TelegramSent;
                return true;
            }
            else
            {
                Log.Warn("Unable to unregister USS event - no USS connection");
                return false;
            }
        }
        /// <summary>
        /// <see cref="IDevice.UnregisterUssTimeoutOccurred" />
        /// </summary>
        /// <param name="UssTimeoutHandler"></param>
        /// <returns></returns>
        public bool UnregisterUssTimeoutOccurred(UssProtocol.TimeOutEventHandler UssProtocol_TimeoutOccurred)
        {
            if (ProtocolManager.UssProtocol != null)
            {
                ProtocolManager.UssProtocol.TimeOut -= UssProtocol_TimeoutOccurred;
                return true;
            }
            else
            {
                Log.Warn("Unable to unregister USS event - no USS connection");
                return false;
            }
        }

        /// <summary>
        /// Adds or overrides a forced value for a parameter number and id; later reads through
        /// ReadParameterValue and ReadParameterList report it.
        /// </summary>
        public void ForceParameter(UInt32 inPnu, UInt32 inId, Object inValue)
        {
            ForcedParameterList.AddForcedParameter(inPnu, inId, inValue);
        }

        /// <summary>
        /// Stops forcing the value for this parameter number and id; whatever the forced list does
        /// for an unknown pair happens inside it.
        /// </summary>
        public void ReleaseForcedParameter(UInt32 inPnu, UInt32 inId)
        {
            ForcedParameterList.RemoveForcedParameter(inPnu, inId);
        }

        /// <summary>
        /// Removes all forced values, after which reads return device data unchanged because the
        /// IsEmpty check skips the override step.
        /// </summary>
        public void PurgeForcedParameter()
        {
            ForcedParameterList.Purge();
        }
    }
}
