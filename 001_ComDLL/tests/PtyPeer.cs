/*
 * Acts as the serial device for tests by opening a Unix pseudo-terminal, putting its slave side
 * into raw mode and answering on the master side from a background thread. The constructor creates
 * the master, unlocks it, resolves the slave path and starts the reader. The reader polls the
 * master, passes each chunk to the base class's Feed with a Session and the Write callback, and
 * Write sends the replies back. Dispose stops the thread before closing both descriptors.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ComDLL.Tests
{
    /// <summary>
    /// USS peer on the master side of a pseudo-terminal; ComConnection opens the slave at Path.
    /// A slave descriptor stays open here, so the master keeps working while the port is closed.
    /// </summary>
    internal sealed class PtyPeer : PeerBase
    {
        private const int ReadWriteNoControllingTerminal = 0x102;
        private const short PollIn = 1;

        private readonly int master;
        private readonly int slave;
        private readonly Thread reader;
        /// <summary>
        /// Volatile because the reader thread checks it while Dispose sets it from another thread.
        /// </summary>
        private volatile bool stopped;

        public PtyPeer() : base(true)
        {
            // The calls must run in this order: open the master, grant and unlock the slave, then
            // read its name. The slave cannot be opened before unlockpt succeeds.
            master = posix_openpt(ReadWriteNoControllingTerminal);
            var name = new byte[128];
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0 || ptsname_r(master, name, (IntPtr)name.Length) != 0)
            {
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            // ptsname_r writes a NUL-terminated name, so the path is the bytes before the first
            // zero.
            Path = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

            slave = open(Path, ReadWriteNoControllingTerminal);
            // The termios structure is handled as an opaque byte buffer that is only passed
            // between libc calls, so no managed layout is needed.
            var termios = new byte[256];
            if (slave < 0 || tcgetattr(slave, termios) != 0)
            {
                throw new IOException("Cannot open " + Path);
            }
            // Raw mode stops the line discipline from echoing, translating or buffering bytes, so
            // binary frames pass through unchanged.
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            // A background thread does not keep the test process alive if Dispose is never called.
            reader = new Thread(Run) { IsBackground = true };
            reader.Start();
        }

        /// <summary>The slave device, e.g. /dev/pts/3.</summary>
        public string Path { get; private set; }

        /// <summary>
        /// Safe to call twice. The reader sees stopped within one poll timeout, and it is joined
        /// before the descriptors are closed so it never reads a closed descriptor.
        /// </summary>
        public override void Dispose()
        {
            if (stopped)
            {
                return;
            }
            stopped = true;
            reader.Join(2000);
            close(slave);
            close(master);
        }

        private void Run()
        {
            var session = new Session();
            var buffer = new byte[4096];
            var fds = new[] { new PollFd { Fd = master, Events = PollIn } };
            while (!stopped)
            {
                // The 100 ms timeout makes the loop check stopped regularly even when no data
                // arrives.
                if (poll(fds, 1, 100) <= 0)
                {
                    continue;
                }
                int count = (int)read(master, buffer, (IntPtr)buffer.Length);
                if (count > 0)
                {
                    Feed(session, buffer, count, Write);
                }
                else
                {
                    // poll can keep reporting the master as readable while read returns nothing or
                    // fails, and the pause stops the loop from spinning.
                    Thread.Sleep(20);
                }
            }
        }

        private void Write(byte[] data)
        {
            // write may accept fewer bytes than asked, so the loop resends the rest. For example,
            // 10 bytes with 6 written sends the last 4 next. An error or zero result drops the
            // remaining bytes.
            int done = 0;
            while (done < data.Length)
            {
                var rest = new byte[data.Length - done];
                Array.Copy(data, done, rest, 0, rest.Length);
                int written = (int)write(master, rest, (IntPtr)rest.Length);
                if (written <= 0)
                {
                    return;
                }
                done += written;
            }
        }

        /// <summary>
        /// Mirrors struct pollfd: int fd, then short events and short revents.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        /// <summary>
        /// Only this import records errno, which is what the constructor's exception reports.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern int ptsname_r(int fd, [Out] byte[] buffer, IntPtr length);

        [DllImport("libc")]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern int close(int fd);

        /// <summary>
        /// The ssize_t results map to IntPtr so the width matches the platform.
        /// </summary>
        [DllImport("libc")]
        private static extern IntPtr read(int fd, [Out] byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);

        [DllImport("libc")]
        private static extern int tcgetattr(int fd, [Out] byte[] termios);

        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int actions, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw([In, Out] byte[] termios);
    }
}
