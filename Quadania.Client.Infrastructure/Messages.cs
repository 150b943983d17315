namespace Quadania.Client.Infrastructure
{
    /// <summary>
    /// The messages the manager publishes on a user channel; each is sent as this text.
    /// </summary>
    public static class Messages
    {
        public const string StartUltraVnc = "StartUltraVnc";
    }
}
