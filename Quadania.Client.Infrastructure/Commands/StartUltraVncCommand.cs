using System;

namespace Quadania.Client.Infrastructure.Commands
{
    /// <summary>
    /// Start the UltraVNC session the server holds for this user on this computer.
    /// </summary>
    public class StartUltraVncCommand
    {
        public Guid ComputerId { get; set; }
        public string Username { get; set; }
    }
}
