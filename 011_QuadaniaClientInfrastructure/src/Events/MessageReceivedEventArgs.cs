using System;

namespace Quadania.Client.Infrastructure.Events
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(Guid computerId, string username, string message)
        {
            ComputerId = computerId;
            Username = username;
            Message = message;
        }

        public Guid ComputerId { get; }
        public string Username { get; }
        public string Message { get; }
    }
}
