using System;
using System.Threading;

namespace Quadania.Client.Infrastructure.Services
{
    public interface ISubscriberService
    {
        /// <summary>
        /// Listens on the user's channel and hands each message to its command handler. Blocks
        /// until the token is cancelled.
        /// </summary>
        void SubscribeUser(Guid computerId, string username, CancellationToken cancellationToken);
    }
}
