using System;

namespace Quadania.Client.Infrastructure.Services
{
    /// <summary>
    /// Names of the local named pipes that carry the messages between the manager service and
    /// the tray of each user: one channel per computer and user.
    /// </summary>
    internal static class Channels
    {
        public static string User(Guid computerId, string username)
        {
            // The user name may hold a domain ("DOMAIN\user"), so it is escaped; case is ignored
            // as Windows does for account names.
            return "quadaNia." + computerId.ToString("N") + "." + Uri.EscapeDataString(username.Trim().ToLowerInvariant());
        }
    }
}
