using System;
using System.IO;
using System.IO.Pipes;
using Ninject.Extensions.Logging;

namespace Quadania.Client.Infrastructure.Services
{
    /// <summary>
    /// Publishes a message to the tray of one user through that user's named pipe on this
    /// computer.
    /// </summary>
    public class PublisherService : IPublisherService
    {
        /// <summary>
        /// Milliseconds; with no tray listening, Connect throws TimeoutException after five seconds
        /// and PublishUser passes it on.
        /// </summary>
        private const int ConnectTimeout = 5000;
        private readonly ILogger _logger;

        public PublisherService(ILogger logger)
        {
            _logger = logger;
        }

        public void PublishUser(Guid computerId, string username, string message)
        {
            var channel = Channels.User(computerId, username);
            _logger.Debug("PublishUser() Channel: {0} Message: {1}", channel, message);
            using (var pipe = new NamedPipeClientStream(".", channel, PipeDirection.Out))
            {
                pipe.Connect(ConnectTimeout);
                // Disposing the writer flushes the line and closes the pipe; the subscriber reads
                // one line per connection, so send one message per call.
                using (var writer = new StreamWriter(pipe))
                {
                    writer.WriteLine(message);
                }
            }
        }
    }
}
