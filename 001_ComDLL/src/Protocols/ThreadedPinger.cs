using System;
using System.ComponentModel;
using System.Threading;
using System.Globalization;
namespace ComDLL.Protocols
{
    internal static class RealtimeMonitoring
    {
        /// <summary>
        /// Set elsewhere when any reply arrives. The pinger clears it each cycle, and if it is
        /// still true after the wait, no explicit ping is needed.
        /// </summary>
        internal static bool ResponseReceived { get; set; }
    }
    public class ThreadedPinger
    {
        /// <summary>
        /// Returns true when the device answered. An exception from it ends the monitoring loop.
        /// </summary>
        public delegate Boolean Ping();

        private BackgroundWorker pingWorker;
        private Ping pingHandler;
        private bool connectionStatus;

        public event Action DisconnectDetected;
        public event Action ConnectDetected;

        public ThreadedPinger(Ping handler)
        {
            pingHandler = handler;
            pingWorker = new BackgroundWorker();
            pingWorker.DoWork += pingWorker_DoWork;
            pingWorker.WorkerSupportsCancellation = true;
        }

        public bool ConnectionStatus
        {
            get { return connectionStatus; }
            private set
            {
                // Events fire only on a real transition, never for a repeated value.
                if (value != connectionStatus)
                {
                    bool oldStatus = connectionStatus;
                    connectionStatus = value;

                    ConnectionStatusChanged(oldStatus, connectionStatus);
                }
            }

        }
        /// <summary>
        /// Runs on a pool thread that has the caller's culture, so formatting inside the handlers
        /// matches the caller. It throws if the worker is already running.
        /// </summary>
        public void StartPinging(CultureInfo culture)
        {
            pingWorker.RunWorkerAsync(culture);
        }
        public void StopPinging()
        {
            if (pingWorker != null)
            {
                pingWorker.CancelAsync();
            }
        }

        protected void OnConnectDetected()
        {
            if (ConnectDetected != null)
            {
                ConnectDetected();
            }
        }
        protected void OnDisconnectDetected()
        {
            if (DisconnectDetected != null)
            {
                DisconnectDetected();
            }
        }
        private void pingWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Worker threads do not inherit the culture of the starting thread.
            Thread.CurrentThread.CurrentCulture = (CultureInfo)e.Argument;

            while (true)
            {
                if (pingWorker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }

                // The lock covers only this write. The read below is done without the lock.
                lock (typeof(RealtimeMonitoring))
                {
                    RealtimeMonitoring.ResponseReceived = false;
                }

                // A three-second window in which normal traffic can prove the link is alive.
                // Cancellation is therefore noticed up to three seconds late.
                Thread.Sleep(3000);
                if (pingWorker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }

                if (RealtimeMonitoring.ResponseReceived == false)
                {
                    try
                    {
                        // Status events are raised on the worker thread, not on the caller's
                        // thread.
                        ConnectionStatus = pingHandler();
                    }
                    catch
                    {
                        ConnectionStatus = false;
                        // After a ping exception, monitoring stops for good until StartPinging is
                        // called again.
                        break;
                    }
                }
                else
                {
                    ConnectionStatus = true;
                }
            }
        }

        private void ConnectionStatusChanged(bool oldValue, bool newValue)
        {
            if (oldValue == false && newValue == true)
            {
                OnConnectDetected();
            }
            else if (oldValue == true && newValue == false)
            {
                OnDisconnectDetected();
            }
        }
    }
}
