/*
 * Tests Device against a TCP peer built by Rig. A failed connect leaves the device Disconnected,
 * and descriptions cached by one Device are read back by a second. A firmware version starting
 * with 300 reads a parameter list in one command, and forced values override what the device
 * answers. A USS write either sees its value echoed or times out after sending its task
 * repeatedly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ComDLL.Tests
{
    using ComDLL.Device;
    using ComDLL.Device.DeviceParameters;

    /// <summary>Device: failed connect, description cache, optimised list read, forced values, USS writes.</summary>
    public class DeviceTests
    {
        /// <summary>No listener, or a version reply without its four fields.</summary>
        [Fact]
        public void Device_ConnectWithoutListenerOrFourFieldVersion_ReturnsFalse()
        {
            // Starting and stopping a listener gives a port with nothing listening, so the connect
            // is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var device = new Device(ConnectionManager.Instance.GetProtocolManager("127.0.0.1", port));

            Assert.False(device.Connect());
            Assert.Equal(DeviceStatus.Disconnected, device.Status);
            // A two-field version fails the connect even though the link itself opens.
            using (Rig rig = Rig.Rtp(null, "1.4"))
            {
                Assert.False(rig.Device.Connect());
                Assert.Equal(DeviceStatus.Disconnected, rig.Device.Status);
            }
        }

        [Fact]
        public void Device_Descriptions_CachedOnFirstConnectAndReadBackOnNext()
        {
            using (Rig rig = Rig.Rtp(Rig.Answers("DORBETEC.PARAM_GetNummernListe", "{110,501}",
                "DORBETEC.PARAM_GetParameterInfo 110", Rig.Quote(Rig.Info("Output frequency", 8, "0", "650", 0x111, 0, -2, 20, "Ausgangsfrequenz für Ü")),
                "DORBETEC.PARAM_GetParameterInfo 501", Rig.Quote(Rig.Info("Device state", 6, "0", "7")))))
            {
                // readParams true makes the first Device ask every description and write the cache
                // file.
                Device first = rig.Connect(true);
                Assert.True(File.Exists(Path.Combine(rig.CacheDir, Rig.CacheFile)));
                first.Disconnect();
                // Commands sent so far, so the check below sees only what the second Device asks.
                int sent = rig.Commands.Length;
                // Same peer port; the peer accepts this as a further connection.
                var second = new Device(ConnectionManager.Instance.GetProtocolManager("127.0.0.1", rig.Peer.Port)) { CacheFilePath = rig.CacheDir };
                try
                {
                    Assert.True(second.Connect());
                    // With the cache in place only the number list is asked, and no
                    // PARAM_GetParameterInfo is sent.
                    Assert.Equal(new[] { "DORBETEC.PARAM_GetNummernListe" }, rig.Commands.Skip(sent));
                    foreach (ushort pnu in new ushort[] { 110, 501 })
                    {
                        DeviceParameter a = first.Parameters.ParametersList[pnu];
                        DeviceParameter b = second.Parameters.ParametersList[pnu];
                        Assert.Equal(new object[] { a.Name, a.Description, a.ArraySize, a.DataType, a.DecimalFactor, a.MeasurementUnit, a.Boundaries.LowerLimit, a.Boundaries.UpperLimit },
                            new object[] { b.Name, b.Description, b.ArraySize, b.DataType, b.DecimalFactor, b.MeasurementUnit, b.Boundaries.LowerLimit, b.Boundaries.UpperLimit });
                        Assert.Equal(new object[] { a.Flags.PasswordLevel, a.Flags.Location, a.Flags.IsOsciable, a.Flags.IsStorable },
                            new object[] { b.Flags.PasswordLevel, b.Flags.Location, b.Flags.IsOsciable, b.Flags.IsStorable });
                    }
                    // The umlauts show that code page 1252 text survives both Base64 and the cache
                    // file.
                    Assert.Equal("Ausgangsfrequenz für Ü", second.Parameters.ParametersList[110].Description);
                }
                finally
                {
                    second.Disconnect();
                }
            }
        }

        [Fact]
        public void Device_Firmware300_ReadsListInOneCommand()
        {
            // A version starting with 300 sets IsSolSR; the list then goes out as one command of
            // pnu:index pairs, with one brace-enclosed reply.
            using (Rig rig = Rig.Rtp(Rig.Answers("DORBETEC.GetParameter 405:2,450:0", "{-5,1}"), "300.1.0.5"))
            {
                Device device = rig.Connect();
                ParameterValue mode = Rig.Value(405, DataType.Signed32, 2);
                ParameterValue logger = Rig.Value(450, DataType.Unsigned16);

                device.ReadParameterList(Rig.List(mode, logger));

                Assert.True(device.IsSolSR);
                // Each value takes the type of its DataType: int for Signed32, ushort for
                // Unsigned16.
                Assert.Equal(new object[] { -5, (ushort)1 }, new[] { mode.Value, logger.Value });
                Assert.Equal(new[] { "DORBETEC.GetParameter 405:2,450:0" }, rig.Commands);
            }
        }

        [Fact]
        public void Device_ForcedParameter_OverridesValueRead()
        {
            using (Rig rig = Rig.Rtp(Rig.Answers("DORBETEC.GetParameter 405, 2", "-5", "DORBETEC.GetParameter 450, 0", "1")))
            {
                Device device = rig.Connect();
                ParameterValue mode = Rig.Value(405, DataType.Signed32, 2);
                ParameterValue logger = Rig.Value(450, DataType.Signed32);

                // The device still answers -5, but reads give the forced 7 until it is released.
                device.ForceParameter(405, 2, 7);
                device.ReadParameterValue(mode);
                Assert.Equal(7, mode.Value);
                device.ReadParameterList(Rig.List(mode, logger));
                Assert.Equal(new object[] { 7, 1 }, new[] { mode.Value, logger.Value });

                device.ReleaseForcedParameter(405, 2);
                device.ReadParameterValue(mode);
                Assert.Equal(-5, mode.Value);
                // Purge drops every forced value, so the 0 forced on 450 no longer hides the
                // device's 1.
                device.ForceParameter(450, 0, 0);
                device.PurgeForcedParameter();
                device.ReadParameterValue(logger);
                Assert.Equal(1, logger.Value);
            }
        }

        [Fact]
        public void Device_UssWrite_ConfirmedByEchoElseTimesOut()
        {
            using (Rig rig = Rig.Uss(null))
            {
                // 0xFFFFFFFB is -5 as a 32-bit two's complement value.
                rig.Peer.Set(405, 2, 0xFFFFFFFB);
                Device device = rig.Connect();
                ParameterValue mode = Rig.Value(405, DataType.Signed32, 2);
                ParameterValue guard = Rig.Value(473, DataType.Signed32);

                device.ReadParameterValue(mode);
                Assert.Equal(-5, mode.Value);
                mode.Value = 7;
                // The table echoes the written value, so the write completes and stores 7.
                device.WriteParameterValue(mode);
                Assert.Equal(7u, rig.Peer.Get(405, 2));

                // Every task is now answered with value 3, so the write of 1 never sees its value
                // echoed.
                rig.Peer.PkwHandler = q => new Pkw(5, q.Pnu, q.Ind, 3);
                guard.Value = 1;
                Assert.Throws<ParameterWriteTimeoutException>(() => device.WriteParameterValue(guard, 300));
                // The AK 8 task for 473 went out more than once before the 300 timeout ended the
                // write.
                Assert.True(rig.Peer.Tasks.Count(t => t.Ak == 8 && t.Pnu == 473 && t.Pwe == 1) > 1);
            }
        }
    }
}
