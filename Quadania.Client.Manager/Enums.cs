using Quadania.Common.DataContract;

namespace Quadania.Client.Manager
{
    /// <summary>
    /// The computer's status on the server (SetStatus, ClientSettingsData.Status) once the
    /// manager runs; it follows the statuses the SOS reports while installing (1 to 8).
    /// </summary>
    public enum StatusType
    {
        WaitingForWSUS = 9,
        Ready = 10
    }

    /// <summary>
    /// ApplicationData.Action. Constants, because the action is compared as an int.
    /// </summary>
    public static class ApplicationAction
    {
        public const int Install = 1;
        public const int Uninstall = 2;
    }

    /// <summary>
    /// Exit codes reported for an application that did not run; negative, so they never clash
    /// with the exit code of a program.
    /// </summary>
    public enum ExitCause
    {
        WMIDetectionFailed = -1,
        ProcessesBlockedInstallation = -2
    }

    /// <summary>
    /// The server's assignment of the computer (GetComputerAssignment), beyond the values of
    /// ComputerAssignmentEnumData: the SOS is to encrypt the OS volume or run diagnostics.
    /// </summary>
    public enum ComputerAssignment : byte
    {
        Encryption = ComputerAssignmentEnumData.AutopilotSetup + 1,
        Diagnostic
    }

    /// <summary>
    /// BitLocker's encryption method of a volume (Win32_EncryptableVolume.GetEncryptionMethod);
    /// 0 is not encrypted.
    /// </summary>
    public enum EncryptionMethod
    {
        AES_128_diffuser = 1
    }
}
