namespace Quadania.Client
{
    /// <summary>
    /// EWX_RESET is 6, the same value as EWX_REBOOT | EWX_FORCE.
    /// </summary>
    public enum EShutDownTypes : int
    {
        EWX_LOGOFF = 0,
        EWX_SHUTDOWN = 1,
        EWX_REBOOT = 2,
        EWX_FORCE = 4,
        EWX_POWEROFF = 8,
        EWX_FORCEIFHUNG = 10,
        EWX_RESET = 6
    }

    /// <summary>
    /// Ordered by severity from 1 to 5, so levels compare numerically. No member is 0.
    /// </summary>
    public enum LogLevel : int
    {
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
        Fatal = 5
    }
}
