using System;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;
using Quadania.Common;

namespace Quadania.Client.Services
{
    /// <summary>
    /// Windows system facilities: processes, registry, network, WMI, BitLocker, boot store and shutdown.
    /// </summary>
    public class SystemService : ISystemService
    {
        /// <summary>
        /// RunApplication checks AbortExecution and the timeout once per interval, so a kill can
        /// come up to 500 ms late.
        /// </summary>
        const int POLLINTERVAL = 500;
        /// <summary>
        /// Five minutes, for ExecuteCommand and bcdedit.
        /// </summary>
        const int COMMANDTIMEOUT = 5 * 60 * 1000;
        /// <summary>
        /// RunApplication returns this when the program could not be started or waiting threw.
        /// </summary>
        const int STARTFAILED = -1;
        /// <summary>
        /// These Win32 codes stand in for the exit code of a killed process: timeout, then abort. A
        /// program exiting with 258 or 1223 looks the same.
        /// </summary>
        const int WAIT_TIMEOUT = 258;
        const int ERROR_CANCELLED = 1223;
        const uint EWX_SHUTDOWN = 0x01;
        const uint EWX_REBOOT = 0x02;
        /// <summary>
        /// Added to both shutdown and reboot so hung applications are closed.
        /// </summary>
        const uint EWX_FORCEIFHUNG = 0x10;
        // SHTDN_REASON_MAJOR_APPLICATION | SHTDN_REASON_MINOR_MAINTENANCE | SHTDN_REASON_FLAG_PLANNED
        const uint SHUTDOWNREASON = 0x00040000 | 0x00000001 | 0x80000000;
        const string BITLOCKERNAMESPACE = @"root\CIMV2\Security\MicrosoftVolumeEncryption";
        /// <summary>
        /// %SystemDrive% is expanded by RunApplication.
        /// </summary>
        const string MAINBOOTSTORE = @"%SystemDrive%\Boot\MAIN";
        const string SOSBOOTSTORE = @"%SystemDrive%\Boot\SOS";

        private readonly ILogger _logger;

        public SystemService(ILogger logger)
        {
            _logger = logger;
        }

        public bool AbortExecution { get; set; }

        #region Processes

