/*
 * Contract for a byte link to a device: connect and disconnect, send and receive raw byte ranges
 * with caller buffers, and get or set timeouts.
 */
using ComDLL.ConnectionSettings;

namespace ComDLL.Connection 
{
    public interface IConnection
    {
        void Connect();

        void Disconnect();

        int Receive(byte[] buffer, int index, int maxRetries = 0);

        bool Send(byte[] data, int offset, int count);

        string GetName();

        void SetReceiveTimeout(int timeout);

        void SetSendTimeout(int timeout);

        int GetReceiveTimeout();

        int GetSendTimeout();

        bool Connected { get; }
    }
}
