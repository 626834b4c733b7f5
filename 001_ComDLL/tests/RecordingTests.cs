using System;
using Xunit;

namespace ComDLL.Tests
{
    using ComDLL.Device;
    using ComDLL.Device.DeviceParameters;

    /// <summary>DataLogger and Oscilloscope: replies without data and a reversed time range.</summary>
    public class RecordingTests
    {
        [Fact]
        public void DataLogger_NoData_GivesEmptyList()
        {
            using (Rig rig = Rig.Rtp(c => c.StartsWith("DORBETEC.DATLOG_GetData") ? "<>" : null))
            {
                IDataLogger logger = rig.Connect().DataLogger;

                Assert.Empty(logger.GetLoggedValues(new DateTime(2024, 1, 1), new DateTime(2024, 1, 2), Rig.List(Rig.Value(111, DataType.Unsigned16))));
                Assert.Single(rig.Commands);
            }
        }

        [Fact]
        public void DataLogger_EndBeforeStart_ThrowsDataLoggerException()
        {
            using (Rig rig = Rig.Rtp(c => "<>"))
            {
                IDataLogger logger = rig.Connect().DataLogger;

                Assert.Throws<DataLoggerException>(() => logger.GetLoggedValues(new DateTime(2024, 1, 2), new DateTime(2024, 1, 1), Rig.List(Rig.Value(111, DataType.Unsigned16))));
                Assert.Empty(rig.Commands);
            }
        }

        [Fact]
        public void Oscilloscope_NoData_GivesEmptyList()
        {
            using (Rig rig = Rig.Rtp(c => c == "DORBETEC.OSCI.GetData" ? "<>" : "0"))
            {
                IOscilloscope osci = rig.Connect().Oscilloscope;
                osci.SetTracedChannels(Rig.List(Rig.Value(110, DataType.Float32, 0, true)));

                Assert.Empty(osci.GetTraceData());
            }
        }
    }
}
