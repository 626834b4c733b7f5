using System;
namespace ComDLL.Protocols
{
    public class ConnectionChangedEventArgs : EventArgs
    {
        public bool Connected { get; private set; }
        /// <summary>
        /// The status before the change, so a handler can tell a connect from a disconnect.
        /// </summary>
        public bool ConnectedOld { get; private set; }
        public ConnectionChangedEventArgs(bool connected, bool connectedOld)
        {
            Connected = connected;
            ConnectedOld = connectedOld;
        }
    }
}
