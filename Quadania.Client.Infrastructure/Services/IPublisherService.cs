using System;

namespace Quadania.Client.Infrastructure.Services
{
    public interface IPublisherService
    {
        /// <summary>
        /// Sends the message to the subscriber of the user's channel. Throws when no subscriber
        /// takes it within a few seconds.
        /// </summary>
        void PublishUser(Guid computerId, string username, string message);
    }
}
