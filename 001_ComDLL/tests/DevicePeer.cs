/*
 * Test doubles for the library's links. PeerBase is the device end: Feed adds received bytes to a
 * per-connection Session and cuts them into commands. In RTP mode these are newline-ended lines;
 * in USS mode they are STX-framed telegrams checked by their XOR byte. It answers them through the
 * settable handlers or its own parameter table, and records commands, telegrams and PKW tasks
 * under one lock so a test thread can read them while peer threads write. DevicePeer serves any
 * number of TCP clients, one thread and one Session each. Rig pairs a peer with a Device on a
 * ConnectionManager link and a fresh cache folder; the peer's first handler answers the identity
 * commands a connect sends, and Dispose tears all three down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// ConnectionManager is a singleton and RealtimeMonitoring is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComDLL.Tests
{
    using ComDLL.Device;
    using ComDLL.Device.DeviceParameters;

    /// <summary>PKW part of a normal USS telegram: task or reply id (AK), parameter number, index, value.</summary>
    internal sealed class Pkw
    {
        /// <summary>
        /// Fields hold decoded values, not wire bytes: Pnu uses 11 bits, Ind 16 and Pwe 32, and
        /// Normal packs them back the same way.
        /// </summary>
        public readonly int Ak;
        public readonly int Pnu;
        public readonly int Ind;
        public readonly uint Pwe;

        public Pkw(int ak, int pnu, int ind, uint pwe)
        {
            Ak = ak;
            Pnu = pnu;
            Ind = ind;
            Pwe = pwe;
        }
    }

    /// <summary>
    /// The device end of a link. It answers RTP lines or USS telegrams from per-test handlers and
    /// records what it was sent. DevicePeer carries it over TCP, PtyPeer over a pseudo-terminal.
    /// </summary>
    internal abstract class PeerBase : IDisposable
    {
        /// <summary>Returned by the RTP handler: close the connection without answering.</summary>
        public const string Close = "\0close";

        /// <summary>
        /// Each character maps to one byte, the code page StringUtils.Base64Decode also uses, so
        /// text sent and text checked agree.
        /// </summary>
        protected static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);

        /// <summary>
        /// Guards the recorded lists, the parameter table and ignoreSpecial; peer threads write
        /// them while test threads read.
        /// </summary>
        private readonly object sync = new object();
        private readonly List<string> commands = new List<string>();
        private readonly List<byte[]> telegrams = new List<byte[]>();
        private readonly List<Pkw> tasks = new List<Pkw>();
        /// <summary>
        /// Keyed by PNU in the high 16 bits and index in the low 16, e.g. Set(405, 2, v) stores
        /// under 405 × 65536 + 2 = 26542082.
        /// </summary>
        private readonly Dictionary<int, uint> table = new Dictionary<int, uint>();
        /// <summary>
        /// Fixed for the peer's life, so every connection is parsed as USS or as RTP, never both.
        /// </summary>
        private readonly bool uss;
        private int ignoreSpecial;

        protected PeerBase(bool uss)
        {
            this.uss = uss;
            // Normal copies exactly 12 bytes from Pzd, so any array assigned later must hold at
            // least 12.
            Pzd = new byte[12];
        }

        /// <summary>Answers an RTP command (given without its line end); null answers nothing.</summary>
        public Func<string, string> Rtp { get; set; }

        /// <summary>RTP mode: when it gives chunks for a command, each is written as it is, one write each.</summary>
        public Func<string, string[]> RawRtp { get; set; }

        /// <summary>Answers a PKW task; null answers nothing. Unset, the parameter table answers.</summary>
        public Func<Pkw, Pkw> PkwHandler { get; set; }

        /// <summary>
        /// USS mode: when it gives bytes for a received telegram, they are written in place of the
        /// reply.
        /// </summary>
        public Func<byte[], byte[]> RawUss { get; set; }

        /// <summary>PZD of every normal reply.</summary>
        public byte[] Pzd { get; set; }

        /// <summary>Number of special telegrams still to be dropped unanswered.</summary>
        public int IgnoreSpecial
        {
            get { lock (sync) { return ignoreSpecial; } }
            set { lock (sync) { ignoreSpecial = value; } }
        }

        public string[] Commands
        {
            // Each getter returns a copy taken under the lock, so a caller can enumerate it while
            // peer threads keep adding.
            get { lock (sync) { return commands.ToArray(); } }
        }

        /// <summary>Every well-formed telegram received, STX to BCC.</summary>
        public byte[][] Telegrams
        {
            get { lock (sync) { return telegrams.ToArray(); } }
        }

        /// <summary>The PKW of every normal telegram received.</summary>
        public Pkw[] Tasks
        {
            get { lock (sync) { return tasks.ToArray(); } }
        }

        public void Set(int pnu, int ind, uint value)
        {
            lock (sync)
            {
                table[(pnu << 16) | ind] = value;
            }
        }

        public uint Get(int pnu, int ind)
        {
            lock (sync)
            {
                // Uses the same key as Set; an entry never set or written by a task throws
                // KeyNotFoundException.
                return table[(pnu << 16) | ind];
            }
        }

        public abstract void Dispose();

        /// <summary>Frames net data as a telegram: STX, LGE, ADR, net data, BCC.</summary>
        public static byte[] Telegram(byte adr, byte[] net)
        {
            // LGE counts ADR, the net data and BCC, but not STX or itself: 20 net bytes give LGE
            // 22 and a 24-byte telegram.
            var bytes = new List<byte> { 0x02, (byte)(net.Length + 2), adr };
            bytes.AddRange(net);
            // BCC is the XOR of every byte before it, STX included, the same check FeedUss repeats
            // on receipt.
            bytes.Add(bytes.Aggregate((byte)0, (x, b) => (byte)(x ^ b)));
            return bytes.ToArray();
        }

        /// <summary>Takes received bytes and writes the answers; false when the connection is to close.</summary>
        protected bool Feed(Session session, byte[] data, int count, Action<byte[]> write)
        {
            // Bytes left over from an earlier read stay in the session buffer, so a line or
            // telegram split across TCP reads is joined here.
            session.Buffer.AddRange(data.Take(count));
            return uss ? FeedUss(session, write) : FeedRtp(session, write);
        }

        private bool FeedRtp(Session session, Action<byte[]> write)
        {
            int end;
            // Handles every complete line now buffered; a tail without '\n' waits for the next
            // Feed.
            while ((end = session.Buffer.IndexOf((byte)'\n')) >= 0)
            {
                // A CR before the LF is dropped, so CRLF and LF line ends give the same recorded
                // command.
                string line = Cp1252.GetString(session.Buffer.Take(end).ToArray()).TrimEnd('\r');
                session.Buffer.RemoveRange(0, end + 1);
                lock (sync)
                {
                    commands.Add(line);
                }

                // RawRtp is asked first; when it returns chunks, Rtp is not asked for this line at
                // all.
                string[] chunks = Call(RawRtp, line);
                if (chunks != null)
                {
                    foreach (string chunk in chunks)
                    {
                        // A Close chunk ends the connection at once; chunks before it have already
                        // gone out.
                        if (chunk == Close)
                        {
                            return false;
                        }
                        write(Cp1252.GetBytes(chunk));
                        // Writes are spaced 150 ms apart, which makes it likely the client
                        // receives each chunk in a separate read.
                        Thread.Sleep(150);
                    }
                    continue;
                }

                string text = Call(Rtp, line);
                if (text == Close)
                {
                    return false;
                }
                if (text != null)
                {
                    // A normal reply is framed by CRLF on both sides; a null answer writes nothing
                    // and the loop goes on to the next line.
                    write(Cp1252.GetBytes("\r\n" + text + "\r\n"));
                }
            }
            return true;
        }

        private bool FeedUss(Session session, Action<byte[]> write)
        {
            List<byte> buffer = session.Buffer;
            while (true)
            {
                // Bytes before the next STX are discarded; with no STX at all the whole buffer is
                // cleared.
                int start = buffer.IndexOf(0x02);
                if (start < 0)
                {
                    buffer.Clear();
                    return true;
                }
                buffer.RemoveRange(0, start);
                // Waits for more data until LGE has arrived and the buffer holds LGE + 2 bytes,
                // e.g. 24 bytes for LGE 22.
                if (buffer.Count < 2 || buffer.Count < buffer[1] + 2)
                {
                    return true;
                }

                byte[] telegram = buffer.Take(buffer[1] + 2).ToArray();
                buffer.RemoveRange(0, telegram.Length);
                // A telegram with a wrong BCC is dropped without being recorded or answered, and
                // the loop looks for the next STX.
                if (telegram.Take(telegram.Length - 1).Aggregate((byte)0, (x, b) => (byte)(x ^ b)) != telegram[telegram.Length - 1])
                {
                    continue;
                }
                lock (sync)
                {
                    telegrams.Add(telegram);
                }

                // RawUss replaces the whole reply, special telegrams included, and bypasses both
                // the PKW table and the tunnel state.
                byte[] raw = Call(RawUss, telegram);
                if (raw != null)
                {
                    write(raw);
                    continue;
                }

                byte adr = telegram[2];
                byte[] net = telegram.Skip(3).Take(telegram.Length - 4).ToArray();
                bool close = false;
                // Bit 0x80 of ADR marks a special telegram carrying the RTP tunnel; the reply goes
                // back with the same ADR byte.
                byte[] reply = (adr & 0x80) != 0 ? Special(session, net, ref close) : Normal(net);
                if (close)
                {
                    return false;
                }
                if (reply != null)
                {
                    write(Telegram(adr, reply));
                }
            }
        }

        /// <summary>RTP tunnel: net data [0x17, seq, text]; seq FIRST 0x10, LAST 0x20, MORE 0x40.</summary>
        private byte[] Special(Session session, byte[] net, ref bool close)
        {
            // While IgnoreSpecial is positive, each special telegram is dropped before its
            // sequence byte is read, so the tunnel state stays as it was.
            lock (sync)
            {
                if (ignoreSpecial > 0)
                {
                    ignoreSpecial--;
                    return null;
                }
            }

            int seq = net[1];
            // A MORE request fetches the next queued reply fragment; with none left it answers an
            // empty fragment marked LAST with the request's low four bits.
            if ((seq & 0x40) != 0)
            {
                return session.Pending.Count > 0 ? session.Pending.Dequeue() : new byte[] { 0x17, (byte)(0x20 | (seq & 0x0F)) };
            }
            // FIRST starts a new command and throws away any reply fragments still unfetched from
            // the previous one.
            if ((seq & 0x10) != 0)
            {
                session.Request.Clear();
                session.Pending.Clear();
            }
            session.Request.AddRange(net.Skip(2));
            // Without LAST the text is only gathered, and the acknowledgement carries the sequence
            // number with no flags.
            if ((seq & 0x20) == 0)
            {
                return new byte[] { 0x17, (byte)(seq & 0x0F) };
            }

            // The command is decoded only once LAST arrives; trailing CR and LF are trimmed, so it
            // is recorded as an RTP line would be.
            string command = Cp1252.GetString(session.Request.ToArray()).TrimEnd('\r', '\n');
            session.Request.Clear();
            lock (sync)
            {
                commands.Add(command);
            }
            string text = Call(Rtp, command);
            if (text == Close)
            {
                close = true;
                return null;
            }
            if (text == null)
            {
                return null;
            }

            // Splits the reply into 244-character fragments, at least one: 500 characters give
            // (500 + 243) / 244 = 3 parts of 244, 244 and 12, while an empty reply gives one part
            // with no text. With its two header bytes a fragment has at most 246 net bytes, so LGE
            // stays at 248 or less.
            int parts = Math.Max(1, (text.Length + 243) / 244);
            for (int k = 0; k < parts; k++)
            {
                // The low nibble counts k modulo 16, FIRST marks the first part and LAST the final
                // one: three parts get 0x10, 0x01 and 0x22, a single part 0x30.
                int flags = (k % 16) | (k == 0 ? 0x10 : 0) | (k == parts - 1 ? 0x20 : 0);
                var fragment = new List<byte> { 0x17, (byte)flags };
                fragment.AddRange(Cp1252.GetBytes(text.Substring(k * 244, Math.Min(244, text.Length - k * 244))));
                session.Pending.Enqueue(fragment.ToArray());
            }
            // The first fragment is the answer now; the rest wait in Pending for MORE requests.
            return session.Pending.Dequeue();
        }

        /// <summary>PKW (8 bytes) and PZD; the reply carries the PKW handler's answer and Pzd.</summary>
        private byte[] Normal(byte[] net)
        {
            // PNU takes the low three bits of byte 0 and all of byte 1, so bit 3 of byte 0 is
            // ignored. For example, bytes 0x61 0xF5 give AK 6 and PNU 0x1F5 = 501. IND and PWE are
            // big-endian.
            var task = new Pkw(net[0] >> 4, ((net[0] & 0x07) << 8) | net[1], (net[2] << 8) | net[3],
                (uint)((net[4] << 24) | (net[5] << 16) | (net[6] << 8) | net[7]));
            lock (sync)
            {
                tasks.Add(task);
            }

            // A set PkwHandler replaces the table entirely; if it throws or returns null, the task
            // gets no reply.
            Pkw answer = PkwHandler == null ? Table(task) : Call(PkwHandler, task);
            if (answer == null)
            {
                return null;
            }
            // 8 PKW bytes plus 12 PZD bytes, so the reply telegram is 24 bytes with LGE 22.
            var reply = new byte[20];
            reply[0] = (byte)((answer.Ak << 4) | ((answer.Pnu >> 8) & 0x07));
            reply[1] = (byte)answer.Pnu;
            reply[2] = (byte)(answer.Ind >> 8);
            reply[3] = (byte)answer.Ind;
            for (int i = 0; i < 4; i++)
            {
                reply[4 + i] = (byte)(answer.Pwe >> (24 - 8 * i));
            }
            Array.Copy(Pzd, 0, reply, 8, 12);
            return reply;
        }

        /// <summary>
        /// The parameter table: AK 6 reads (5 with the value, 7 with error 0 for an unknown entry),
        /// AK 7 and 8 write and echo, no task gives AK 0, any other task error 101.
        /// </summary>
        private Pkw Table(Pkw task)
        {
            int key = (task.Pnu << 16) | task.Ind;
            lock (sync)
            {
                uint value;
                switch (task.Ak)
                {
                    case 0:
                        return new Pkw(0, task.Pnu, task.Ind, 0);
                    case 6:
                        return table.TryGetValue(key, out value) ? new Pkw(5, task.Pnu, task.Ind, value) : new Pkw(7, task.Pnu, task.Ind, 0);
                    case 7:
                    case 8:
                        table[key] = task.Pwe;
                        // The echo uses AK 4 for an AK 7 task and AK 5 for AK 8; both store the
                        // full 32-bit PWE unmasked.
                        return new Pkw(task.Ak == 7 ? 4 : 5, task.Pnu, task.Ind, task.Pwe);
                    default:
                        return new Pkw(7, task.Pnu, task.Ind, 101);
                }
            }
        }

        /// <summary>Runs a handler; a handler that throws answers nothing, so a peer thread never dies.</summary>
        private static TOut Call<TIn, TOut>(Func<TIn, TOut> handler, TIn input) where TOut : class
        {
            try
            {
                // A null handler gives null, the same as a handler that chose not to answer.
                return handler == null ? null : handler(input);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Per-connection state: Buffer holds unparsed bytes, Request the tunnel command being
        /// gathered, Pending the reply fragments not yet fetched. Each connection starts empty, so
        /// a reconnect sees no old tunnel state.
        /// </summary>
        protected sealed class Session
        {
            public readonly List<byte> Buffer = new List<byte>();
            public readonly List<byte> Request = new List<byte>();
            public readonly Queue<byte[]> Pending = new Queue<byte[]>();
        }
    }

    /// <summary>The peer on 127.0.0.1 at an ephemeral port; a new client connection may follow a closed one.</summary>
    internal sealed class DevicePeer : PeerBase
    {
        private readonly TcpListener listener;
        /// <summary>
        /// Every accepted socket, kept so Dispose can close them and end their Serve threads.
        /// </summary>
        private readonly List<Socket> clients = new List<Socket>();
        /// <summary>
        /// Accepted connections so far, e.g. 2 once a device has reconnected after its link was
        /// closed.
        /// </summary>
        private int connections;

        private DevicePeer(bool uss, Func<string, string> rtp) : base(uss)
        {
            Rtp = rtp;
            // Port 0 lets the system pick a free port, read back after the listener has started.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            // A background thread, so an undisposed peer does not keep the test process alive.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public ushort Port { get; private set; }

        public int Connections
        {
            get { return Thread.VolatileRead(ref connections); }
        }

        public static DevicePeer ForRtp(Func<string, string> rtp)
        {
            return new DevicePeer(false, rtp);
        }

        public static DevicePeer ForUss(Func<string, string> rtp)
        {
            return new DevicePeer(true, rtp);
        }

        public override void Dispose()
        {
            // Stopping the listener makes the pending AcceptSocket throw, which ends Accept;
            // closing each client ends its blocking Receive in Serve.
            listener.Stop();
            lock (clients)
            {
                foreach (Socket client in clients)
                {
                    client.Close();
                }
            }
        }

        private void Accept()
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return;
                }
                lock (clients)
                {
                    clients.Add(client);
                }
                Interlocked.Increment(ref connections);
                // Each client gets its own thread, and Serve gives it its own Session.
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(Socket client)
        {
            var session = new Session();
            var buffer = new byte[4096];
            try
            {
                int count;
                // Stops when the client closes (Receive returns 0), when Feed asks to close, or on
                // any socket error; the finally closes the socket in every case.
                while ((count = client.Receive(buffer)) > 0 && Feed(session, buffer, count, data => client.Send(data)))
                {
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                client.Close();
            }
        }
    }

    /// <summary>
    /// A peer, a Device on a ConnectionManager link to it, and a fresh cache folder. The RTP
    /// handler is asked after the identity commands that Device.Connect sends are answered.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// Four-field version answered by default; Device.Connect rejects a shorter one, as
        /// DeviceTests shows.
        /// </summary>
        public const string Firmware = "1.4.2.7";
        /// <summary>
        /// The file name Device is expected to give its description cache for this firmware inside
        /// CacheDir.
        /// </summary>
        public const string CacheFile = "1.4.2.7-1709294400.xml";

        /// <summary>
        /// Removed by the Commands property, since every connect sends them.
        /// </summary>
        private static readonly string[] IdentityCommands =
        {
            "DORBETEC.GetFirmwareVersion", "DORBETEC.GetFirmwareBuild", "DORBETEC.PARAM_GetPasswordPNU"
        };

        private Rig(DevicePeer peer, byte? ussAddress)
        {
            Peer = peer;
            // With an address the overload that takes a USS address is used, matching Uss rigs;
            // without one, a plain RTP link.
            Manager = ussAddress.HasValue
                ? ConnectionManager.Instance.GetProtocolManager(ussAddress.Value, "127.0.0.1", peer.Port)
                : ConnectionManager.Instance.GetProtocolManager("127.0.0.1", peer.Port);
            // A GUID-named folder under the temp path, so each rig starts with no cached
            // descriptions.
            CacheDir = Path.Combine(Path.GetTempPath(), "comdll-" + Guid.NewGuid().ToString("N"));
            Device = new Device(Manager) { CacheFilePath = CacheDir, RebootTime = 300 };
        }

        public DevicePeer Peer { get; private set; }
        public IProtocolManager Manager { get; private set; }
        public Device Device { get; private set; }
        public string CacheDir { get; private set; }

        /// <summary>What the peer was sent, without the identity commands.</summary>
        public string[] Commands
        {
            get { return Peer.Commands.Where(c => !IdentityCommands.Contains(c)).ToArray(); }
        }

        public static Rig Rtp(Func<string, string> handler, string firmware = Firmware)
        {
            return new Rig(DevicePeer.ForRtp(Identity(handler, firmware)), null);
        }

        public static Rig Uss(Func<string, string> handler, string firmware = Firmware, byte address = 0)
        {
            return new Rig(DevicePeer.ForUss(Identity(handler, firmware)), address);
        }

        /// <summary>Handler from command/reply pairs.</summary>
        public static Func<string, string> Answers(params string[] pairs)
        {
            var replies = new Dictionary<string, string>();
            // Reads the pairs two at a time, so their count must be even; a command listed twice
            // keeps its last reply.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                replies[pairs[i]] = pairs[i + 1];
            }
            // An unlisted command gives null, which the peer treats as no reply.
            return c => replies.ContainsKey(c) ? replies[c] : null;
        }

        /// <summary>The XML answer of PARAM_GetParameterInfo (not quoted).</summary>
        public static string Info(string name, int dataType, string min = "0", string max = "10", int flags = 0x10, int rwc = 1, int dec = 0, int unit = 0, string text = "", string type = "ok")
        {
            // The text goes in as Base64 of its code page 1252 bytes, and arraysize is fixed at 4.
            // Callers wrap the result in Quote before using it as a reply.
            return "<answer type=\"" + type + "\"><name>" + name + "</name><text>" + Base64(text) + "</text><arraysize>4</arraysize><datatype>"
                + dataType + "</datatype><decimal>" + dec + "</decimal><unit>" + unit + "</unit><min>" + min + "</min><max>" + max
                + "</max><flags>" + flags + "</flags><rwc>" + rwc + "</rwc></answer>";
        }

        /// <summary>Runs the body under the named culture, then gives the thread its own back.</summary>
        public static void InCulture(string name, Action body)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try
            {
                body();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        public static string Quote(string text)
        {
            return "\"" + text + "\"";
        }

        public static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.GetEncoding(1252).GetBytes(text));
        }

        /// <summary>Big-endian bytes of the values, each by its own type, base64 in angle brackets.</summary>
        public static string BigEndian(params object[] values)
        {
            var bytes = new List<byte>();
            foreach (object v in values)
            {
                // Each value is unboxed by its runtime type, and any type not listed is unboxed as
                // double. A byte or sbyte gives one byte.
                byte[] b = v is byte ? new[] { (byte)v } : v is sbyte ? new[] { unchecked((byte)(sbyte)v) }
                    : v is short ? BitConverter.GetBytes((short)v) : v is ushort ? BitConverter.GetBytes((ushort)v)
                    : v is int ? BitConverter.GetBytes((int)v) : v is uint ? BitConverter.GetBytes((uint)v)
                    : v is float ? BitConverter.GetBytes((float)v) : BitConverter.GetBytes((double)v);
                // BitConverter gives bytes in machine order; reversing them gives big-endian on a
                // little-endian machine, e.g. (ushort)300 becomes 01 2C.
                bytes.AddRange(b.Reverse());
            }
            return "<" + Convert.ToBase64String(bytes.ToArray()) + ">";
        }

        public static ParameterValue Value(ushort pnu, DataType type, ushort index = 0, bool osciable = false)
        {
            // Not storable, location SR, every password level; only the osciable flag varies
            // between tests.
            var flags = new ParameterFlags(false, Location.SR, PasswordLevel.All, osciable);
            // Array size 4 and zero boundaries, named P plus the number, e.g. P405.
            return new ParameterValue(new DeviceParameter(pnu, "P" + pnu, string.Empty, 4, type, 0, new ParameterBoundaries(0, 0), MeasurementUnit.None, flags), index);
        }

        public static ParameterList List(params ParameterValue[] values)
        {
            var list = new ParameterList();
            foreach (ParameterValue value in values)
            {
                list.Add(value);
            }
            return list;
        }

        /// <summary>Connects the link only, as a program does before using the protocols directly.</summary>
        public IProtocolManager Open()
        {
            // Connects the link without Device.Connect, so no identity commands are sent.
            Manager.GetConnection().Connect();
            return Manager;
        }

        public Device Connect(bool readParams = false)
        {
            Assert.True(Device.Connect(readParams));
            return Device;
        }

        public void Dispose()
        {
            // Errors from Disconnect are ignored so the peer and the cache folder are still
            // cleaned up.
            try
            {
                Device.Disconnect();
            }
            catch (Exception)
            {
            }
            Peer.Dispose();
            if (Directory.Exists(CacheDir))
            {
                Directory.Delete(CacheDir, true);
            }
        }

        private static Func<string, string> Identity(Func<string, string> handler, string firmware)
        {
            // Identity commands are answered before the test handler is asked, so a handler never
            // sees them; the password PNU is 2.
            return c =>
            {
                switch (c)
                {
                    case "DORBETEC.GetFirmwareVersion":
                        return Quote(firmware);
                    case "DORBETEC.GetFirmwareBuild":
                        return "\"2024-03-01T12:00:00\"";
                    case "DORBETEC.PARAM_GetPasswordPNU":
                        return "2";
                    default:
                        return handler == null ? null : handler(c);
                }
            };
        }
    }
}