        /// <summary>
        /// Runs a program and returns its exit code (0 at once when not waiting). With empty arguments the file holds a
        /// whole command line whose first token is the program. In the user's session (or that of processId's owner)
        /// when a user token is there, else in this one. A timeout or AbortExecution kills the process.
        /// </summary>
        public int RunApplication(string file, string arguments, string workingDirectory, bool inUserSession, bool waitForExit, int timeout, int? processId = null)
        {
            // Null becomes empty. Variables are expanded before the split, so a space inside an
            // expanded path needs quotes.
            file = Environment.ExpandEnvironmentVariables(file ?? "").Trim();
            arguments = Environment.ExpandEnvironmentVariables(arguments ?? "").Trim();
            if (arguments.Length == 0)
            {
                // "\"C:\\A B\\x.exe\" /q" splits after the closing quote into file "\"C:\\A
                // B\\x.exe\"" and arguments "/q". "BCDEDIT /import X" splits at index 7. No
                // closing quote, or no space, gives end 0 or less and no split.
                int end = file.StartsWith("\"") ? file.IndexOf('"', 1) + 1 : file.IndexOf(' ');
                if (end > 0)
                {
                    arguments = file.Substring(end).Trim();
                    file = file.Substring(0, end);
                }
            }
            // Quotes are dropped only after the split; RunAsUser quotes the file again.
            file = file.Trim('"');
            // Empty becomes null, so the new process inherits this process's current directory.
            workingDirectory = string.IsNullOrEmpty(workingDirectory) ? null : workingDirectory;
            _logger.Debug("RunApplication() {0} {1} in {2}", file, arguments, workingDirectory);

            try
            {
                // A token is sought only when a user session or a process owner is asked for. A
                // zero token falls back to starting in this process's session.
                IntPtr userToken = inUserSession || processId.HasValue ? GetUserToken(processId) : IntPtr.Zero;
                if (userToken != IntPtr.Zero)
                {
                    // RunAsUser closes the token on every path.
                    return RunAsUser(userToken, file, arguments, workingDirectory, waitForExit, timeout);
                }

                // Mono on Unix splits the arguments like a shell, where a backslash escapes; Windows paths keep theirs.
                var startInfo = new ProcessStartInfo(file, Path.DirectorySeparatorChar == '/' ? arguments.Replace(@"\", @"\\") : arguments) { UseShellExecute = false };
                if (workingDirectory != null)
                {
                    startInfo.WorkingDirectory = workingDirectory;
                }
                // Disposing frees only the handle; a process that is not waited on keeps running.
                using (var process = Process.Start(startInfo))
                {
                    if (!waitForExit)
                    {
                        return 0;
                    }
                    // With a timeout of 500 ms or less, a process still running after the first
                    // poll is killed.
                    return WaitOrKill(process.WaitForExit, process.Kill, timeout) ?? process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("RunApplication() Failed to run {0} {1}: {2}", file, arguments, Util.GetExceptionMessage(ex));
                return STARTFAILED;
            }
        }

        /// <summary>
        /// Null when the process exited by itself, else the code for a process killed on timeout or abort.
        /// </summary>
        private int? WaitOrKill(Func<int, bool> waitForExit, Action kill, int timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            // True once the process has exited within the poll interval.
            while (!waitForExit(POLLINTERVAL))
            {
                if (AbortExecution || stopwatch.ElapsedMilliseconds >= timeout)
                {
                    // Read once so the log line and the returned code agree, even if the flag
                    // changes during the kill.
                    bool aborted = AbortExecution;
                    _logger.Warn("RunApplication() {0}, killing the process.", aborted ? "Execution aborted" : $"Timeout of {timeout} ms reached");
                    kill();
                    // Reset only after a kill. A flag set while nothing is waited on stays set and
                    // kills the next waited process at its first poll.
                    AbortExecution = false;
                    return aborted ? ERROR_CANCELLED : WAIT_TIMEOUT;
                }
            }
            return null;
        }

        /// <summary>
        /// A primary token of processId's owner or of the user at the console; zero when there is none (nobody
        /// logged on, WinPE, or no Windows session API on this system).
        /// </summary>
        private IntPtr GetUserToken(int? processId)
        {
            IntPtr token = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            try
            {
                if (processId.HasValue)
                {
                    // If the process cannot be opened, the token stays zero and the caller runs in
                    // its own session.
                    IntPtr process = OpenProcess(PROCESS_QUERY_INFORMATION, false, processId.Value);
                    if (process != IntPtr.Zero)
                    {
                        OpenProcessToken(process, TOKEN_ALL_ACCESS, out token);
                        CloseHandle(process);
                    }
                }
                else
                {
                    // WTSQueryUserToken needs the TCB privilege and a logged-on console user;
                    // otherwise the token stays zero.
                    WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token);
                }
                if (token != IntPtr.Zero)
                {
                    // CreateProcessAsUser needs a primary token, so the queried or opened token is
                    // duplicated and then closed.
                    DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SECURITYIMPERSONATION, TOKENPRIMARY, out primaryToken);
                    CloseHandle(token);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                _logger.Debug("GetUserToken() No user session: {0}", ex.Message);
            }
            return primaryToken;
        }

        private int RunAsUser(IntPtr userToken, string file, string arguments, string workingDirectory, bool waitForExit, int timeout)
        {
            // winsta0\default is the interactive desktop, so windows show on the user's screen
            // rather than on the caller's desktop.
            var startupInfo = new STARTUPINFO { lpDesktop = @"winsta0\default" };
            startupInfo.cb = Marshal.SizeOf(startupInfo);
            // The block holds the user's own variables. It is Unicode, which is why
            // CREATE_UNICODE_ENVIRONMENT is passed below.
            CreateEnvironmentBlock(out IntPtr environment, userToken, false);
            try
            {
                // CreateProcessW may write into the command-line buffer, hence a StringBuilder.
                // With a null application name, the quoted first token is the program.
                var commandLine = new StringBuilder($"\"{file}\" {arguments}");
                if (!CreateProcessAsUser(userToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT, environment, workingDirectory, ref startupInfo, out PROCESS_INFORMATION processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                try
                {
                    if (!waitForExit)
                    {
                        return 0;
                    }
                    // WaitForSingleObject returns 0 once the process handle is signalled; a killed
                    // process gets exit code 1.
                    int? killed = WaitOrKill(ms => WaitForSingleObject(processInfo.hProcess, (uint)ms) == 0, () => TerminateProcess(processInfo.hProcess, 1), timeout);
                    if (killed.HasValue)
                    {
                        return killed.Value;
                    }
                    // Read only after the wait succeeded, so this is the real exit code and not
                    // the still-running status.
                    GetExitCodeProcess(processInfo.hProcess, out uint exitCode);
                    return (int)exitCode;
                }
                finally
                {
                    // Both handles are closed on every path, including when not waiting; closing
                    // them does not end the process.
                    CloseHandle(processInfo.hThread);
                    CloseHandle(processInfo.hProcess);
                }
            }
            finally
            {
                DestroyEnvironmentBlock(environment);
                CloseHandle(userToken);
            }
        }

        /// <summary>
        /// Runs the command line through the command interpreter (%comspec% /C).
        /// </summary>
        public void ExecuteCommand(string commandLine)
        {
            // "/C" makes the interpreter exit after the command. The exit code is discarded.
            RunApplication("%comspec%", "/C " + commandLine, null, false, true, COMMANDTIMEOUT);
        }

        public void Wait(int seconds)
        {
            // Above 2147483 seconds the product overflows int.
            Thread.Sleep(seconds * 1000);
        }

        public bool IsProcessActive(string processName)
        {
            // GetProcessesByName expects a name without extension, so one is stripped.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName)).Length > 0;
        }

        public string[] IsProcessesActive(string processNames)
        {
            // Returns the names as given (trimmed), not the names of the processes found.
            return SplitNames(processNames).Where(IsProcessActive).ToArray();
        }

        public void KillProcesses(string processNames)
        {
            // A name with no process adds nothing. A process that exits before Kill lands in the
            // catch, and the loop goes on.
            foreach (var process in SplitNames(processNames).SelectMany(n => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(n))))
            {
                try
                {
                    _logger.Info("KillProcesses() Killing {0} ({1})", process.ProcessName, process.Id);
                    process.Kill();
                }
                catch (Exception ex)
                {
                    _logger.Warn("KillProcesses() Could not kill {0}: {1}", process.ProcessName, ex.Message);
                }
            }
        }

        private static string[] SplitNames(string names)
        {
            // Null gives no names; blank entries as in "a;;b" are dropped.
            return (names ?? "").Split(';').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
        }

        #endregion

        #region Registry

        // Keys are opened as RegistryLocalRepository names them, with a trailing backslash: Mono's registry caches a key
        // per spelling, and two caches of one key write back each other's deleted values.
        public bool CheckRegistryValue(RegistryHive hive, string keyName, string valueName)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var key = baseKey.OpenSubKey(keyName.TrimEnd('\\') + "\\"))
            {
                // A missing key or value gives false.
                return key?.GetValue(valueName) != null;
            }
        }

        public void DeleteRegistryValue(RegistryHive hive, string keyName, string valueName)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var key = baseKey.OpenSubKey(keyName.TrimEnd('\\') + "\\", true))
            {
                // A missing key is skipped, and false keeps a missing value from throwing.
                key?.DeleteValue(valueName, false);
            }
        }

