using System;
using Microsoft.Win32;
using Quadania.Client.Data;

namespace Quadania.Client.Services
{
    /// <summary>
    /// The Windows system facilities the client manager, the tray and the SOS use.
    /// </summary>
    public interface ISystemService
    {
        /// <summary>Set while RunApplication waits: the running process is killed.</summary>
        bool AbortExecution { get; set; }

        /// <summary>Exit code of the program; file may hold a whole command line when arguments are empty.</summary>
        int RunApplication(string file, string arguments, string workingDirectory, bool inUserSession, bool waitForExit, int timeout, int? processId = null);

        void ExecuteCommand(string commandLine);

        void Wait(int seconds);

        bool IsProcessActive(string processName);

        /// <summary>The names in the ';'-separated list that have a running process.</summary>
        string[] IsProcessesActive(string processNames);

        void KillProcesses(string processNames);

        bool CheckRegistryValue(RegistryHive hive, string keyName, string valueName);

        void DeleteRegistryValue(RegistryHive hive, string keyName, string valueName);

        string GetComputerName();

        string GetCurrentProcessUser();

        string GetOperatingsystemEdition();

        IpConfiguration GetIPConfiguration();

        Guid GetUUID();

        /// <summary>The user logged on at the console, or null when nobody is.</summary>
        UserInformation GetLoggedInUser();

        UserDetail GetUserDetail();

        void ChangePassword(string currentPassword, string newPassword);

        DriveInformation GetDriveInformation(string driveLetter);

        MemoryInformation GetMemoryInformation();

        decimal GetReliabilityInformation();

        bool RunWMIQuery(string query);

        bool InstallationInProgress();

        bool PendingReboot();

        bool ShutdownSystem(ShutdownReason reason);

        /// <summary>ExitWindowsEx flags, e.g. 1 shutdown, 2 reboot.</summary>
        bool ShutdownSystem(uint flags);

        /// <summary>1 boots the main operating system next, 2 the service OS.</summary>
        void ChangeBootoption(int option);

        bool DisableSystemDriveBitLocker(int rebootCount);

        int GetVolumeEncryptionMethod(string drive);

        string GetSystemDriveBitLockerNumericalPassword();

        uint ProtectKeyWithNumericalPassword(string drive, string numericalPassword);

        uint ProtectKeyWithTPM(string drive);

        uint EnableKeyProtectors(string drive);

        int Encrypt(string drive);
    }
}
