namespace Quadania.Client.Services
{
    /// <summary>
    /// Why the system is shut down; Restart reboots it.
    /// </summary>
    public enum ShutdownReason
    {
        Restart
    }
}
