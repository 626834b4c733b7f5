/*
 * Tests that device answers are parsed into errors and parameter descriptions by scripting the
 * answer to each command and then checking the decoded objects and the commands that were sent.
 * Each test builds a Rig from command/answer pairs, connects, calls one device API and compares
 * the results with expected values. The fallback test runs under a German culture and also checks
 * that each attribute command is sent once. The firmware test checks that one bulk command fills
 * the whole parameter list.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace ComDLL.Tests
{
    using ComDLL.Device;
    using ComDLL.Device.DeviceParameters;

    /// <summary>DeviceErrorParser, ParameterParser and ParameterList, through the calls that use them.</summary>
    public class ParserTests
    {
        /// <summary>
        /// One scripted parameter-description fragment, shared by the single-parameter test and the
        /// bulk-list test.
        /// </summary>
        private static readonly string ModeInfo = Rig.Info("Communication mode", 2052, "0", "650", 273, 1, -2, 20, "Kommunikationsmodus\r\n");

        [Fact]
        public void Errors_EmptyList_GivesNoErrors()
        {
            using (Rig rig = Rig.Rtp(Rig.Answers("DORBETEC.ERROR_GetLastErrors 5", "{}")))
            {
                // An answer of empty braces must give an empty collection, not null and not an
                // exception.
                Assert.Empty(rig.Connect().GetLastErrors(5));
            }
        }

        [Fact]
        public void Parameters_ReadParameterInfo_DecodesXmlAnswer()
        {
            using (Rig rig = Rig.Rtp(Rig.Answers("DORBETEC.PARAM_GetParameterInfo 405", Rig.Quote(ModeInfo))))
            {
                DeviceParameter p = rig.Connect().Parameters.ReadParameterInfo(405);

                // Grouping the values in object arrays lets one Assert.Equal compare them all. The
                // casts matter because boxed values compare by type as well as value, so an int
                // 405 would not equal the ushort parameter number.
                Assert.Equal(new object[] { (ushort)405, "Communication mode", "Kommunikationsmodus", (ushort)4, DataType.Signed32, 0.01f, MeasurementUnit.Hertz, 0, 650 },
                    new object[] { p.ParameterNumber, p.Name, p.Description, p.ArraySize, p.DataType, p.DecimalFactor, p.MeasurementUnit, p.Boundaries.LowerLimit, p.Boundaries.UpperLimit });
                Assert.Equal(new object[] { PasswordLevel.User, Location.SR, true, true },
                    new object[] { p.Flags.PasswordLevel, p.Flags.Location, p.Flags.IsOsciable, p.Flags.IsStorable });
                // Only one command may be sent, which shows that a successful XML answer is enough
                // and no per-attribute fallback is used.
                Assert.Single(rig.Commands);
            }
        }

        /// <summary>The limits keep their decimal points under a culture with a decimal comma.</summary>
        [Fact]
        public void Parameters_ReadParameterInfo_NotOk_FallsBackToAttributeCommands()
        {
            // Each entry is a command followed by its scripted answer. The first answer has type
            // "error", and that is what sends the parser to the separate attribute commands.
            string[] answers =
            {
                "DORBETEC.PARAM_GetParameterInfo 405", Rig.Quote(Rig.Info("x", 0, type: "error")),
                "DORBETEC.PARAM_GetDezimalfaktorFor 405", "-1",
                "DORBETEC.PARAM_GetName 405", "\"Mode\"",
                "DORBETEC.PARAM_GetText 405", "<" + Rig.Base64("Kommunikationsmodus\r\n") + ">",
                "DORBETEC.PARAM_GetArraySizeFor 405", "4",
                "DORBETEC.PARAM_GetDatentypFor 405", "2056",
                "DORBETEC.PARAM_GetMinMaxFor 405", "{0.5,1000.25}",
                "DORBETEC.PARAM_GetEinheitFor 405", "4",
                "DORBETEC.PARAM_GetFlagsFor 405", "289",
                "DORBETEC.PARAM_GetRWCfor 405", "0"
            };
            // Under de-DE the decimal separator is a comma, so culture-dependent parsing of
            // "{0.5,1000.25}" would misread the limits.
            Rig.InCulture("de-DE", () =>
            {
                using (Rig rig = Rig.Rtp(Rig.Answers(answers)))
                {
                    DeviceParameter p = rig.Connect().Parameters.ReadParameterInfo(405);

                    Assert.Equal(new object[] { "Mode", "Kommunikationsmodus", (ushort)4, DataType.Float32, 0.1f, MeasurementUnit.Second, 0.5f, 1000.25f },
                        new object[] { p.Name, p.Description, p.ArraySize, p.DataType, p.DecimalFactor, p.MeasurementUnit, p.Boundaries.LowerLimit, p.Boundaries.UpperLimit });
                    Assert.Equal(new object[] { PasswordLevel.User, Location.LT, true, false },
                        new object[] { p.Flags.PasswordLevel, p.Flags.Location, p.Flags.IsOsciable, p.Flags.IsStorable });
                    // Taking the even-index entries gives the scripted commands. Sorting both
                    // sides makes the order of the fallback calls irrelevant, but each command
                    // must still be sent exactly once and nothing else may be sent.
                    Assert.Equal(answers.Where((a, i) => i % 2 == 0).OrderBy(c => c), rig.Commands.OrderBy(c => c));
                }
            });
        }

        [Fact]
        public void Device_Firmware300_ReadsAllDescriptionsInOneCommand()
        {
            // Two param elements, each carrying its number in usspnu, a description and a current
            // value, wrapped in one allParams answer.
            string all = "<allParams><param><usspnu>405</usspnu>" + ModeInfo + "<value>0</value></param><param><usspnu>501</usspnu>"
                + Rig.Info("Device state", 1030, "0", "7") + "<value>3</value></param></allParams>";
            using (Rig rig = Rig.Rtp(Rig.Answers("DORBETEC.PARAM_GetAllParameterInfo", Rig.Quote(all)), "300.1.0.5"))
            {
                Device device = rig.Connect(true);

                // The keys are expected in the order the params appear in the answer.
                Assert.Equal(new ushort[] { 405, 501 }, device.Parameters.ParametersList.Keys);
                Assert.Equal(new object[] { "Communication mode", DataType.Signed32, "Device state", DataType.Unsigned16 },
                    device.Parameters.ParametersList.Values.SelectMany(p => new object[] { p.Name, p.DataType }));
                // Connecting must not query any parameter one by one.
                Assert.Equal(new[] { "DORBETEC.PARAM_GetAllParameterInfo" }, rig.Commands);
            }
        }
    }
}
