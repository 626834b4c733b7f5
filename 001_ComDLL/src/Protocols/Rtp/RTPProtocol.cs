using System;
using System.Linq;
using System.Globalization;
using System.Threading;
using log4net;
using System.Reflection;
using System.Text.RegularExpressions;
using ComDLL.Connection;
using System.Linq.Expressions;

namespace ComDLL.Protocols.Rtp
{
    /// <summary>
    /// Represents the RTP protocol for communication with the device
    /// </summary>
    public class RtpProtocol
    {
        private readonly static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const int MaxRetries = 10;

        /// <summary>
        /// Transport that carries every command; its GetConnection result is also the lock object
        /// in SendCommand.
        /// </summary>
        private IRtpTransportLayer connection;
        /// <summary>
        /// Null until StartPinging runs, so the Register/Unregister handler methods throw
        /// NullReferenceException before that.
        /// </summary>
        internal ThreadedPinger pinger;

        /// <summary>
        /// Written by the worker thread in TimedCall and read after Join; the outer lock on mutex
        /// keeps two calls from overwriting each other's result.
        /// </summary>
        private string timedCallResponse = null;
        private Exception timedCallException = null;

        /// <summary>
        /// Serializes SendRtpCommand so only one worker thread uses the shared response and
        /// exception fields at a time.
        /// </summary>
        private object mutex;

        public event CommandSentEventHandler CommandSent;
        public event CommandReceivedEventHandler CommandReceived;
        public event TimeOutEventHandler TimeOut;

        public delegate void CommandSentEventHandler(object sender, RtpArgs e);

        public delegate void CommandReceivedEventHandler(object sender, RtpArgs e);

        public delegate void TimeOutEventHandler(object sender, EventArgs e);

        public RtpProtocol(IRtpTransportLayer connection)
        {
            this.mutex = new object();
            this.connection = connection;
        }

        /// <summary>
        /// Odebere funkci, která se má zavolat při detekci připojení zařízení
        /// </summary>
        /// <param name="handler">Funkce, která se odebere</param>
        public void UnregisterConnectDetectedHandler(System.Action handler)
        {
            pinger.ConnectDetected -= handler;
        }

        /// <summary>
        /// Přidá funkci, která se má zavolat při detekci připojení zařízení
        /// </summary>
        /// <param name="handler">Funkce, která se přidá</param>
        public void RegisterConnectDetectedHandler(System.Action handler)
        {
            pinger.ConnectDetected += handler;
        }

        /// <summary>
        /// Odebere funkci, která se má zavolat při detekci odpojení zařízení
        /// </summary>
        /// <param name="handler">Funkce, která se odebere</param>
        public void UnregisterDisconnectDetectedHandler(System.Action handler)
        {
            pinger.DisconnectDetected -= handler;
        }

        /// <summary>
        /// Přidá funkci, která se má zavolat při detekci odpojení zařízení
        /// </summary>
        /// <param name="handler">Funkce, která se přidá</param>
        public void RegisterDisconnectDetectedHandler(System.Action handler)
        {
            pinger.DisconnectDetected += handler;
        }

        /// <summary>
        /// Odešle RTP command do zařízení
        /// </summary>
        /// <param name="command">Příkaz k vykonání</param>
        /// <param name="timeout">Časový limit v milisekundách</param>
        /// <returns>Odpověď zařízení</returns>
        /// <exception cref="RtpException">Výjimku házíme v případě neúspěšného odeslání</exception>
        /// <exception cref="RtpNoResponseException">Výjimku házíme v případě, že nepřišla odpověď od zařízení</exception>
        public string SendRtpCommand(string command, int timeout)
        {
            // The ping thread also calls SendRtpCommand, so this lock keeps its commands from
            // interleaving with user commands on the link.
            lock (mutex)
            {
                var conn = connection.GetConnection();
                if (conn is ComConnection)
                {
                    // On a serial link the master mutex is held for the whole exchange; every exit
                    // path below must release it, both on timeout and on success.
                    Monitor.Enter((conn as ComConnection).MasterMutex);
                }


                bool success;
                // The send runs on its own thread so a blocking Receive can be cut off after
                // timeout milliseconds instead of blocking the caller.
                Thread thread = new Thread(TimedCall);
                thread.Start(command);
                success = thread.Join(timeout);
                if (!success)
                {
                    try
                    {
                        // Thread.Abort raises ThreadAbortException in the worker, which unwinds
                        // its lock on the connection object.
                        thread.Abort();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex.Message, ex);
                    }
                    finally
                    {
                        // Released in finally so the mutex is freed even if Abort throws.
                        if (conn is ComConnection)
                        {
                            Monitor.Exit((conn as ComConnection).MasterMutex);
                        }
                    }
                    // The timeout surfaces as TimeoutException, unlike a missing reply inside the
                    // transport, which surfaces as RtpNoResponseException.
                    throw new TimeoutException(string.Format("SendRtpCommand timed out for {0}", command));
                }

                if (conn is ComConnection)
                {
                    Monitor.Exit((conn as ComConnection).MasterMutex);
                }
                

                // Exceptions from the worker thread are stored there and rethrown here on the
                // calling thread; rethrowing this way replaces the worker's stack trace.
                if (timedCallException != null)
                {
                    throw timedCallException;
                }

                return timedCallResponse;
            }
        }

        public string SendRtpCommand(string command) {
            // Default limit of 60000 ms, i.e. one minute.
            return SendRtpCommand(command, 60000);
        }

