using System;
using System.Diagnostics;
using Xunit;

namespace ComDLL.Tests
{
    using ComDLL.Protocols.Rtp;

    /// <summary>RTP exchange over a socket: error replies, timeouts, missing replies and reply framing.</summary>
    public class RtpTests
    {
        [Fact]
        public void Rtp_ErrorReply_ThrowsRtpException()
        {
            using (Rig rig = Rig.Rtp(Rig.Answers("DORBETEC.GetParameter 999, 0", "ERROR: unknown parameter 999", "DORBETEC.OSCI.Start", "\"ERROR: busy\"")))
            {
                RtpProtocol rtp = rig.Open().RtpProtocol;

                RtpException error = Assert.Throws<RtpException>(() => rtp.SendRtpCommand("DORBETEC.GetParameter 999, 0", 5000));
                Assert.Equal("ERROR: unknown parameter 999", error.Message);
                Assert.Equal("DORBETEC.GetParameter 999, 0\n", error.Command);
                Assert.Throws<RtpException>(() => rtp.SendRtpCommand("DORBETEC.OSCI.Start", 5000));
            }
        }

        [Fact]
        public void Rtp_NoReplyWithinTimeout_ThrowsTimeoutException()
        {
            using (Rig rig = Rig.Rtp(null))
            {
                RtpProtocol rtp = rig.Open().RtpProtocol;
                Stopwatch watch = Stopwatch.StartNew();

                Assert.Throws<TimeoutException>(() => rtp.SendRtpCommand("DORBETEC.OSCI.GetData", 500));
                Assert.InRange(watch.ElapsedMilliseconds, 400, 5000);
            }
        }

        /// <summary>The device closes the link without a reply, or in the middle of one.</summary>
        [Fact]
        public void Rtp_LinkClosedWithoutReply_ThrowsRtpNoResponseException()
        {
            foreach (string[] chunks in new[] { new[] { PeerBase.Close }, new[] { "\r\n{1,", PeerBase.Close } })
            {
                using (Rig rig = Rig.Rtp(null))
                {
                    rig.Peer.RawRtp = c => chunks;
                    RtpProtocol rtp = rig.Open().RtpProtocol;
                    int timeouts = 0;
                    rtp.TimeOut += (s, e) => timeouts++;

                    Assert.Throws<RtpNoResponseException>(() => rtp.SendRtpCommand("DORBETEC.OSCI.Status", 5000));
                    Assert.Equal(1, timeouts);
                }
            }
        }

        [Fact]
        public void Rtp_CompoundAndQuotedReplies_EndAtTheirOwnMarkers()
        {
            using (Rig rig = Rig.Rtp(null))
            {
                rig.Peer.RawRtp = c => c == "A" ? new[] { "\r\n{1,\r\n", "2}\r\n" } : c == "B" ? new[] { "\r\n\"a\r\n", "b\"\r\n" } : new[] { "abc\r\n" };
                RtpProtocol rtp = rig.Open().RtpProtocol;

                Assert.Equal("{1,\r\n2}", rtp.SendRtpCommand("A", 5000));
                Assert.Equal("\"a\r\nb\"", rtp.SendRtpCommand("B", 5000));
                Assert.Equal("abc", rtp.SendRtpCommand("C", 5000));
            }
        }

        /// <summary>Decimal points are read as such under a culture with a decimal comma.</summary>
        [Fact]
        public void Rtp_CallSpecialFunctionArray_ParsesCompoundReply()
        {
            Rig.InCulture("de-DE", () =>
            {
                using (Rig rig = Rig.Rtp(Rig.Answers("DORBETEC.META_GetStatuswortListe", "{{1,Ready},{-2,Fault}}", "Ints", "{-5,3}", "Floats", "{1.5,-2.25}", "Float", "\"0.75\"")))
                {
                    RtpProtocol rtp = rig.Open().RtpProtocol;
                    object[] rows = rtp.CallSpecialFunctionArray("DORBETEC.META_GetStatuswortListe", new[] { typeof(int), typeof(string) });

                    Assert.Equal(2, rows.Length);
                    Assert.Equal(new object[] { 1, "Ready" }, (object[])rows[0]);
                    Assert.Equal(new object[] { -2, "Fault" }, (object[])rows[1]);
                    Assert.Equal(new object[] { -5, 3 }, rtp.CallSpecialFunctionArray("Ints", new[] { typeof(int) }));
                    Assert.Equal(new object[] { 1.5f, -2.25f }, rtp.CallSpecialFunctionArray("Floats", new[] { typeof(float) }));
                    Assert.Equal(0.75f, rtp.CallSpecialFunction<float>("Float"));
                }
            });
        }
    }
}
