/*
 * Carries RTP text inside USS telegrams sent through UssProtocol. Send cuts the command into
 * 244-character fragments and prefixes each with a type byte and a sequence byte carrying
 * first/last flags. It sends the fragments one by one, keeping replies to the final fragment and
 * polling for further parts until the device flags its last one. The assembled, trimmed reply is
 * stored in a field that Receive hands out once and then clears, so Send must run before each
 * Receive.
 */
using System;
using System.Text;
using ComDLL.Protocols.Uss;
using System.Threading;
using log4net;
using System.Reflection;
using ComDLL.Connection;

namespace ComDLL.Protocols.Rtp
{
    /// <summary>
    /// Transportní vrstva zprostředkovává komunikaci s pomocí portu USS
    /// </summary>
    public class UssTransportLayer : IRtpTransportLayer
    {
        private readonly static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Konstanty pro transportní protokol USS
        /// </summary>
        private static byte TYP = 0x17, FIRST = 0x10, LAST = 0x20, MORE = 0x40;
        
        /// <summary>
        /// USS adresa zařízení
        /// </summary>
        public byte UssAddress { get; private set; }

        /// <summary>
        /// Objekt reprezentující tělo USS protokolu
        /// </summary>
        private UssProtocol connection;
        
        /// <summary>
        /// Odpověď periferie na RTP příkaz
        /// </summary>
        private string rtpResponse = string.Empty;

        /// <summary>
        /// Konstruktor pro transportní vrstvu USS
        /// </summary>
        /// <param name="connection">Spojení UssProtocol, pomocí kterého jsou data přenášena</param>
        /// <param name="ussAddress">USS adresa periferie</param>
        public UssTransportLayer(UssProtocol connection, byte ussAddress)
        {
            this.connection = connection;
            this.UssAddress = ussAddress;
        }

        /// <summary>
        /// Exposes the connection under the USS protocol, which RtpProtocol locks on and checks for
        /// connectivity.
        /// </summary>
        public IConnection GetConnection() { return connection.Connection; }

        /// <summary>
        /// Vrátí uloženou odpověď zařízení a vyprázdní buffer
        /// </summary>
        /// <returns>Odpověď zařízení</returns>
        public string Receive()
        {
            string rtpResponse = this.rtpResponse;
            // Cleared to null after reading, so a second Receive without a new Send returns null,
            // which RtpProtocol.SendCommand reports as no response.
            this.rtpResponse = null;
            return rtpResponse;
        }

