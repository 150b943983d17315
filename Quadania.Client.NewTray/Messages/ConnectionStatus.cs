/*
 * Message reporting whether the server could be reached; Offline and Online each build a new
 * instance, so receivers should compare IsConnected rather than references.
 */
using Quadania.Client.NewTray.ViewModel;

namespace Quadania.Client.NewTray.Messages
{
    public sealed class ConnectionStatus
    {
        private ConnectionStatus(bool isConnected)
        {
            IsConnected = isConnected;
        }


        public bool IsConnected { get; }

        public static ConnectionStatus Offline
        {
            get { return new ConnectionStatus(false); }
        }

        public static ConnectionStatus Online
        {
            get { return new ConnectionStatus(true); }
        }
    }
}
