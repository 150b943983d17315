namespace Quadania.Client.NewTray
{
    /// <summary>
    /// Events the tray reports to the server about the client service, sent as the level of a
    /// server log entry: the log levels (1 Debug, 2 Info, 3 Warn, 4 Error, 5 Fatal) at which the
    /// tray logs the same event locally.
    /// </summary>
    public enum ESoftwareEventType : int
    {
        ClientServiceStarted = 2,
        ClientServiceStopped = 3,
        ClientServiceMissing = 5,
        ClientServiceError = 4
    }
}
