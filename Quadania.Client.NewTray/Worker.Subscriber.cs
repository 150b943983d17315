using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quadania.Client.NewTray
{
    public partial class Worker
    {
        /// <summary>
        /// Listens on this user's channel for the messages the service publishes (such as starting
        /// a remote support session), each run by its command handler, on a background task until
        /// Stop cancels the token. Must run after ComputerId and Username are set.
        /// </summary>
        private void SetupSubscriberTask()
        {
            var token = _tokenSource.Token;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    _subscriberService.SubscribeUser(_computerId, _username, token);
                }
                catch (Exception e)
                {
                    logger.Error(e, "Subscriber for user {0} stopped", _username);
                }
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }
}
