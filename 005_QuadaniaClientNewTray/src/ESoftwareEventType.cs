namespace Quadania.Client.NewTray
{
    /// <summary>
    /// Events the tray reports to the server about the client service, sent as the level of a
    /// server log entry. The server's own numbering is in no folder; these count from 1 in the
    /// order the tray reports them.
    /// </summary>
    public enum ESoftwareEventType : int
    {
        ClientServiceStarted = 1,
        ClientServiceStopped,
        ClientServiceMissing,
        ClientServiceError
    }
}
