/*
 * Carries RTP text over an IConnection. Send encodes the command as Windows-1252 bytes and retries
 * the write. Receive polls the connection, appending decoded chunks until the text ends with the
 * end marker that matches its opening marker. The first three received characters select the
 * transmission type through DetectTransmissionType and the TransmissionData tables. GetResponseEnd
 * extracts the tail that is compared against that type's end marker. Receive returns null after
 * too many empty reads, which RtpProtocol.SendCommand reports as no response.
 */
using System;
using System.Linq;
using System.Text;
using ComDLL.Connection;
using log4net;
using System.Reflection;

namespace ComDLL.Protocols.Rtp
{
    /// <summary>
    /// Transportní vrstva, která zprostředkovává komunikaci s pomocí TCP spojení
    /// </summary>
    public class SocketTransportLayer : IRtpTransportLayer
    {
        private readonly static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        private IConnection connection;

        public SocketTransportLayer(IConnection connection)
        {
            this.connection = connection;
        }

        public IConnection GetConnection() { return connection; }

        /// <summary>
        /// Přijme odpověď zařízení
        /// </summary>
        /// <returns>
        /// Odpověď zařízení, nebo null při vypršení časového limitu
        /// </returns>
        public string Receive()
        {
            const int timeout = 10;
            
            int timer;
            bool retry;
            bool finished = false;
            byte[] buffer = new byte[256];
            int bytesRead = -1;
            StringBuilder result = new StringBuilder();
            StringBuilder resultData = new StringBuilder();
            
            // The timer is set once and never reset when data arrives, so the budget of 10 empty
            // reads covers the whole reply; the eleventh empty read returns null.
            timer = timeout;

            bool headReceived = false;
            TransmissionType transType = TransmissionType.Simple;
            do
            {
                retry = false;
                bytesRead = connection.Receive(buffer, 0, 0);

                // Both -1 and 0 count as an empty read.
                if (bytesRead != -1 && bytesRead != 0)
                {
                    byte[] bufferTemp = new byte[bytesRead];

                    System.Buffer.BlockCopy(buffer, 0, bufferTemp, 0, bytesRead);
                    // Code page 1252 maps each byte to exactly one char, so char positions in
                    // result match byte positions.
                    string frameData = Encoding.GetEncoding(1252).GetString(bufferTemp);

                    result.Append(frameData);

                    // The type is fixed once, from the first three characters of the whole reply,
                    // even if they arrive across several reads.
                    if (result.Length >= 3 && !headReceived)
                    {
                        string transHead = string.Format("{0}{1}{2}", result[0], result[1], result[2]);

                        transType = DetectTransmissionType(transHead);
                        headReceived = true;
                    }
                }
                else
                {
                    if (timer > 0)
                    {
                        timer--;
                        retry = true;
                    }
                    else
                    {
                        Log.Warn("RTPTL timeout");
                        return null;
                    }
                }

                string end = GetResponseEnd(result, transType);
                // Example: a reply opening with "\r\n{" is CompoundDefault and keeps reading until
                // it ends with "}\r\n", while a Simple reply ends at the first chunk that leaves
                // "\r\n" last.
                if (string.Compare(end, TransmissionData.EndMarker[transType]) == 0) {
                    finished = true;
                }

            } while (retry || !finished);

            // Only a reply that ends with its end marker gets here; after the tenth empty read the
            // loop has already returned null.
            return result.ToString();
        }

        public bool Send(string command)
        {
            byte[] bytes = Encoding.GetEncoding(1252).GetBytes(command);

            bool isSent;
            int tries = 0;
            do
            {
                // Up to 10 attempts are made, and the result of the last one is returned.
                isSent = connection.Send(bytes, 0 , bytes.Length);
                tries++;
            } while (!isSent && tries < 10);

            return isSent;
        }

        public void SendWithoutReceive(string command)
        {
            // The result of Send is discarded, and no reply is read.
            Send(command);
        }

        /// <summary>
        /// Tries the 3-character head first, then its first 2 characters, which can only match the
        /// Simple marker "\r\n". A head that matches neither is read as Simple.
        /// </summary>
        private TransmissionType DetectTransmissionType(string head)
        {

            TransmissionType type = TransmissionType.Simple;
            if (TransmissionData.BeginMarker.Values.Contains(head)) {
                type = TransmissionData.BeginMarker.First(x => x.Value == head).Key;
            }
            else if (head.Length > 2) {
                // Recurses once on the 2-char head.
                type = DetectTransmissionType(head.Substring(0, 2));
            }

            return type;
        }

        private static string GetResponseEnd(StringBuilder result, TransmissionType transmissionType) {
            string end = null;
            // The Simple end marker is 2 characters long, and the compound markers are 3.
            int endLength = (transmissionType == TransmissionType.Simple) ? 2 : 3;
            if (result.Length < endLength)
            {
                // A null end never equals a marker, so Receive keeps reading.
                return end;
            }

            if (transmissionType == TransmissionType.Simple)
            {
                end = string.Format("{0}{1}", result[result.Length - 2], result[result.Length - 1]);
            }
            else {
                end = string.Format("{0}{1}{2}", result[result.Length - 3], result[result.Length - 2], result[result.Length - 1]);
            }
            
            return end;
        }
    }
}