        /// <summary>
        /// With no parameters the name is sent as given, so a literal "{" in it is not treated as a
        /// format placeholder.
        /// </summary>
        public T CallSpecialFunction<T>(string functionName, params object[] parameters)
        {
            
            String command = null;


            if (parameters.Count() == 0)
            {
                command = functionName;
            }
            else {
                command = string.Format(functionName, parameters);
            }

            var response = this.SendRtpCommand(command);

            // Only one leading and one trailing quote are stripped, so "\"12\"" becomes 12 before
            // the type conversion.
            response = new Regex("^\"").Replace(response, string.Empty);
            response = new Regex("\"$").Replace(response, string.Empty);

            // The device sends decimal points, so the reply is converted with the invariant
            // culture whatever the thread culture is.
            return (T)Convert.ChangeType(response, typeof(T), CultureInfo.InvariantCulture);
        }

        public object[] CallSpecialFunctionArray(string specialFunction, Type[] responseCompoundTypes, params object[] specialFunctionParameters)
        {
            string responseString = this.CallSpecialFunction<string>(specialFunction, specialFunctionParameters);
            SpecialFunctionResponseParser parser = new SpecialFunctionResponseParser(responseString, responseCompoundTypes);

            return parser.Parse();
        }

        /// <summary>
        /// Thread entry point; the fields are reset first so a result from an earlier call is never
        /// returned.
        /// </summary>
        private void TimedCall(object parameter)
        {
            timedCallResponse = null;
            timedCallException = null;
            try
            {
                timedCallResponse = SendCommand((string)parameter);
            }
            catch (Exception e)
            {
                timedCallException = e;
            }
        }
        

        private string SendCommand(string command)
        {
            string rtpResponse = null;

            
            // Locks the connection object itself so other code that locks the same object cannot
            // write to the link in the middle of this exchange.
            lock (connection.GetConnection())
            {

                // The device expects each command to end with a newline; one is appended only when
                // missing.
                if (!command.EndsWith("\n")) {
                    command += "\n";
                }

                if (connection.Send(command))
                {
                    OnCommandSent(new RtpArgs(command));
                    if (Log.IsDebugEnabled) {
                        ComDLL.Util.LogUtils.Log(Log, "debug", "RTP command sent: " + command, "RtpSend");
                    }
                    rtpResponse = connection.Receive();
                    if (rtpResponse != null)
                    {
                        // Remove start of transmission.
                        rtpResponse = new Regex("^\r\n").Replace(rtpResponse, string.Empty);
                        // Remove end of transmission.
                        rtpResponse = new Regex("\r\n$").Replace(rtpResponse, string.Empty);
                        // A received reply counts as proof the link is alive for realtime
                        // monitoring.
                        RealtimeMonitoring.ResponseReceived = true;
                        OnCommandReceived(new RtpArgs(rtpResponse));
                        ComDLL.Util.LogUtils.Log(Log, "debug", rtpResponse, "RtpSend[response]");
                    }
                    else
                    {
                        OnTimeout(new EventArgs());
                        Log.Warn("Timeout receiving RTP response.");
                        Log.Warn("SendRtpCommand: Timeout");
                        throw new RtpNoResponseException("Timeout receiving RTP response.", command);
                    }
                }
                else
                {
                    Log.Error("RTP: command sending failed");
                    throw new RtpException("Command sending failed", command);
                }

                // Device errors come back as normal text, optionally quoted, and are turned into
                // RtpException here, inside the lock.
                if (rtpResponse.StartsWith("ERROR:") || rtpResponse.StartsWith("\"ERROR:"))
                {
                    throw new RtpException(rtpResponse, command);
                }
            }
            return rtpResponse;
        }

        /// <summary>
        /// Fire-and-forget: no reply is read and no error check is done, and the call does not take
        /// mutex.
        /// </summary>
        public void SendRtpWithoutReceive(string command)
        {

            if (!command.EndsWith("\n"))
            {
                command += "\n";
            }

            connection.SendWithoutReceive(command);
            OnCommandSent(new RtpArgs(command));
        }

        /// <summary>
        /// Spustí vlákno, které kontroluje připojení periferie
        /// </summary>
        internal void StartPinging(CultureInfo culture)
        {
            // Ping is passed as the check callback; a new pinger replaces any earlier one without
            // stopping it.
            this.pinger = new ThreadedPinger(Ping);
            this.pinger.StartPinging(culture);
        }

        /// <summary>
        /// Ukončí vlákno, které kontroluje připojení periferie
        /// </summary>
        internal void StopPinging()
        {
            if (this.pinger != null)
            {
                this.pinger.StopPinging();
            }
        }

        /// <summary>
        /// Obsluha události CommandSent
        /// </summary>
        /// <param name="e">Argumenty události</param>
        protected virtual void OnCommandSent(RtpArgs e)
        {
            if (CommandSent != null)
            {
                CommandSent(this, e);
            }
        }

        /// <summary>
        /// Obsluha události CommandReceived
        /// </summary>
        /// <param name="e">Argumenty události</param>
        protected virtual void OnCommandReceived(RtpArgs e)
        {
            if (CommandReceived != null)
            {
                CommandReceived(this, e);
            }
        }

        /// <summary>
        /// Obsluha události TimeOut
        /// </summary>
        /// <param name="e">Argumenty události</param>
        protected virtual void OnTimeout(EventArgs e)
        {
            if (TimeOut != null)
            {
                TimeOut(this, e);
            }
        }

        /// <summary>
        /// Slouží k testování perifetie
        /// </summary>
        /// <returns>
        /// Pokud perifetie není připojena, metoda vrací hodnotu false
        /// Pokud perifetie je připojena, metoda vrací hodnotu true
        /// </returns>
        private bool Ping()
        {

            if (connection.GetConnection().Connected)
            {
                // Any reply counts as connected; a failure shows up as an exception from
                // SendRtpCommand, not as false.
                return (SendRtpCommand("DORBETEC.GetFirmwareVersion") != null);
            }
            else {
                return false;
            }
        }
    }
}
