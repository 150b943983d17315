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
        EWX_FORCEIFHUNG = 0x10,
        EWX_RESET = 6,
        // The names the task worker uses (ShutdownFlag).
        Shutdown = EWX_SHUTDOWN,
        Reboot = EWX_REBOOT,
        ForceIfHung = EWX_FORCEIFHUNG
    }

    /// <summary>
    /// Ordered by severity from 1 to 5, so levels compare numerically. No member is 0.
    /// Constants, because the server's Log takes the level as an int.
    /// </summary>
    public static class LogLevel
    {
        public const int Debug = 1;
        public const int Info = 2;
        public const int Warn = 3;
        public const int Error = 4;
        public const int Fatal = 5;
        public const int Information = Info;
        public const int Warning = Warn;
    }
}
