using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Ninject.Extensions.Logging;
using Quadania.Client.Infrastructure.CommandHandlers;
using Quadania.Client.Infrastructure.Commands;

namespace Quadania.Client.Infrastructure.Services
{
    /// <summary>
    /// Receives the messages the manager publishes for one user (the tray's side of the user
    /// channel) and runs the command each one stands for.
    /// </summary>
    public class SubscriberService : ISubscriberService
    {
        private readonly ICommandHandler<StartUltraVncCommand> _startUltraVncHandler;
        private readonly ILogger _logger;

        public SubscriberService(ICommandHandler<StartUltraVncCommand> startUltraVncHandler, ILogger logger)
        {
            _startUltraVncHandler = startUltraVncHandler;
            _logger = logger;
        }

        public void SubscribeUser(Guid computerId, string username, CancellationToken cancellationToken)
        {
            var channel = Channels.User(computerId, username);
            _logger.Info("SubscribeUser() Listening on channel {0}", channel);

            // Cancelling connects once to the channel, so the waiting loop wakes up and ends.
            using (cancellationToken.Register(() => Wake(channel)))
            {
                var pipe = CreatePipe(channel);
                while (true)
                {
                    // Blocks until a publisher connects or Wake connects after cancellation.
                    pipe.WaitForConnection();
                    // The next instance is created before this one is closed, so a publisher
                    // that connects meanwhile is kept waiting, not lost.
                    var next = CreatePipe(channel);
                    // A Wake connection is told apart only by the token; its stream is never read.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        pipe.Dispose();
                        next.Dispose();
                        _logger.Info("SubscribeUser() Stopped listening on channel {0}", channel);
                        return;
                    }

                    string message;
                    using (var reader = new StreamReader(pipe))
                    {
                        // Only the first line is taken; later lines on the same connection are
                        // dropped.
                        message = reader.ReadLine();
                    }
                    pipe = next;

                    // A client that closes without writing yields null here and is ignored.
                    if (!string.IsNullOrEmpty(message))
                    {
                        Handle(computerId, username, message);
                    }
                }
            }
        }

        private void Handle(Guid computerId, string username, string message)
        {
            _logger.Info("Received message {0} for user {1}", message, username);
            // Every handler exception is logged and swallowed, so one failing command does not end
            // the listening loop.
            try
            {
                switch (message)
                {
                    case Messages.StartUltraVnc:
                        _startUltraVncHandler.Handle(new StartUltraVncCommand { ComputerId = computerId, Username = username });
                        break;
                    default:
                        _logger.Warn("Unknown message: {0}", message);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Handling message {0} failed", message);
            }
        }

        private static NamedPipeServerStream CreatePipe(string channel)
        {
            // MaxAllowedServerInstances lets the next instance exist beside the current one; In
            // matches the publisher's Out direction.
            return new NamedPipeServerStream(channel, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        /// <summary>
        /// Runs on the thread that calls Cancel, which waits up to one second for the connect.
        /// </summary>
        private static void Wake(string channel)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", channel, PipeDirection.Out))
                {
                    pipe.Connect(1000);
                }
            }
            catch (Exception)
            {
                // Nobody listens any more.
            }
        }
    }
}