        #endregion

        #region Computer and user

        public string GetComputerName()
        {
            return Environment.MachineName;
        }

        public string GetCurrentProcessUser()
        {
            return Environment.UserName;
        }

        public string GetOperatingsystemEdition()
        {
            // Registry.GetValue returns null for a missing key or value, for example on Linux; the
            // runtime's version string is used instead.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null) as string
                ?? Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// The first interface that is up, not loopback and has an IPv4 address; null when there is none.
        /// </summary>
        public IpConfiguration GetIPConfiguration()
        {
            // The first qualifying adapter in the order the system lists them wins.
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                var properties = adapter.GetIPProperties();
                var address = properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address == null)
                {
                    continue;
                }
                // Null when the adapter has no IPv4 gateway; DefaultGateway is then null.
                var gateway = properties.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                return new IpConfiguration
                {
                    IpAddress = address.Address.ToString(),
                    SubnetMask = address.IPv4Mask?.ToString(),
                    DefaultGateway = gateway?.Address.ToString(),
                    MacAddress = string.Join("-", adapter.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")))
                };
            }
            return null;
        }

        /// <summary>
        /// The hardware UUID from WMI; Guid.Empty when it cannot be read.
        /// </summary>
        public Guid GetUUID()
        {
            var (found, uuid, error) = ManagementObjectHelper.GetUUID();
            if (!found)
            {
                _logger.Warn("GetUUID() Could not read the UUID: {0}", Util.GetExceptionMessage(error));
                // Without WMI (Mono on Linux): the firmware UUID as the kernel shows it, else the installation's machine id.
                var idFile = new[] { "/sys/class/dmi/id/product_uuid", "/etc/machine-id" }.FirstOrDefault(File.Exists);
                // /etc/machine-id is 32 hex digits without hyphens, a form Guid.TryParse accepts.
                // Unparsable contents or no file leave uuid as Guid.Empty.
                Guid.TryParse(idFile == null ? "" : File.ReadAllText(idFile).Trim(), out uuid);
            }
            return uuid;
        }

