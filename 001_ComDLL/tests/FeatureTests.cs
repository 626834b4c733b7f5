/*
 * Exercises each library feature through the calls a program makes, with DevicePeer, PtyPeer and
 * Rig standing in for the device. Most tests build a Rig, whose identity answers let
 * Device.Connect succeed, and give the peer command and reply pairs. Each runs the feature, then
 * compares the values the library returned and what the peer recorded (commands, telegrams, PKW
 * tasks, its parameter table) with the expected traffic. Tests that drive the RTP or USS protocol
 * objects directly call Rig.Open, which connects only the link.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;

namespace ComDLL.Tests
{
    using ComDLL.Connection;
    using ComDLL.ConnectionSettings;
    using ComDLL.Device;
    using ComDLL.Device.DeviceParameters;
    using ComDLL.Device.ParameterOverriding;
    using ComDLL.Protocols.Rtp;
    using ComDLL.Protocols.Uss;
    using ComDLL.Util;

    /// <summary>
    /// One test per feature of the library (links, RTP and USS exchange, device, parameters, errors,
    /// state, reboot, data logger, oscilloscope, link monitoring, SimpleDevice, XModem switch and
    /// helpers), each through the calls a program makes.
    /// </summary>
    public class FeatureTests
    {
        /// <summary>
        /// Two error records as the device sends them; the quoted names hold a comma and braces
        /// that must stay inside the name when parsed.
        /// </summary>
        private const string FirstError = "{167776820,1733000000,\"Over, current\",3,1,-5,0,123456,7,0,1150}";
        private const string ErrorList = "{" + FirstError + ",{28036591,1733003600,\"Clock {ahead}\",4,2,12,1,-7,8,1,1151}}";

        [Fact]
        public void Links_TcpUssAndSharedSerialManagers_ReachTheDevice()
        {
            ConnectionManager manager = ConnectionManager.Instance;
            // The RTP peer answers every command with the command prefixed by "echo ".
            using (DevicePeer rtpPeer = DevicePeer.ForRtp(c => "echo " + c))
            using (DevicePeer ussPeer = DevicePeer.ForUss(null))
            using (var pty = new PtyPeer())
            {
                ussPeer.Set(501, 0, 3);
                pty.Set(501, 0, 3);
                IProtocolManager tcp = manager.GetProtocolManager(new EthernetConnectionSettings { IpAddress = "127.0.0.1", Port = rtpPeer.Port });
                // USS over TCP to address 3; the request's ADR byte is checked to be 3 below.
                IProtocolManager tcpUss = manager.GetProtocolManager(new EthernetConnectionSettings { IpAddress = "127.0.0.1", Port = ussPeer.Port, UseUssProtocol = true, UssAddress = 3 });
                // Two serial managers on the same pseudo-terminal, addresses 1 and 2, expected to
                // share one ComConnection.
                IProtocolManager first = manager.GetProtocolManager(new SerialConnectionSettings { ComPort = pty.Path, BaudRate = 115200, Parity = Parity.Even, UssAddress = 1 });
                IProtocolManager second = manager.GetProtocolManager(2, pty.Path, 115200, false, Parity.Even);
                try
                {
                    tcp.Connection.Connect();
                    tcpUss.Connection.Connect();
                    first.Connection.Connect();

                    Assert.IsType<SocketConnection>(tcp.Connection);
                    Assert.False(tcp.UssEnabled);
                    Assert.Equal("echo ping", tcp.RtpProtocol.SendRtpCommand("ping", 5000));
                    Assert.Equal(3u, tcpUss.UssProtocol.RequestPWEArray(501, 0));
                    Assert.Equal(3, ussPeer.Telegrams.Single()[2]);

                    Assert.IsType<ComConnection>(first.Connection);
                    Assert.Same(first.Connection, second.Connection);
                    // Asking again for address 1 with the path in upper case and another baud rate
                    // and parity returns the existing manager.
                    Assert.Same(first, manager.GetProtocolManager(1, pty.Path.ToUpperInvariant(), 9600, false, Parity.None));
                    Assert.Equal(3u, first.UssProtocol.RequestPWEArray(501, 0));
                    Assert.Equal(3u, second.UssProtocol.RequestPWEArray(501, 0));
                    // Telegrams arrive in call order over the one shared port, addressed 1 then 2.
                    Assert.Equal(new[] { 1, 2 }, pty.Telegrams.Select(t => (int)t[2]));

                    // Disconnecting one manager leaves the shared port open for the other; only
                    // the last disconnect closes it, as checked after the finally.
                    first.Disconnect();
                    Assert.True(second.Connection.Connected);
                }
                finally
                {
                    tcp.Disconnect();
                    tcpUss.Disconnect();
                    first.Disconnect();
                    second.Disconnect();
                }
                Assert.False(second.Connection.Connected);
            }
        }

        [Fact]
        public void RtpExchange_CommandsRepliesAndEvents()
        {
            using (Rig rig = Rig.Rtp(Rig.Answers("DORBETEC.GetParameter 501, 0", "\"3\"")))
            {
                // Open connects only the link, so the peer sees just this test's two commands.
                RtpProtocol rtp = rig.Open().RtpProtocol;
                var sent = new List<string>();
                var received = new List<string>();
                rtp.CommandSent += (s, e) => sent.Add(e.RtpStringData);
                rtp.CommandReceived += (s, e) => received.Add(e.RtpStringData);

                // The format and arguments build "GetParameter 501, 0", and the quoted reply "3"
                // is parsed to int.
                Assert.Equal(3, rtp.CallSpecialFunction<int>("DORBETEC.GetParameter {0}, {1}", 501, 0));
                rtp.SendRtpWithoutReceive("DORBETEC.GLOBPPC_Reboot");

                // SendRtpWithoutReceive does not wait for a reply, so the test polls until the
                // peer has recorded the command.
                Assert.True(SpinWait.SpinUntil(() => rig.Peer.Commands.Length == 2, 5000));
                Assert.Equal(new[] { "DORBETEC.GetParameter 501, 0", "DORBETEC.GLOBPPC_Reboot" }, rig.Peer.Commands);
                // CommandSent carries the line end that was sent; CommandReceived carries the
                // reply text with its quotes.
                Assert.Equal(new[] { "DORBETEC.GetParameter 501, 0\n", "DORBETEC.GLOBPPC_Reboot\n" }, sent);
                Assert.Equal(new[] { "\"3\"" }, received);
            }
        }

        [Fact]
        public void UssExchange_ParameterTasksAndProcessData()
        {
            using (Rig rig = Rig.Uss(null, address: 4))
            {
                rig.Peer.Set(501, 0, 3);
                // Twelve PZD bytes the peer returns in every reply.
                rig.Peer.Pzd = new byte[] { 0x04, 0x03, 0, 3, 0, 0, 0, 0, 0, 0, 0, 9 };
                UssProtocol uss = rig.Open().UssProtocol;
                var received = new List<UssTelegram>();
                int sent = 0;
                uss.TelegramSent += (s, e) => sent++;
                uss.TelegramReceived += (s, e) => received.Add(e.Telegram);
                byte[] control = { 0x04, 0x7F, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1 };
                // Control PZD follows the 8 PKW bytes in each request; STX, LGE and ADR plus those
                // 8 give the Skip(11) below.
                uss.ControlProcessData = control;
                byte[] pzd = new byte[12];

                Assert.Equal(3u, uss.RequestPWEArray(501, 0));
                Assert.Equal(0xFFFFFFFBu, uss.ChangePWEArrayDWord(405, 2, 0xFFFFFFFB));
                Assert.Equal(1u, uss.ChangePWEArrayWord(450, 0, 1, ref pzd));
                Assert.True(uss.SendNoTask());

                // Read, 32-bit write, 16-bit write and no task use AK 6, 8, 7 and 0.
                Assert.Equal(new[] { 6, 8, 7, 0 }, rig.Peer.Tasks.Select(t => t.Ak));
                Assert.Equal(0xFFFFFFFBu, rig.Peer.Get(405, 2));
                Assert.Equal(control, rig.Peer.Telegrams[0].Skip(11).Take(12));
                Assert.Equal(rig.Peer.Pzd, uss.StatusProcessData);
                // ChangePWEArrayWord fills the ref array with the status PZD of its reply.
                Assert.Equal(rig.Peer.Pzd, pzd);
                Assert.Equal(4, sent);
                // The no-task reply carries PNU 0.
                Assert.Equal(new ushort[] { 501, 405, 450, 0 }, received.Select(t => t.NetDataBlock.PNU));
            }
        }

        [Fact]
        public void DeviceConnect_ReadsIdentityAndDescriptions_DisconnectEnds()
        {
            using (Rig rig = Rig.Rtp(Rig.Answers("DORBETEC.PARAM_GetNummernListe", "{501}", "DORBETEC.PARAM_GetParameterInfo 501", Rig.Quote(Rig.Info("Device state", 6)))))
            {
                var statuses = new List<DeviceStatus>();
                rig.Device.DeviceStatusChanged += (s, e) => statuses.Add(e.NewStatus);

                Assert.True(rig.Device.Connect());
                Assert.Equal(DeviceStatus.Connected, rig.Device.Status);
                // PasswordPnu is the 2 from Rig's identity answer; the version does not start with
                // 300, so IsSolSR is false.
                Assert.Equal(2, rig.Device.PasswordPnu);
                Assert.False(rig.Device.IsSolSR);
                // Backslashes are replaced so the comparison holds whichever separator the file
                // name uses.
                Assert.Equal(Path.Combine(rig.CacheDir, Rig.CacheFile), rig.Device.FirmwareFileName.Replace('\\', '/'));
                Assert.True(File.Exists(Path.Combine(rig.CacheDir, Rig.CacheFile)));
                Assert.Equal("Device state", rig.Device.Parameters.ParametersList[501].Name);

                Assert.True(rig.Device.Disconnect());
                // Connect and Disconnect each raise one status change, in that order.
                Assert.Equal(new List<DeviceStatus> { DeviceStatus.Connected, DeviceStatus.Disconnected }, statuses);
                Assert.False(rig.Manager.Connection.Connected);
            }
        }

        [Fact]
        public void Parameters_ReadAndWriteOverRtp()
        {
            // SetParameter commands are answered 0; reads come from the pairs.
            using (Rig rig = Rig.Rtp(c => c.StartsWith("DORBETEC.SetParameter") ? "0"
                : Rig.Answers("DORBETEC.GetParameter 501, 0", "3", "DORBETEC.GetParameter 405, 2", "-5", "DORBETEC.GetParameter 110, 0", "49.5")(c)))
            {
                Device device = rig.Connect();
                ParameterValue state = Rig.Value(501, DataType.Unsigned16);
                ParameterValue mode = Rig.Value(405, DataType.Signed32, 2);
                ParameterValue frequency = Rig.Value(110, DataType.Float32);

                device.ReadParameterValue(state);
                device.ReadParameterList(Rig.List(mode, frequency));
                Assert.Equal((ushort)3, state.Value);
                Assert.Equal(-5, mode.Value);
                Assert.Equal(49.5f, frequency.Value);

                frequency.Value = 16.5f;
                mode.Value = 0;
                device.WriteParameterValue(frequency);
                device.WriteParameterList(Rig.List(mode));
                // The password is written to password PNU 2, index 0, through the same
                // SetParameter command.
                Assert.True(device.SetPassword(72555));

                // The float goes out as 16.5, and a list write uses the same command as a single
                // write.
                Assert.Equal(new[] { "DORBETEC.SetParameter 110, 0, 16.5", "DORBETEC.SetParameter 405, 2, 0", "DORBETEC.SetParameter 2, 0, 72555" },
                    rig.Commands.Where(c => c.StartsWith("DORBETEC.SetParameter")));
            }
        }

        [Fact]
        public void InverterParameters_NumbersDescriptionsAndValues()
        {
            // Info datatype 1030 is expected to map to DataType.Unsigned16, checked on the created
            // value below.
            using (Rig rig = Rig.Rtp(Rig.Answers("DORBETEC.PARAM_GetNummernListe", "{405,450,501}", "DORBETEC.GetParameter 501, 0", "3",
                "DORBETEC.PARAM_GetParameterInfo 501", Rig.Quote(Rig.Info("Device state", 1030, max: "7")))))
            {
                IDeviceParameters parameters = rig.Connect().Parameters;

                Assert.Equal(new ushort[] { 405, 450, 501 }, parameters.GetParameterNumbers());
                ParameterValue state = parameters.GetParameterValue(501, 0);
                // CreateParameterValue builds a value without reading it, so Value stays null and
                // only index 0 is asked.
                ParameterValue next = parameters.CreateParameterValue(501, 1);

                Assert.Equal((ushort)3, state.Value);
                Assert.Equal("Device state", state.Parameter.Name);
                Assert.Equal(DataType.Unsigned16, next.Parameter.DataType);
                Assert.Equal(1, next.Index);
                Assert.Null(next.Value);
                Assert.Single(rig.Commands, "DORBETEC.GetParameter 501, 0");
            }
        }

        [Fact]
        public void Properties_ReadOnceUntilReset()
        {
            // Firmware package version, device type, serial number and MAC address, in that order
            // for the count check at the end.
            string[] commands = { "DORBETEC.GetStringParameter 0", "DORBETEC.GetStringParameter 20", "DORBETEC.GetStringParameter 43", "DORBETEC.I2C5200_EEPROM_GetMacAddress" };
            using (Rig rig = Rig.Rtp(Rig.Answers(commands[0], "\"FWP 1.4.2.7\"", commands[1], "\"Umrichter\"", commands[2], "\"SN-000123\"", commands[3], "\"00:1a:2b:3c:4d:5e\"")))
            {
                IDeviceProperties properties = rig.Connect().Properties;
                // The second pass must be served without sending any command again.
                for (int i = 0; i < 2; i++)
                {
                    Assert.Equal("FWP 1.4.2.7", properties.FirmwarePackageVersion);
                    Assert.Equal("Umrichter", properties.DeviceType);
                    Assert.Equal("SN-000123", properties.SerialNumber);
                    // The MAC address is expected in upper case.
                    Assert.Equal("00:1A:2B:3C:4D:5E", properties.MacAddress);
                }
                // After Reset, device type and serial number are asked again, but the firmware
                // package version is answered with no new command. The MAC address is not read
                // again, so the counts are 1, 2, 2, 1.
                properties.Reset();
                Assert.Equal("Umrichter", properties.DeviceType);
                Assert.Equal("SN-000123", properties.SerialNumber);
                Assert.Equal("FWP 1.4.2.7", properties.FirmwarePackageVersion);

                Assert.Equal(new[] { 1, 2, 2, 1 }, commands.Select(k => rig.Commands.Count(c => c == k)));
            }
        }

        [Fact]
        public void DeviceErrors_LastErrorsParsedIntoFields()
        {
            using (Rig rig = Rig.Rtp(Rig.Answers("DORBETEC.ERROR_GetLastErrors 2", ErrorList, "DORBETEC.ERROR_GetLastErrors 1", "{" + FirstError + "}")))
            {
                Device device = rig.Connect();
                List<DeviceError> errors = device.GetLastErrors(2);
                DeviceError last = device.GetLastError();

                Assert.Equal(2, errors.Count);
                DeviceError e = errors[0];
                // The fields follow the record in order; the seventh field, 0 or 1, gives
                // IsExtendedError.
                Assert.Equal(new object[] { 167776820u, 1733000000u, "Over, current", (byte)3, (ushort)1, -5, false, 123456L, 7u, (ushort)0, (ushort)1150 },
                    new object[] { e.ErrorCode, e.TimeStamp, e.ErrorName, e.DeviceStateBeforeError, e.ErrorLoggerId, e.ShortValue, e.IsExtendedError, e.LongValue, e.ProjectValue, e.StripState, e.ControlWord });
                // ErrorType and SimpleErrorCode are derived from the error code, and the hex form
                // has six digits.
                Assert.Equal(new object[] { 10, 0x1234u, "001234" }, new object[] { e.ErrorType, e.SimpleErrorCode, e.SimpleErrorCodeHex });
                e = errors[1];
                Assert.Equal(new object[] { 28036591u, "Clock {ahead}", true, -7L, (ushort)1151 }, new object[] { e.ErrorCode, e.ErrorName, e.IsExtendedError, e.LongValue, e.ControlWord });
                Assert.Equal(new object[] { 1, 0xABCDEFu }, new object[] { e.ErrorType, e.SimpleErrorCode });
                Assert.Equal(167776820u, last.ErrorCode);
                // GetLastError asks for a single record.
                Assert.Equal(new[] { "DORBETEC.ERROR_GetLastErrors 2", "DORBETEC.ERROR_GetLastErrors 1" }, rig.Commands);
            }
        }

        [Fact]
        public void DeviceState_StatusAndProcessDataOverUss()
        {
            using (Rig rig = Rig.Uss(null))
            {
                rig.Peer.Set(501, 0, 3);
                rig.Peer.Pzd = new byte[] { 0x04, 0x03, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x7F };
                Device device = rig.Connect();
                var changes = new List<byte[]>();
                device.StatusDataChanged += (s, data) => changes.Add(data);
                byte[] control = { 0x04, 0x7F, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1 };
                // The control PZD is expected in the next telegram sent, the one GetStatus sends.
                device.ControlProcessData = control;

                // GetStatus reads PNU 501, the only PKW task here, and the stored 3 gives Ready.
                Assert.Equal(ConnectedStatus.Ready, device.GetStatus());
                Assert.Equal(control, rig.Peer.Telegrams.Last().Skip(11).Take(12));
                Assert.Equal(501, rig.Peer.Tasks.Single().Pnu);
                Assert.Equal(rig.Peer.Pzd, device.StatusProcessData);
                // StatusDataChanged fires once, with the status PZD of that reply.
                Assert.Equal(rig.Peer.Pzd, Assert.Single(changes));
            }
        }

        [Fact]
        public void Reboot_ReconnectsAndKeepsHandlers()
        {
            // The peer closes the connection on the reboot command, so the Device must connect
            // again.
            using (Rig rig = Rig.Rtp(c => c == "DORBETEC.GLOBPPC_Reboot" ? PeerBase.Close
                : Rig.Answers("DORBETEC.GLOBPPC_EnableDisableSelftests 0", "0", "DORBETEC.GetParameter 501, 0", "3", "DORBETEC.PARAM_GetNummernListe", "{501}",
                    "DORBETEC.PARAM_GetParameterInfo 501", Rig.Quote(Rig.Info("Device state", 6)))(c)))
            {
                Device device = rig.Connect();
                var statuses = new List<DeviceStatus>();
                device.DeviceStatusChanged += (s, e) => statuses.Add(e.NewStatus);
                int replies = 0;
                Assert.True(device.RegisterRtpCommandReceived((s, e) => replies++));

                device.Reboot();
                // Replies counted from here come only from GetStatus after the reboot, showing the
                // handler still fires on the new link.
                int afterReboot = replies;
                Assert.Equal(ConnectedStatus.Ready, device.GetStatus());

                Assert.Equal(1, replies - afterReboot);
                // Two TCP connections: the first one and the one made after the reboot.
                Assert.Equal(2, rig.Peer.Connections);
                Assert.Equal(DeviceStatus.Rebooting, statuses.First());
                Assert.Equal(DeviceStatus.Connected, device.Status);
                string[] sent = rig.Peer.Commands;
                // Self-tests are disabled just before the reboot command, and the version is the
                // first thing asked on the new link.
                int selfTests = Array.IndexOf(sent, "DORBETEC.GLOBPPC_EnableDisableSelftests 0");
                Assert.Equal(new[] { "DORBETEC.GLOBPPC_Reboot", "DORBETEC.GetFirmwareVersion" }, sent.Skip(selfTests + 1).Take(2));
            }
        }

        [Fact]
        public void DataLogger_ControlAndLoggedRecords()
        {
            // Two records, each a UInt32 timestamp, a UInt16 and one double per logged parameter.
            string records = Rig.BigEndian(1700000000u, (ushort)36005, 565.0, double.NaN, 1700003600u, (ushort)10, 560.5, -3.25);
            // Each SetParameter is answered with its own last word, its value, as the reply.
            using (Rig rig = Rig.Rtp(c => c.StartsWith("DORBETEC.SetParameter") ? c.Substring(c.LastIndexOf(' ') + 1)
                : Rig.Answers("DORBETEC.GetParameter 450, 0", "1", "DORBETEC.DATLOG_GetData 1699990000, 1700010000, {111, 131477}", records)(c)))
            {
                IDataLogger logger = rig.Connect().DataLogger;
                ParameterList logged = Rig.List(Rig.Value(111, DataType.Unsigned16), Rig.Value(405, DataType.Signed32, 2));
                DateTime epoch = new DateTime(1970, 1, 1);

                logger.SetLoggingInterval(10);
                Assert.True(logger.SetLoggedParameters(logged));
                logger.Start();
                Assert.Equal(1, logger.GetStatus());
                List<LoggerEntry> entries = logger.GetLoggedValues(epoch.AddSeconds(1699990000), epoch.AddSeconds(1700010000), logged);
                logger.Stop();

                // Each logged parameter becomes a 452 write of its PNU and a 453 write of its
                // index, numbered from 0. In GetData, 131477 is 2 × 65536 + 405, index 2 over PNU
                // 405, while 111 has index 0.
                Assert.Equal(new[]
                {
                    "DORBETEC.SetParameter 450, 0, 10", "DORBETEC.SetParameter 452, 0, 111", "DORBETEC.SetParameter 453, 0, 0",
                    "DORBETEC.SetParameter 452, 1, 405", "DORBETEC.SetParameter 453, 1, 2", "DORBETEC.SetParameter 450, 0, 1",
                    "DORBETEC.GetParameter 450, 0", "DORBETEC.DATLOG_GetData 1699990000, 1700010000, {111, 131477}", "DORBETEC.SetParameter 450, 0, 0"
                }, rig.Commands);
                // The NaN sample is expected as 0 in the Signed32 slot; the other values stay
                // doubles as sent.
                Assert.Equal(2, entries.Count);
                Assert.Equal(new object[] { 1700000000u, (ushort)3600, epoch.AddSeconds(1700000000), 565.0, 0 },
                    new object[] { entries[0].TimeStamp, entries[0].Duration, entries[0].Time, entries[0].Values[0].Value, entries[0].Values[1].Value });
                Assert.Equal(new object[] { (ushort)1, 560.5, -3.25, (ushort)2 },
                    new object[] { entries[1].Duration, entries[1].Values[0].Value, entries[1].Values[1].Value, entries[1].Values[1].Index });
            }
        }

        [Fact]
        public void Oscilloscope_ConfigureTraceAndDecodeSamples()
        {
            // One channel per data type; first and second hold one sample row each, in the same
            // order.
            DataType[] types = { DataType.Bit, DataType.Unsigned8, DataType.Signed8, DataType.Signed16, DataType.Unsigned16, DataType.Signed32, DataType.Unsigned32, DataType.Float32 };
            object[] first = { (byte)1, (byte)200, (sbyte)-3, (short)-300, (ushort)65000, -70000, 3000000000u, 49.5f };
            object[] second = { (byte)0, (byte)7, (sbyte)100, (short)300, (ushort)1, 70000, 1u, -0.25f };
            Func<string, string> answers = Rig.Answers("DORBETEC.OSCI.KleinstePeriode", "60", "DORBETEC.OSCI.SetZeit 0.00006, 0.50000, 0.10000", "0.0001",
                "DORBETEC.OSCI.Status", "1", "DORBETEC.OSCI.GetData", Rig.BigEndian(first.Concat(second).ToArray()));
            // Commands not listed are answered "0".
            using (Rig rig = Rig.Rtp(c => answers(c) ?? "0"))
            {
                IOscilloscope osci = rig.Connect().Oscilloscope;
                var channels = types.Select((t, i) => Rig.Value((ushort)(201 + i), t, 0, true)).ToList();
                // 501 is not osciable, so it is allocated but not installed.
                channels.Add(Rig.Value(501, DataType.Unsigned16));

                Assert.Equal(60f, osci.SmallestPeriod);
                // The requested 0.00001 goes out as 0.00006, which is 60 × 10⁻⁶ for the smallest
                // period of 60; the device's answer 0.0001 is returned.
                Assert.Equal(0.0001f, osci.SetTraceConfiguration(0.00001f, 0.5f, 0.1f));
                // BiggerOrEqual goes out as 3, as the command check below shows.
                osci.SetTrigger(204, 0, 1.5f, TriggerType.BiggerOrEqual);
                osci.SetTracedChannels(Rig.List(channels.ToArray()));
                osci.Start();
                Assert.Equal(OsciRecordingStatus.Ready, osci.GetStatus());
                List<OsciEntry> samples = osci.GetTraceData();
                osci.Stop();

                Assert.Contains("DORBETEC.OSCI.SetTrigger 204, 0, 1.5, 3", rig.Commands);
                // Nine channels are allocated, but only the eight osciable ones, 201 to 208, are
                // installed.
                Assert.Contains("DORBETEC.OSCI.AllocChannels 9", rig.Commands);
                Assert.Equal(Enumerable.Range(201, 8).Select(p => "DORBETEC.OSCI.InstallChannels " + p + ", 0"), rig.Commands.Where(c => c.Contains("InstallChannels")));
                // Each sample row becomes one entry, timed 0 and 1, with values decoded by type
                // and Bit kept as a byte.
                Assert.Equal(new[] { 0, 1 }, samples.Select(s => s.Time));
                Assert.Equal(first, samples[0].Values.Select(v => ((ParameterValue)v).Value));
                Assert.Equal(second, samples[1].Values.Select(v => ((ParameterValue)v).Value));
            }
        }

        [Fact]
        public void LinkMonitoring_DetectsConnectAndDisconnect()
        {
            // Handlers run on the pinging threads, so events is read and written under a lock.
            var events = new List<string>();
            using (Rig rtp = Rig.Rtp(null))
            using (Rig uss = Rig.Uss(null))
            {
                foreach (Rig rig in new[] { rtp, uss })
                {
                    string name = rig == rtp ? "rtp" : "uss";
                    rig.Manager.ConnectDetectedHandler = () => { lock (events) { events.Add(name + " up"); } };
                    rig.Manager.DisconnectDetectedHandler = () => { lock (events) { events.Add(name + " down"); } };
                    rig.Open().StartPinging(CultureInfo.InvariantCulture);
                }
                try
                {
                    Func<int> count = () => { lock (events) { return events.Count; } };
                    // Both links report up within 10 s.
                    Assert.True(SpinWait.SpinUntil(() => count() == 2, 10000));
                    Assert.True(rtp.Manager.ConnectedState && uss.Manager.ConnectedState);
                    // Disposing the peers closes their sockets, which pinging must report as down.
                    rtp.Peer.Dispose();
                    uss.Peer.Dispose();
                    Assert.True(SpinWait.SpinUntil(() => count() == 4, 15000));
                    Assert.False(rtp.Manager.ConnectedState || uss.Manager.ConnectedState);
                    lock (events)
                    {
                        // Sorted, since the two links report on their own threads in any order.
                        Assert.Equal(new[] { "rtp down", "rtp up", "uss down", "uss up" }, events.OrderBy(e => e));
                    }
                }
                finally
                {
                    rtp.Manager.StopPinging();
                    uss.Manager.StopPinging();
                }
            }
        }

        [Fact]
        public void SimpleDevice_ConnectStatusReadAndWrite()
        {
            using (Rig rig = Rig.Uss(null, address: 5))
            {
                rig.Peer.Set(501, 0, 3);
                rig.Peer.Set(405, 2, 0xFFFFFFFB);
                var device = new SimpleDevice(rig.Manager);
                int sent = 0;
                int received = 0;
                UssProtocol.TelegramSentEventHandler onSent = (s, e) => sent++;
                UssProtocol.TelegramReceivedEventHandler onReceived = (s, e) => received++;

                // Connect(false) opens the link without sending a telegram.
                Assert.True(device.Connect(false));
                Assert.Empty(rig.Peer.Telegrams);
                // Plain Connect sends a no-task telegram, the AK 0 that opens the list below.
                Assert.True(device.Connect());
                Assert.True(device.RegisterUssTelegramSent(onSent));
                Assert.True(device.RegisterUssTelegramReceived(onReceived));
                Assert.Equal(ConnectedStatus.Ready, device.GetStatus());
                Assert.Equal(0xFFFFFFFBu, device.ReadParameterValue(405, 2));
                Assert.Equal(7u, device.WriteParameterValue(405, 2, 7));
                Assert.Equal(1u, device.WriteParameterValue(450, 0, 1, SimpleDevice.WriteTask.Write16Bit));
                Assert.True(device.UnregisterUssTelegramSent(onSent));
                Assert.True(device.UnregisterUssTelegramReceived(onReceived));
                device.GetStatus();

                // The handlers count GetStatus, the read and both writes; they were added after
                // Connect and removed before the last GetStatus.
                Assert.Equal(new[] { 4, 4 }, new[] { sent, received });
                // GetStatus and the read use AK 6, the dword write AK 8, and Write16Bit AK 7.
                Assert.Equal(new[] { 0, 6, 6, 8, 7, 6 }, rig.Peer.Tasks.Select(t => t.Ak));
                Assert.Equal(new[] { 7u, 1u }, new[] { rig.Peer.Get(405, 2), rig.Peer.Get(450, 0) });
                Assert.True(device.Disconnect());
            }
        }

        [Fact]
        public void ReopenCom_XModemAndBack_OtherAddressesFollow()
        {
            using (var pty = new PtyPeer())
            {
                pty.Set(501, 0, 3);
                IProtocolManager updater = ConnectionManager.Instance.GetProtocolManager(1, pty.Path, 115200, false, Parity.Even);
                IProtocolManager other = ConnectionManager.Instance.GetProtocolManager(2, pty.Path, 115200, false, Parity.Even);
                try
                {
                    updater.Connection.Connect();
                    // XModem mode leaves the port open for the updater alone: its USS protocol is
                    // gone, and the other manager on the port loses its connection.
                    updater.ReopenCom(OperationMode.XModem);
                    Assert.Equal(OperationMode.XModem, updater.Mode);
                    Assert.Null(updater.UssProtocol);
                    Assert.Same(updater.Connection, updater.XModemProtocol.Connection);
                    Assert.True(updater.Connection.Connected);
                    Assert.Null(other.Connection);
                    Assert.Null(other.UssProtocol);

                    // Back in normal mode, both managers share the connection again.
                    updater.ReopenCom(OperationMode.NormalOperation);
                    Assert.Null(updater.XModemProtocol);
                    Assert.Same(updater.Connection, other.Connection);
                    Assert.Equal(3u, other.UssProtocol.RequestPWEArray(501, 0));
                    Assert.Equal(3u, updater.UssProtocol.RequestPWEArray(501, 0));
                    // Telegrams carry the two addresses in call order.
                    Assert.Equal(new[] { 2, 1 }, pty.Telegrams.Select(t => (int)t[2]));
                }
                finally
                {
                    other.Disconnect();
                    updater.Disconnect();
                }
            }
        }

        [Fact]
        public void Helpers_ConversionsParsingAndForcing()
        {
            // The raw type number 2052 is expected to map to Signed32.
            Assert.Equal(DataType.Signed32, TypeUtils.FromInt(2052));
            Assert.Equal(typeof(ushort), TypeUtils.GetCorrespondingType(DataType.Unsigned16));
            // -5 as 32-bit two's complement; 0x3F800000 is the IEEE 754 single-precision pattern
            // for 1.0.
            Assert.Equal(0xFFFFFFFBu, TypeUtils.TypeToUInt(-5, typeof(int)));
            Assert.Equal((short)-5, TypeUtils.UIntToType(0xFFFFFFFB, typeof(short)));
            Assert.Equal(0x3F800000u, TypeUtils.TypeToUInt(1.0f, typeof(float)));
            Assert.Equal(1.0f, TypeUtils.UIntToType(0x3F800000, typeof(float)));
            Assert.Equal(1.5f, TypeUtils.ConvertFromString("1.5", DataType.Float32));
            object raw = 1.0;
            // ConvertByDataType turns the double into the Float32 bit pattern, held as uint.
            TypeUtils.ConvertByDataType(ref raw, DataType.Float32);
            Assert.Equal(0x3F800000u, raw);

            DateTime when = new DateTime(2024, 3, 1, 12, 0, 0);
            // A round trip through Unix seconds; DateTime equality compares ticks only, so the
            // kind does not matter.
            Assert.Equal(1709294400L, DateTimeUtils.DateTimeToUnixTimestamp(when));
            Assert.Equal(when, DateTimeUtils.UnixTimestampToDateTime(1709294400));

            var forced = new ForcedParameters();
            // Forcing the same entry twice keeps the later value, 7.
            forced.AddForcedParameter(405, 2, 1);
            forced.AddForcedParameter(405, 2, 7);
            ParameterValue mode = Rig.Value(405, DataType.Signed32, 2);
            mode.Value = -5;
            // With false, the force is reported but the value is left as it was; with true, it is
            // replaced.
            Assert.True(forced.IsParameterForced(ref mode, false));
            Assert.Equal(-5, mode.Value);
            Assert.True(forced.IsParameterForced(ref mode, true));
            Assert.Equal(7, mode.Value);
        }
    }
}
