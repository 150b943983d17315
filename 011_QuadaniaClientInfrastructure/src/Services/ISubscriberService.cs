using System;
using System.Threading;
using Quadania.Client.Infrastructure.Events;

namespace Quadania.Client.Infrastructure.Services
{
    public interface ISubscriberService
    {
        /// <summary>
        /// Raised for every message received, after its command handler has run.
        /// </summary>
        event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Listens on the user's channel and hands each message to its command handler. Blocks
        /// until the token is cancelled.
        /// </summary>
        void SubscribeUser(Guid computerId, string username, CancellationToken cancellationToken);
    }
}