        /// <summary>
        /// Slouží pro odeslání příkazu zařízení
        /// Metoda rozdělí příkaz na části, odešle je do zařízení a uloží odpověď
        /// </summary>
        /// <param name="command">Příkaz, který se odesílá zařízení</param>
        /// <returns>True, pokud byl příkaz odeslán; jinak false</returns>
        public bool Send(string command)
        {
            if (Log.IsDebugEnabled) {
                Log.Debug("Sending RTP command: " + command);
            }
            

            // Reset at the start, so a failed Send leaves an empty string, not the previous reply,
            // for Receive.
            this.rtpResponse = String.Empty;
            string received = String.Empty;

            // Ceiling of length/244: a 500-character command gives 2 + 1 = 3 fragments of 244, 244
            // and 12 characters. An empty command gives 0 fragments, sends nothing and stores an
            // empty reply.
            int parts = (command.Length / 244) + ((command.Length % 244) > 0 ? 1 : 0);
            bool last = parts == 1;
            
            for (byte i = 0; i < parts; i++)
            {
                int index = i * 244;
                int part_length = (i == parts - 1) ? command.Length - index : 244;

                string data_part = command.Substring(index, part_length);
                string send_string = data_part.Insert(0, ((char)TYP).ToString());

                // The low nibble holds the fragment number mod 16, with FIRST (0x10) added on the
                // first fragment and LAST (0x20) on the last. For 3 fragments the bytes are 0x10,
                // 0x01, 0x22, and a single fragment gets 0x30.
                byte sequence = (byte)(i % 16);
                
                if (i == 0)
                {
                    sequence |= FIRST;
                }

                if (i == parts - 1)
                {
                    sequence |= LAST;
                    last = true;
                }
                    

                // The telegram payload is laid out as the type byte, the sequence byte, then the
                // text.
                send_string = send_string.Insert(1, ((char)sequence).ToString());

                bool process = true;
                // Each fragment gets its own 10 retries, and only missing replies use them up.
                int counter = RtpProtocol.MaxRetries;
                while (process && counter > 0)
                {
                    byte[] data_to_send = Encoding.GetEncoding(1252).GetBytes(send_string);
                    UssTelegram telegram = new UssTelegram(this.UssAddress, data_to_send);
                    telegram.SpecialFlags = UssAddressFlags.Special;
                    UssTelegram reply = connection.SendTaskAndReceiveReply(telegram, true, false);
                    if (reply != null)
                    {
                        byte[] data = reply.NetDataBytes;
                        // Every reply must start with the type byte; otherwise a FormatException
                        // ends Send.
                        if (data == null || data.Length == 0 || data[0] != TYP)
                        {
                            Log.Debug("UssSend: Bad format");
                            Log.Error("Bad format for USSTL reply.");
                            throw new FormatException("Invalid reply");
                        }

                        byte flags = data[1];
                        
                        // A reply flagged FIRST starts the collected text over.
                        if ((flags & FIRST) == FIRST)
                        {
                            received = string.Empty;
                        }
                            

                        // Only replies to the final fragment are kept, without their two header
                        // bytes; replies to earlier fragments only confirm receipt.
                        if (last && data.Length > 2)
                            received += Encoding.GetEncoding(1252).GetString(data, 2, data.Length - 2);

                        // Earlier fragments move on after one reply, while the final fragment
                        // keeps polling until a reply carries LAST.
                        if ((flags & LAST) == LAST || !last)
                        {
                            process = false;
                        }
                        else
                        {
                            // The next poll's sequence is the reply's low nibble plus one,
                            // wrapping from 15 to 0, with MORE (0x40) set: reply flags 0x03 give
                            // 0x44. The poll carries only the two header bytes.
                            byte sq = (byte)(flags & 0x0F);
                            sq++;
                            if (sq == 16)
                                sq = 0;
                            sq |= MORE;

                            send_string = ((char)TYP).ToString() + ((char)sq).ToString();

                            // Pauses 25 ms before each poll.
                            Thread.Sleep(25);
                        }
                    }
                    else
                    {
                        counter--;
                        Log.WarnFormat("USSTL(\"{0}\"): No response to fragment {1}. Retrying...", command.Trim('\r', '\n'), i);
                    }
                }

                // A counter of 0 means 10 missing replies for this fragment. Returning false makes
                // RtpProtocol.SendCommand raise RtpException.
                if (counter == 0)
                {
                    Log.WarnFormat("USSTL(\"{0}\"): Send aborted.", command);
                    return false;
                }
            }

            // Trim removes surrounding whitespace, including any CR LF.
            AddResponse(received.Trim());
            return true;
            
        }

        public void SendWithoutReceive(string command)
        {
            // Sends the whole command as one telegram flagged FIRST and LAST (0x30), without
            // splitting, and ignores the reply.
            string send_string = command.Insert(0, ((char)TYP).ToString());


            byte sequence = 0x00;

                
                sequence |= FIRST;

                
                sequence |= LAST;
                
                    

            send_string = send_string.Insert(1, ((char)sequence).ToString());

            byte[] data_to_send = Encoding.GetEncoding(1252).GetBytes(send_string);
            UssTelegram telegram = new UssTelegram(this.UssAddress, data_to_send);
            telegram.SpecialFlags = UssAddressFlags.Special;
            connection.SendTaskAndReceiveReply(telegram, true, false);
        }

        /// <summary>
        /// Uloží odpověď do bufferu
        /// </summary>
        /// <param name="response"></param>
        private void AddResponse(string response)
        {
            this.rtpResponse = response;
        }

    }
}
