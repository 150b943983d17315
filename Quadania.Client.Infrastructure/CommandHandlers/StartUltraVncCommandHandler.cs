using System;
using System.Diagnostics;
using Ninject.Extensions.Logging;
using Quadania.Client.Infrastructure.Commands;
using Quadania.Client.Repository;

namespace Quadania.Client.Infrastructure.CommandHandlers
{
    /// <summary>
    /// Fetches the user's UltraVNC session from the server and starts its connect command.
    /// </summary>
    public class StartUltraVncCommandHandler : ICommandHandler<StartUltraVncCommand>
    {
        private readonly IServerRepository _serverRepository;
        private readonly ILogger _logger;

        public StartUltraVncCommandHandler(IServerRepository serverRepository, ILogger logger)
        {
            _serverRepository = serverRepository;
            _logger = logger;
        }

        public void Handle(StartUltraVncCommand command)
        {
            var session = _serverRepository.GetUltraVncSession(command.ComputerId, command.Username);
            if (session == null || string.IsNullOrWhiteSpace(session.ConnectCommand))
            {
                _logger.Warn("No UltraVNC session for user {0}", command.Username);
                return;
            }

            // Environment variables are expanded and quotes removed, as for the VNC path the
            // manager checks.
            var fileName = Environment.ExpandEnvironmentVariables(session.ConnectCommand).Replace("\"", "");
            _logger.Info("Starting UltraVNC session: {0} {1}", fileName, session.ConnectParameters);
            using (Process.Start(new ProcessStartInfo(fileName, session.ConnectParameters ?? "") { UseShellExecute = false }))
            {
            }
        }
    }
}