        /// <summary>
        /// The owner of the first explorer.exe (DOMAIN\user, SID, start of the shell as logon time); null when
        /// nobody is logged on or it cannot be read.
        /// </summary>
        public UserInformation GetLoggedInUser()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Handle, CreationDate FROM Win32_Process WHERE Name = 'explorer.exe'"))
                {
                    // With several users, whichever explorer.exe WMI returns first decides.
                    foreach (ManagementObject process in searcher.Get())
                    {
                        var owner = new string[2];
                        // GetOwner returns 0 on success and fills User then Domain; other
                        // explorers are skipped.
                        if (Convert.ToInt32(process.InvokeMethod("GetOwner", owner)) != 0)
                        {
                            continue;
                        }
                        var sid = new string[1];
                        process.InvokeMethod("GetOwnerSid", sid);
                        return new UserInformation
                        {
                            UserName = owner[1] + "\\" + owner[0],
                            Sid = sid[0],
                            LogonTime = ManagementDateTimeConverter.ToDateTime((string)process["CreationDate"])
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("GetLoggedInUser() {0}", Util.GetExceptionMessage(ex));
            }
            return null;
        }

        /// <summary>
        /// Account details of the current user; null when they cannot be read.
        /// </summary>
        public UserDetail GetUserDetail()
        {
            try
            {
                // UserPrincipal.Current is the account this process runs as, not necessarily the
                // console user.
                using (var user = UserPrincipal.Current)
                using (var entry = new DirectoryEntry($"WinNT://{Environment.UserDomainName}/{Environment.UserName},user"))
                {
                    return new UserDetail
                    {
                        UserName = user.SamAccountName,
                        DisplayName = user.DisplayName,
                        LastPasswordSet = user.LastPasswordSet?.ToLocalTime(),
                        UserCannotChangePassword = user.UserCannotChangePassword,
                        PasswordNeverExpires = user.PasswordNeverExpires,
                        AccountExpirationDate = user.AccountExpirationDate?.ToLocalTime(),
                        // WinNT gives the maximum password age in seconds
                        MaxPasswordAge = Convert.ToInt64(entry.Properties["MaxPasswordAge"].Value) / 86400
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("GetUserDetail() {0}", Util.GetExceptionMessage(ex));
                return null;
            }
        }

        public void ChangePassword(string currentPassword, string newPassword)
        {
            using (var user = UserPrincipal.Current)
            {
                // Throws on a wrong current password or a policy refusal; nothing is caught here.
                user.ChangePassword(currentPassword, newPassword);
            }
        }

        #endregion

        #region Hardware and state

        public DriveInformation GetDriveInformation(string driveLetter)
        {
            // TotalSize throws when the drive is not ready.
            var drive = new DriveInfo(driveLetter);
            return new DriveInformation { TotalSize = drive.TotalSize, TotalFreeSpace = drive.TotalFreeSpace };
        }

        public MemoryInformation GetMemoryInformation()
        {
            var status = new MEMORYSTATUSEX();
            // The API requires dwLength to be set before the call.
            status.dwLength = (uint)Marshal.SizeOf(status);
            if (!GlobalMemoryStatusEx(ref status))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return new MemoryInformation { AvailablePhysical = status.ullAvailPhys, TotalPhysical = status.ullTotalPhys };
        }

        /// <summary>
        /// The latest system stability index (1 to 10) of the reliability monitor, 0 when it has none.
        /// </summary>
        public decimal GetReliabilityInformation()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT SystemStabilityIndex, TimeGenerated FROM Win32_ReliabilityStabilityMetrics"))
            {
                // DMTF strings begin with yyyymmddHHMMSS, so string order is time order when the
                // offsets are equal.
                var latest = searcher.Get().Cast<ManagementObject>().OrderByDescending(m => (string)m["TimeGenerated"]).FirstOrDefault();
                return latest == null ? 0 : Convert.ToDecimal(latest["SystemStabilityIndex"]);
            }
        }

        /// <summary>
        /// True when the WQL query returns any row.
        /// </summary>
        public bool RunWMIQuery(string query)
        {
            using (var searcher = new ManagementObjectSearcher(query))
            using (var results = searcher.Get())
            {
                // Count enumerates the whole result.
                return results.Count > 0;
            }
        }

        /// <summary>
        /// An msi installation holds the Windows Installer's global mutex while it runs.
        /// </summary>
        public bool InstallationInProgress()
        {
            if (Mutex.TryOpenExisting(@"Global\_MSIExecute", out Mutex mutex))
            {
                // Opened only to test existence; disposed at once so this process does not keep a
                // handle.
                mutex.Dispose();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Component servicing, Windows Update or pending file renames wait for a reboot.
        /// </summary>
        public bool PendingReboot()
        {
            // Stops at the first condition found; the first two are keys, the last a value.
            return CheckRegistryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")
                || CheckRegistryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")
                || CheckRegistryValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations");
        }

        private static bool CheckRegistryKey(string keyName)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (var key = baseKey.OpenSubKey(keyName))
            {
                return key != null;
            }
        }

        #endregion

        #region Shutdown and boot

        public bool ShutdownSystem(ShutdownReason reason)
        {
            return ShutdownSystem((reason == ShutdownReason.Restart ? EWX_REBOOT : EWX_SHUTDOWN) | EWX_FORCEIFHUNG);
        }

        /// <summary>
        /// Shuts down or restarts Windows through ExitWindowsEx; false when it could not be started.
        /// </summary>
        public bool ShutdownSystem(uint flags)
        {
            try
            {
                _logger.Info("ShutdownSystem() Flags: {0}", flags);
                // ExitWindowsEx needs SeShutdownPrivilege enabled in this process's token. If the
                // token cannot be opened, ExitWindowsEx is still attempted.
                if (OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out IntPtr token))
                {
                    var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                    LookupPrivilegeValue(null, "SeShutdownPrivilege", out privileges.Luid);
                    AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero);
                    CloseHandle(token);
                }
                // ExitWindowsEx only starts the shutdown; true does not mean it has finished.
                if (ExitWindowsEx(flags, SHUTDOWNREASON))
                {
                    return true;
                }
                // Read right after the failing call, before another call can change the last
                // error.
                _logger.Error("ShutdownSystem() ExitWindowsEx failed: {0}", new Win32Exception(Marshal.GetLastWin32Error()).Message);
            }
            catch (Exception ex)
            {
                _logger.Error("ShutdownSystem() {0}", Util.GetExceptionMessage(ex));
            }
            return false;
        }

        /// <summary>
        /// Imports the boot store the SOS left on the system drive: MAIN boots Windows, SOS the service OS.
        /// </summary>
        public void ChangeBootoption(int option)
        {
            // 2 selects SOS, any other value MAIN. It is passed as one line with empty arguments,
            // so RunApplication splits off "BCDEDIT".
            string commandLine = "BCDEDIT /import " + (option == 2 ? SOSBOOTSTORE : MAINBOOTSTORE);
            // The exit code is only logged; the caller cannot see a failed import.
            int exitCode = RunApplication(commandLine, "", null, false, true, COMMANDTIMEOUT);
            _logger.Info("ChangeBootoption() {0} exited with code {1}", commandLine, exitCode);
        }

        #endregion

        #region BitLocker

        public bool DisableSystemDriveBitLocker(int rebootCount)
        {
            try
            {
                // DisableCount is a uint; a negative rebootCount wraps to a large value.
                var result = InvokeVolumeMethod(GetSystemDrive(), "DisableKeyProtectors", ("DisableCount", (uint)rebootCount));
                // A ReturnValue of 0 is success.
                return (uint)result["ReturnValue"] == 0;
            }
            catch (Exception ex)
            {
                _logger.Error("DisableSystemDriveBitLocker() {0}", Util.GetExceptionMessage(ex));
                return false;
            }
        }

        /// <summary>
        /// The volume's BitLocker encryption method; 0 (not encrypted) when it cannot be read.
        /// </summary>
        public int GetVolumeEncryptionMethod(string drive)
        {
            try
            {
                // Any failure, including a missing BitLocker namespace or volume, gives 0.
                return Convert.ToInt32(InvokeVolumeMethod(drive, "GetEncryptionMethod")["EncryptionMethod"]);
            }
            catch (Exception ex)
            {
                _logger.Error("GetVolumeEncryptionMethod() {0}", Util.GetExceptionMessage(ex));
                return 0;
            }
        }

        /// <summary>
        /// The numerical password (recovery key) protecting the system drive; empty when it has none.
        /// </summary>
        public string GetSystemDriveBitLockerNumericalPassword()
        {
            string drive = GetSystemDrive();
            // KeyProtectorType 3 = numerical password
            var protectors = (string[])InvokeVolumeMethod(drive, "GetKeyProtectors", ("KeyProtectorType", 3u))["VolumeKeyProtectorID"];
            foreach (var protector in protectors ?? new string[0])
            {
                var result = InvokeVolumeMethod(drive, "GetKeyProtectorNumericalPassword", ("VolumeKeyProtectorID", protector));
                if ((uint)result["ReturnValue"] == 0)
                {
                    return (string)result["NumericalPassword"];
                }
            }
            return string.Empty;
        }

        public uint ProtectKeyWithNumericalPassword(string drive, string numericalPassword)
        {
            return (uint)InvokeVolumeMethod(drive, "ProtectKeyWithNumericalPassword", ("NumericalPassword", numericalPassword.Trim()))["ReturnValue"];
        }

        public uint ProtectKeyWithTPM(string drive)
        {
            return (uint)InvokeVolumeMethod(drive, "ProtectKeyWithTPM")["ReturnValue"];
        }

        public uint EnableKeyProtectors(string drive)
        {
            return (uint)InvokeVolumeMethod(drive, "EnableKeyProtectors")["ReturnValue"];
        }

        public int Encrypt(string drive)
        {
            return Convert.ToInt32(InvokeVolumeMethod(drive, "Encrypt")["ReturnValue"]);
        }

        private static string GetSystemDrive()
        {
            // Falls back to "C:" where the variable is not set.
            return Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        }

        /// <summary>
        /// Calls a method of the volume's Win32_EncryptableVolume and returns its out parameters.
        /// </summary>
        private static ManagementBaseObject InvokeVolumeMethod(string drive, string method, params (string Name, object Value)[] parameters)
        {
            // "c:\\" becomes "C:", the form DriveLetter has in Win32_EncryptableVolume.
            string driveLetter = drive.TrimEnd('\\').ToUpper();
            using (var searcher = new ManagementObjectSearcher(BITLOCKERNAMESPACE, $"SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter = '{driveLetter}'"))
            using (var volume = searcher.Get().Cast<ManagementObject>().First())
            {
                var inParameters = volume.GetMethodParameters(method);
                foreach (var parameter in parameters)
                {
                    inParameters[parameter.Name] = parameter.Value;
                }
                return volume.InvokeMethod(method, inParameters, null);
            }
        }

        #endregion

        #region Windows API

        const uint PROCESS_QUERY_INFORMATION = 0x0400;
        const uint TOKEN_QUERY = 0x0008;
        const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        const uint TOKEN_ALL_ACCESS = 0xF01FF;
        const uint MAXIMUM_ALLOWED = 0x02000000;
        const int SECURITYIMPERSONATION = 2;
        const int TOKENPRIMARY = 1;
        const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        const int SE_PRIVILEGE_ENABLED = 0x00000002;

        /// <summary>
        /// Pack = 4 puts the 8-byte LUID at offset 4, as in the native structure with one
        /// privilege.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            /// <summary>
            /// The field order must match the native STARTUPINFOW, since cb is taken from this
            /// layout.
            /// </summary>
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll")]
        private static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

        [DllImport("kernel32.dll")]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES newState, int length, IntPtr previousState, IntPtr returnLength);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll")]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint flags, uint reason);

        #endregion
    }
}
