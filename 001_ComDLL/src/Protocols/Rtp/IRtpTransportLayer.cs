/*
 * Sends RTP command strings over a connection, with or without reading a reply.
 */
using ComDLL.Connection;

namespace ComDLL.Protocols.Rtp{
	public interface IRtpTransportLayer {
		string Receive();

		bool Send(string command);

		IConnection GetConnection();

		void SendWithoutReceive(string command);
	}
}
