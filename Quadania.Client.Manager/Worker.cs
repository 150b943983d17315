/*
 * Runs the client's long-lived polling loop. Start restores local state, then MainLoop ticks every
 * second and, at each due wake-up, gets the computer's id, settings and work from the server and
 * acts on them until Stop sets the stop flag. Server work is split three ways: the task list is
 * merged into the local task store and run one task at a time through the task worker;
 * applications pass policy and environment checks and go to the application worker or queue behind
 * it; and an offsite platform image is refreshed through the offsite worker every three hours. The
 * worker completion handlers report results and set shared flags (pending reboot, pending energy
 * shutdown, install busy) that the loop reads on its next pass. Before the computer is Ready, a
 * first-run phase can install Windows updates across restarts, and usage metering is switched on
 * or off hourly from a setting.
 */
using Microsoft.Win32;
using Ninject.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using Quadania.Client.Data;
using Quadania.Client.Infrastructure;
using Quadania.Client.Infrastructure.Services;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Client.Services;
using Quadania.Common;
using Quadania.Common.DataContract;
using ActionType = Quadania.Client.Manager.ApplicationAction;
using ImageType = Quadania.Common.DataContract.PlatformTypeEnumData;
using LogType = Quadania.Client.LogLevel;
using RunningProcessesMode = Quadania.Common.RunningProcessesModes;

namespace Quadania.Client.Manager
{
    /// <summary>
    /// The fields below are shared between the thread running MainLoop and the RunWorkerCompleted
    /// handlers of the application, offsite and task workers. The handlers set flags such as
    /// _pendingForReboot, _pendingEnergyShutdown and _installingApplication, and the loop acts on
    /// them only at its next wake-up.
    /// </summary>
    public class Worker : IWorker
    {
        /// <summary>
        /// Set by Stop. MainLoop checks it once per second and exits after the pass in progress,
        /// and UsageMetering stops metering when it sees it.
        /// </summary>
        private bool _shouldStop;
        /// <summary>
        /// True from the moment HandleApplication hands an application to the worker until a
        /// completion finds the queue empty. It is sent to the server in the work request and
        /// blocks further installs that are not in user context. It also lets a CancelTask instant
        /// task reach the running install.
        /// </summary>
        private bool _installingApplication;
        private DateTime _lastInventoryTime;
        /// <summary>
        /// Guards the offsite worker. It is set before RunWorkerAsync in UpdateOffsiteFiles and
        /// cleared only in OffsiteWorkerCompleted, so at most one image download runs.
        /// </summary>
        private bool _downloadingImage;
        /// <summary>
        /// Policy flags rebuilt from scratch by every EnforcePolicies call, so a policy whose
        /// period ends stops applying at the next call.
        /// </summary>
        private bool _doNotRestart;
        private bool _doNotInstall;
        /// <summary>
        /// Read from the registry by StartupOptions on each startup pass. When true,
        /// HandleApplication ignores another installation in progress and a pending reboot.
        /// </summary>
        private bool _ignoreEnvironment;
        /// <summary>
        /// Passed on to the application worker with each install, directly or through a queued work
        /// item.
        /// </summary>
        private bool _doNotCleanMountDir;
        /// <summary>
        /// Set when a finished application asked for an automatic reboot. From then on, every
        /// wake-up of MainLoop either restarts the machine (no user logged on) or records
        /// ApplicationChangeRestart once. HandleApplication also refuses work while it is set,
        /// unless the environment is ignored.
        /// </summary>
        private bool _pendingForReboot;
        /// <summary>
        /// Set when a task result reports a pending energy shutdown. While true, ExecuteTasks runs
        /// nothing and GetWork and HandleApplication handle no application. MaintainTasks clears it
        /// after six hours, or when a gap between calls suggests the machine slept.
        /// </summary>
        private bool _pendingEnergyShutdown;
        private bool _enableTeamViewer;
        /// <summary>
        /// Set by the InventoryStartupTask registry flag. GetWork appends one instant inventory
        /// task to the next successful server reply and then clears the flag.
        /// </summary>
        private bool _includeInventoryTaskInNextWork;
        private string _teamViewerId;
        /// <summary>
        /// Name of the application whose automatic reboot is pending. It is saved as
        /// ApplicationChangeRestart so the next Start can log why the computer restarted.
        /// </summary>
        private string _applicationRequireReboot;
        /// <summary>
        /// Time the pending energy shutdown began. MaintainTasks measures its 3-4 minute and 6 hour
        /// windows from it.
        /// </summary>
        private DateTime _pendingEnergyShutdownReportTime;        
        /// <summary>
        /// Throttles server logs of blocked installs to one per hour. Globals.EmptyDate means
        /// nothing has been reported since the last install that went ahead.
        /// </summary>
        private DateTime _lastBlockedApplicationReportTime;
        /// <summary>
        /// Hourly gate for UsageMetering. It starts at construction time, so the first call after
        /// startup does the metering check.
        /// </summary>
        private DateTime _nextRun = DateTime.Now;
        private bool _onPremises;
        private Guid _computerId;
        private Guid _organizationId;
        private string _clientVersion;
        private bool _applyWsus;
        /// <summary>
        /// Computer status from the last successful GetSettings. It is compared with
        /// StatusType.Ready to decide whether the first-run phase (initial GetWork and WSUS
        /// handling) still runs.
        /// </summary>
        private int _status;
        /// <summary>
        /// Both values are in seconds. _startupTimeout delays the first MainLoop pass.
        /// _updateFrequency is the gap between passes: GetWork overwrites it with the server's
        /// value, and it rises in 30 second steps while the server is unreachable.
        /// GetStoredSettings reloads both from local settings.
        /// </summary>
        private int _startupTimeout = 30;
        private int _updateFrequency = 30;
        /// <summary>
        /// 10800 seconds, so UpdateOffsiteStatus runs at most once every three hours.
        /// </summary>
        private readonly int _offsiteUpdateFrequency = 10800;
        /// <summary>
        /// In-memory copy of the scheduled tasks. It is loaded from the local store at start,
        /// merged with the server list by UpdateTasks, and walked by EnforcePolicies, MaintainTasks
        /// and ExecuteTasks.
        /// </summary>
        private List<TaskData> _tasks;
        /// <summary>
        /// First-in, first-out list of installs waiting while the application worker is busy.
        /// HandleApplication appends to it; ApplicationWorkerCompleted starts the first item and
        /// removes it.
        /// </summary>
        private List<ApplicationWorkItem> applicationWorkQueue = new List<ApplicationWorkItem>();
        private IApplicationWorker _applicationWorker;
        private IOffsiteWorker _offsiteWorker;
        private readonly IServerRepository _serverRepository;
        private readonly ILocalRepository _localRepository;
        private readonly ISystemService _systemService;
        private readonly ILocalDbRepository _localDbRepository;
        private readonly IReportingService _reportService;
        private readonly ITaskWorker _taskWorker;
        private readonly IPublisherService _publisherService;
        private readonly ILogger _logger;
        /// <summary>
        /// Time of the previous MainLoop-side MaintainTasks call while an energy shutdown is
        /// pending. EmptyDate when there is no previous call to compare with.
        /// </summary>
        private DateTime _roundTripTime = Globals.EmptyDate;
        /// <summary>
        /// Whether the metering services run in this process. UsageMetering compares it with the
        /// MeteringEnabled setting to decide whether to start or stop them.
        /// </summary>
        private bool _meteringStarted;
        private readonly IApplicationInventoryService _applicationInventoryService;
        private readonly IApplicationUsageService _applicationUsageService;
        /// <summary>
        /// Names of local settings that count WSUS failures and WSUS-triggered restarts, so the
        /// counts survive reboots.
        /// </summary>
        private const string WSUSFAILEDCOUNTER = "WSUSFailedCounter";
        private const string WSUSUPDATECOUNTER = "WSUSUpdateCounter";

        /// <summary>
        /// Only stores the injected services; nothing talks to the server until Start.
        /// </summary>
        public Worker(ILocalRepository localRepository, ISystemService systemService, IServerRepository serverRepository, ILogger logger, IApplicationWorker applicationWorker, IApplicationInventoryService applicationInventoryService, IApplicationUsageService applicationUsageService, ILocalDbRepository localDbRepository, IReportingService reportingService, IOffsiteWorker offsiteWorker, ITaskWorker taskWorker, IPublisherService publisherService)
        {
            _localRepository = localRepository;
            _systemService = systemService;
            _tasks = new List<TaskData>();
            _serverRepository = serverRepository;
            _logger = logger;
            _applicationInventoryService = applicationInventoryService;
            _applicationUsageService = applicationUsageService;
            _localDbRepository = localDbRepository;
            _reportService = reportingService;
            _applicationWorker = applicationWorker;
            _offsiteWorker = offsiteWorker;
            _taskWorker = taskWorker;
            _publisherService = publisherService;
            // These completion handlers are attached once, here. The task worker's handler is
            // attached in ExecuteTasks instead, by removing and re-adding it before each run.
            _applicationWorker.RunWorkerCompleted += ApplicationWorkerCompleted;
            _offsiteWorker.RunWorkerCompleted += OffsiteWorkerCompleted;
        }

        /// <summary>
        /// Blocks the calling thread: it restores local state and then runs MainLoop until Stop is
        /// called from another thread.
        /// </summary>
        public void Start()
        {
            _logger.Info("quadaNia Client Version: {0}", Assembly.GetExecutingAssembly().GetName().Version);
            _logger.Debug("Start() quadaNia Client Worker starting.");

            _localRepository.Save("LastEndpoint", "");
            // The stored id, so the two messages below name this computer; it is reset and loaded
            // again further down.
            Guid.TryParse(_localRepository.GetSetting("ComputerId"), out _computerId);
            // A non-empty EnergyShutdown setting is reported as a resume after energy shutdown and
            // then deleted, so each value is reported only once.
            if (!string.IsNullOrEmpty(_localRepository.GetSetting("EnergyShutdown")))
            {
                _localRepository.DeleteSetting("EnergyShutdown");
                _logger.Info("Computer resumed after energy shutdown");
                _serverRepository.Log(LogType.Information, "Computer resumed after energy shutdown.", _computerId);
            }

            // MainLoop writes ApplicationChangeRestart when a reboot for an application is pending
            // while a user is logged on. Finding it here logs the restart and deletes the value.
            if (!string.IsNullOrEmpty(_localRepository.GetSetting("ApplicationChangeRestart")))
            {
                _localRepository.DeleteSetting("ApplicationChangeRestart");
                _logger.Info("Computer restarted due to application installation/uninstallation.");
                _serverRepository.Log(LogType.Information, "Computer restarted due to application installation/uninstallation.", _computerId);
            }

            //Subscribe to power  mode changes
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            // Runtime state is reset before the stored settings are read. _computerId goes back to
            // empty, and GetStoredSettings reloads it from the local store.
            _computerId = Guid.Empty;
            _installingApplication = false;
            _pendingForReboot = false;
            _pendingEnergyShutdown = false;
            _includeInventoryTaskInNextWork = false;
            _pendingEnergyShutdownReportTime = Globals.EmptyDate;
            _lastBlockedApplicationReportTime = Globals.EmptyDate;
            _lastInventoryTime = Globals.EmptyDate;
            _shouldStop = false;
            _doNotRestart = false;
            _doNotInstall = false;
            // The version must be known before the first GetSettings call, which sends it to the
            // server.
            _clientVersion = SaveClientVersion();

            CleanMountDir();

            // GetStoredSettings must run before EnforcePolicies and MaintainTasks, because both
            // walk _tasks and this is where _tasks is loaded. This lets policies and task
            // schedules take effect before the server is reached.
            GetStoredSettings();
            EnforcePolicies();
            MaintainTasks();
            MainLoop();
        }

        /// <summary>
        /// Raised by SystemEvents on power changes. On resume the EnergyShutdown marker is removed,
        /// so the next Start does not report it as a resume after energy shutdown.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            _logger.Info("Computer changed power mode: {0}", e.Mode.ToString());
            if (e.Mode == PowerModes.Resume)
            {
                if (_localRepository.GetSetting("EnergyShutdown") != null)
                {
                    _localRepository.DeleteSetting("EnergyShutdown");
                }
                _logger.Info("Resumed from a suspended state");
            }
        }

        /// <summary>
        /// Sets the stop flag and stops metering at once. MainLoop notices the flag within about
        /// one second, after any pass already running.
        /// </summary>
        public void Stop()
        {
            _logger.Debug("Stop() About to stop.");
            _shouldStop = true;

            StopMetering();
        }

        /// <summary>
        /// Runs in two phases selected by wakeupStep. Step 0 repeats until the computer has an id
        /// and settings and, if not yet Ready, has finished the first-run phase; step 1 then polls
        /// for work every _updateFrequency seconds. Each one-second tick only checks whether the
        /// wake-up time has come, so wakeup sets the real polling interval.
        /// </summary>
        public void MainLoop()
        {
            int wakeupStep = 0;
            // The first pass waits _startupTimeout seconds (30 unless a value is stored).
            var wakeup = GetNextWakeUp(_startupTimeout);
            // Set to now so that the first step-1 pass also updates the offsite status.
            DateTime offsiteDue = DateTime.Now;

            _logger.Debug("MainLoop()");

            while (!_shouldStop)
            {
                // This one-second tick is also the longest delay before a Stop call is noticed.
                Thread.Sleep(1000);
                try
                {
                    #region Wakeup loop control
                    if (wakeup > DateTime.Now)
                    {
                        continue;
                    }
                    _logger.Debug("MainLoop() UpdateFrequency: {0}", _updateFrequency);
                    #endregion

                    #region Tasks and application waiting for a reboot

                    // With a reboot pending and nobody logged on, the machine restarts at once.
                    // With a user logged on it does not restart here; ApplicationChangeRestart is
                    // saved only if it is not already set, so the message is logged on the first
                    // such pass only.
                    if (_pendingForReboot)
                    {
                        UserInformation loggedInUser = _systemService.GetLoggedInUser();
                        if (loggedInUser == null)
                        {
                            // A failed restart is only logged. _pendingForReboot stays set, so the
                            // restart is tried again at the next wake-up.
                            if (!_systemService.ShutdownSystem(ShutdownReason.Restart))
                            {
                                _logger.Warn("Failed to reboot the system.");
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(_localRepository.GetSetting("ApplicationChangeRestart")))
                            {
                                string loggedOnText = $"Show restart dialog. User is logged on: {loggedInUser.UserName} (Logon Time: {loggedInUser.LogonTime})";
                                _logger.Info(loggedOnText);
                                _serverRepository.Log(LogType.Information, loggedOnText, _computerId);
                                _localRepository.SaveSetting("ApplicationChangeRestart", _applicationRequireReboot);
                            }
                        }
                    }

                    #endregion

                    switch (wakeupStep)
                    {
                        case 0:

                            // The hardware UUID is saved locally on every startup pass, before any
                            // server call.
                            var uuid = _systemService.GetUUID();
                            _logger.Debug("Mainloop() UUID: {0}", uuid);
                            _localRepository.SaveSetting("UUID", uuid.ToString());

                            // _computerId is empty when no id was stored; GetId asks the server
                            // for one.
                            if (_computerId == Guid.Empty)
                            {
                                if (!GetId())
                                {
                                    // Back-off while no id is returned: 30, 60, 90 and so on up to
                                    // a cap of 500, where 480 + 30 becomes 500. The loop stays in
                                    // step 0.
                                    _updateFrequency = Math.Min(500, _updateFrequency + 30);
                                    _logger.Debug("MainLoop() Failed to get id from server, try again {0} seconds", _updateFrequency);
                                    wakeup = GetNextWakeUp(_updateFrequency);
                                    continue;
                                }
                                else
                                {
                                    _updateFrequency = 30;
                                    wakeup = GetNextWakeUp(_updateFrequency);
                                }
                            }

                            // The registry flags are read on every step-0 pass, retries included.
                            // One-shot flags are deleted once acted on.
                            StartupOptions();

                            if (!GetSettings())
                            {
                                // When settings cannot be fetched, the wait grows by 30 seconds up
                                // to 300, but local work still runs: metering, policies and stored
                                // tasks keep working while the server is unreachable. wakeupStep
                                // stays 0, so the next pass retries.
                                _updateFrequency = Math.Min(300, _updateFrequency + 30);
                                _logger.Debug("MainLoop() Failed to get settings from server, try again in {0} seconds", _updateFrequency);
                                wakeup = GetNextWakeUp(_updateFrequency);
                                UsageMetering();
                                EnforcePolicies();
                                ExecuteTasks();
                                MaintainTasks();
                            }
                            else
                            {
                                // Success resets the back-off. A computer not yet Ready first runs
                                // the first-run phase: a work request, then WSUS handling. WSUS
                                // handling returns false when it has asked for a restart, and the
                                // next attempt is then delayed by 300 seconds.
                                _updateFrequency = 30;
                                wakeup = GetNextWakeUp(_updateFrequency);
                                if (_status < (int)StatusType.Ready)
                                {
                                    if (!GetWork())
                                    {
                                        _updateFrequency = Math.Min(500, _updateFrequency + 30);
                                        _logger.Debug("MainLoop() startUpPhase 0: Problem contacting server, wait {0} seconds.", _updateFrequency);
                                        wakeup = GetNextWakeUp(_updateFrequency);
                                        continue;
                                    }

                                    if (!HandleWsus())
                                    {
                                        _logger.Info("HandleWsus() returned false, wait {0} seconds", 300);
                                        wakeup = GetNextWakeUp(300);
                                        continue;
                                    }
                                }
                                // Reached once the server has answered. If any of these calls
                                // throws, wakeupStep is still 0 and the whole of step 0 runs again
                                // at the next wake-up.
                                GetTeamViewerId();
                                UpdateUltraVncStatus(_computerId);
                                HandleRecoveryPasswordAndTPM();
                                // Step 1 starts five seconds later, overriding the interval
                                // GetWork may have set.
                                wakeupStep = 1;
                                wakeup = GetNextWakeUp(5);
                            }
                            break;
                        case 1:
                            UsageMetering();

                            // The postpone values are emptied before each work request.
                            // HandleApplication writes them again only if the reply still offers a
                            // postponable application, so after a pass they describe only the
                            // latest reply.
                            _localRepository.Save("Postpone", "");
                            _localRepository.Save("PostponeName", "");
                            _localRepository.Save("PostponeAction", "");

                            // On failure the interval grows by 30 seconds up to 500. On success
                            // GetWork has already set it from the server, with a floor of 10
                            // seconds.
                            if (!GetWork())
                            {
                                _updateFrequency = Math.Min(500, _updateFrequency + 30);
                                _logger.Debug("MainLoop(): Problem contacting server, wait {0} seconds.", _updateFrequency);
                            }

                            // The next wake-up is fixed before the local work below, so time spent
                            // on that work counts toward the interval.
                            wakeup = GetNextWakeUp(_updateFrequency);

                            // Policies are evaluated again before tasks run, so the task worker
                            // receives the current DoNotRestart value.
                            EnforcePolicies();

                            ExecuteTasks();

                            MaintainTasks();

                            // offsiteDue is moved forward before the call, so a failing update is
                            // not retried on every pass.
                            if (offsiteDue <= DateTime.Now)
                            {
                                offsiteDue = DateTime.Now.AddSeconds(_offsiteUpdateFrequency);
                                UpdateOffsiteStatus();
                            }

                            break;
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from a pass is logged and the loop continues. wakeup and
                    // wakeupStep keep their values, so the same step runs again at its next due
                    // time.
                    var message = string.Format("MainLoop() Unhandled exception: {0}", Util.GetExceptionMessage(ex));
                    _logger.Error(message);
                    // Messages that start with "InvokeMethod" are only logged locally. All others
                    // also go to the server with the computer name, IP and MAC; zero addresses are
                    // sent when the IP configuration is missing or cannot be read.
                    if (!ex.Message.StartsWith("InvokeMethod"))
                    {
                        string computerName = _systemService.GetComputerName();
                        IpConfiguration ipConfiguration = null;
                        string ipAddress = "0.0.0.0";
                        string macAddress = "00-00-00-00-00-00";
                        try
                        {
                            ipConfiguration = _systemService.GetIPConfiguration();
                            if (ipConfiguration != null && !string.IsNullOrWhiteSpace(ipConfiguration.IpAddress))
                            {
                                macAddress = ipConfiguration.MacAddress;
                                ipAddress = ipConfiguration.IpAddress;
                            }
                        }
                        catch
                        {
                            // do nothin
                        }
                        message = string.Format("{0} Computer Name: '{1}' IP: '{2}' MAC: '{3}' ", message, computerName, ipAddress, macAddress);
                        _serverRepository.Log(LogType.Error, message, _computerId);
                    }
                    
                }
            }
            _logger.Debug("Returning from MainLoop().");
        }

        /// <summary>
        /// Applies BitLocker protectors to the system drive from a recovery password left in
        /// Bitlocker.txt in the product folder. The three protector calls are independent: each has
        /// its own try block, so a failure in one is logged and the next still runs.
        /// </summary>
        private void HandleRecoveryPasswordAndTPM()
        {
            _logger.Debug("HandleRecoveryPasswordAndTPM().");
            var path = Settings.GetQuadaNiaPath() + @"\Bitlocker.txt";

            if (File.Exists(path))
            {
                _logger.Debug($@"HandleRecoveryPasswordAndTPM(). Reading recovery password file.");
                string recoveryKey;

                try
                {
                    recoveryKey = File.ReadAllText(path);
                }
                catch (Exception e)
                {
                    _logger.Error("HandleRecoveryPasswordAndTPM(). Error reading recovery key file: {0}", e.Message);
                    // The file is kept when it cannot be read, so the next startup pass tries
                    // again.
                    return;
                }

                var drive = Settings.GetSystemDrive();

                try
                {
                    _logger.Debug("HandleRecoveryPasswordAndTPM(). ProtectKey with numericalpassword on volume: " + drive);
                    var pwdResult = _systemService.ProtectKeyWithNumericalPassword(drive, recoveryKey);
                    _logger.Info("ProtectKeyWithNumericalPassword on OS drive ({1}) with following result: {0}.", pwdResult, drive);
                }
                catch (Exception e)
                {
                    _logger.Error("HandleRecoveryPasswordAndTPM(). Error calling ProtectKeyWithNumericalPassword: {0} {1}", e.Message, e.StackTrace);
                }

                try
                {
                    _logger.Debug("HandleRecoveryPasswordAndTPM(). ProtectKey with TPM on volume: " + drive);
                    var tpmResult = _systemService.ProtectKeyWithTPM(drive);
                    _logger.Info("ProtectKeyWithTPM on OS drive ({1}) with following result: {0}.", tpmResult, drive);
                }
                catch (Exception e)
                {
                    _logger.Error("HandleRecoveryPasswordAndTPM(). Error calling ProtectKeyWithTPM: {0} {1}", e.Message, e.StackTrace);
                }

                try
                {
                    _logger.Debug("HandleRecoveryPasswordAndTPM(). Enabling KeyProtectors on volume: " + drive);
                    var enableResult = _systemService.EnableKeyProtectors(drive);
                    _logger.Info("EnableKeyProtectors on OS drive ({1}) with following result: {0}.", enableResult, drive);
                }
                catch (Exception e)
                {
                    _logger.Error("HandleRecoveryPasswordAndTPM(). Error calling EnableKeyProtectors: {0} {1}", e.Message, e.StackTrace);
                }

                // The file is deleted after the attempts whatever their outcome. A later pass
                // therefore does not apply it again, unless the delete itself fails.
                _logger.Debug("HandleRecoveryPasswordAndTPM(). Deleting recovery key file.");
                try
                {
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    _logger.Error("HandleRecoveryPasswordAndTPM(). Error deleting recovery key file: {0}", e.Message);
                }
            }
            else
            {
                _logger.Info($@"HandleRecoveryPasswordAndTPM(). No recovery key file found on SOS drive, no protectors added (RecoveryPassword and TPM).");
            }
        }

        /// <summary>
        /// Reads control values under HKLM\SOFTWARE\quadaNia\Client. ResetComputerApplications,
        /// Cleanup and InventoryStartupTask are one-shot: each is acted on and then deleted.
        /// IgnoreEnvironment is read on each call and left in place.
        /// </summary>
        private void StartupOptions()
        {
            if (_systemService.CheckRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\quadaNia\Client", "ResetComputerApplications"))
            {
                _logger.Info("Reset application status");
                _serverRepository.ResetComputerApplications(_computerId);
                _systemService.DeleteRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\quadaNia\Client", "ResetComputerApplications");
            }

            if (_systemService.CheckRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\quadaNia\Client", "Cleanup"))
            {
                _logger.Info("Clean application download folder");
                DeleteAllFiles(Settings.GetDownloadPath());
                _systemService.DeleteRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\quadaNia\Client", "Cleanup");
            }

            if (_systemService.CheckRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\quadaNia\Client", "InventoryStartupTask"))
            {
                _logger.Info("Inventory setup task");
                _includeInventoryTaskInNextWork = true;
                _systemService.DeleteRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\quadaNia\Client", "InventoryStartupTask");
            }

            _ignoreEnvironment = _systemService.CheckRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\quadaNia\Client", "IgnoreEnvironment");
            if (_ignoreEnvironment)
            {
                _logger.Info("Service is set to ignore if system pending for reboot or installation in progress.");
            }
        }

        /// <summary>
        /// Deletes only the files directly in path, not subfolders. A file that cannot be deleted
        /// is logged and skipped. Directory.GetFiles throws when the folder is missing, and that
        /// exception is not caught here.
        /// </summary>
        private void DeleteAllFiles(string path)
        {
            _logger.Debug("DeleteAllFiles() path: {0}", path);
            var files = Directory.GetFiles(path);
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                    if (_logger.IsDebugEnabled)
                    {
                        _logger.Debug("Deleted file: {0}", file);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to delete file: {0} Error: {1}", file, Util.GetExceptionMessage(ex));
                }
            }
        }
        
        /// <summary>
        /// Asks the server for this computer's id from the organization id, hardware UUID, MAC
        /// address and computer name, then stores it locally and in _computerId. Returns false and
        /// leaves _computerId unchanged when the name is blank, the server call throws or the
        /// server returns an empty id.
        /// </summary>
        private bool GetId()
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);

            Guid uuid = _systemService.GetUUID();
            _logger.Debug("GetId() UUID: {0}", uuid);
            _localRepository.SaveSetting("UUID", uuid.ToString());
            String computerName = _systemService.GetComputerName();
            if (String.IsNullOrWhiteSpace(computerName))
            {
                _logger.Warn("GetId() failed to get computer name. Not calling server.");
                return false;
            }
            var ipConfiguration = _systemService.GetIPConfiguration();
            if (ipConfiguration == null)
            {
                _logger.Warn("GetId() failed to get IP Configuration");
            }
            // This MAC is sent when no IP configuration or no IP address is available.
            String macAddress = "00-00-00-00-00-00";
            try
            {
                if (ipConfiguration != null && !String.IsNullOrWhiteSpace(ipConfiguration.IpAddress))
                {
                    macAddress = ipConfiguration.MacAddress;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("GetId() failed to get mac-address: {0}", Util.GetExceptionMessage(ex));
            }            

            // An organization id exists only after an earlier GetSettings saved one; otherwise
            // Guid.Empty is sent. A malformed stored value also leaves it empty, because TryParse
            // does not throw.
            var organizationId = Guid.Empty;
            var tempOrgId = _localRepository.GetSetting("OrganizationId");
            if (!string.IsNullOrWhiteSpace(tempOrgId))
            {
                Guid.TryParse(tempOrgId, out organizationId);
            }

            Guid computerId;
            try
            {
                computerId = _serverRepository.GetComputerId(organizationId, uuid, macAddress, computerName);
            }
            catch (Exception ex)
            {
                _logger.Error("GetId() {0}", Util.GetExceptionMessage(ex));
                return false;
            }

            if (computerId == Guid.Empty)
            {
                _logger.Warn("GetId() ComputerId could not be retrived");
                return false;
            }
            
            _localRepository.SaveSetting("ComputerId", computerId.ToString());
            _computerId = computerId;
            return true;
        }
        
        /// <summary>
        /// Fetches the client settings. Only when they carry an organization id does it store that
        /// id locally and update the WSUS switch and the status. On failure the previous field
        /// values stay.
        /// </summary>
        private bool GetSettings()
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);
            var computerName = _systemService.GetComputerName();
            ClientSettingsData settings;
            try
            {
                settings = _serverRepository.GetSettings(_computerId, computerName, _clientVersion);
            }
            catch (Exception ex)
            {
                _logger.Error("GetSettings() {0}", Util.GetExceptionMessage(ex));
                return false;
            }
            if (settings == null || settings.OrganizationId == Guid.Empty)
            {
                _logger.Warn("GetSettings() Settings could not be retrived.");
                return false;
            }

            _localRepository.SaveSetting("OrganizationId", settings.OrganizationId.ToString());

            _organizationId = settings.OrganizationId;
            _applyWsus = settings.ApplyWsus;
            _status = settings.Status;

            return true;
        }

        /// <summary>
        /// Sends the client status and receives the work for this pass: a task list, an optional
        /// application and the polling interval. Returns false only when there is no reply or an
        /// exception occurs. The tasks are merged and the application handled before the new
        /// interval is taken over.
        /// </summary>
        private bool GetWork()
        {
            _logger.Debug("GetWork()");
            IpConfiguration ipConfig = null;

            UserInformation loggedOnUser = null;
            ClientStatusData clientStatus = null;

            try
            {
                var IPAddress = "0.0.0.0";
                var subnetMask = "0.0.0.0";

                ipConfig = _systemService.GetIPConfiguration();
                if (ipConfig != null)
                {
                    IPAddress = ipConfig.IpAddress;
                    subnetMask = ipConfig.SubnetMask;
                }

                clientStatus = new ClientStatusData
                {
                    Id = _computerId,
                    OrganizationId = _organizationId,
                    IPAddress = IPAddress,
                    SubnetMask = subnetMask,
                };

                loggedOnUser = _systemService.GetLoggedInUser();

                if (loggedOnUser != null)
                {
                    clientStatus.LastLoggedInUser = loggedOnUser.UserName;
                    clientStatus.LastLoggedInDate = loggedOnUser.LogonTime;
                    clientStatus.Sid = loggedOnUser.Sid;
                }

                clientStatus.InstallingApplication = _installingApplication;

                WorkData work = null;
                try
                {
                    work = _serverRepository.GetWork(clientStatus);
                }
                catch (Exception ex)
                {
                    _logger.Warn("GetWork() Problem contacting server: {0}", Util.GetExceptionMessage(ex));
                    work = null;
                }
                
                // A thrown call and a null reply are treated the same way.
                if (work == null)
                {
                    _logger.Info("GetWork() Problem contacting server.");
                    return false;
                }
                _onPremises = work.OnPremises;

                _logger.Debug("GetWork() OnPremises: {0}", _onPremises);

                // The instant-task loop only logs. It has its own catch, so a logging error cannot
                // fail the request.
                if (work.Tasks?.Count() > 0)
                {
                    _logger.Debug("GetWork() Got {0} task(s) from server", work.Tasks.Count);
                    try
                    {
                        foreach (var instantTask in work.Tasks.Where(x => x.Instant == true))
                        {
                            _logger.Debug("GetWork() Got instant task: '{0}' from server", instantTask.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("GetWork() Instant tasks: {0}", Util.GetExceptionMessage(ex));
                    }
                }
                else
                {
                    _logger.Debug("GetWork() Got 0 task(s) from server");
                }

                // The inventory task requested through the registry is added as an instant task
                // due now, so UpdateTasks keeps it only in memory. The flag is cleared only here,
                // after a reply has arrived, so a failed request keeps it for the next one.
                if (_includeInventoryTaskInNextWork)
                {
                    _logger.Info("Including inventory task from registry.");
                    if (work.Tasks == null)
                    {
                        work.Tasks = new List<TaskData>();
                    }
                    work.Tasks.Add(new TaskData
                    {
                        Name = "Inventory startup",
                        FunctionType = (int)FunctionType.Inventory,
                        Instant = true,
                        SchemaStartDate = DateTime.Now,
                        NextRun = DateTime.Now,
                        HasRun = false,
                        Description = "Inventory computers"
                    });
                    _includeInventoryTaskInNextWork = false;
                }

                // Tasks are merged before policies are evaluated, because policies are tasks too.
                // A null task list makes UpdateTasks drop all local tasks.
                UpdateTasks(work.Tasks);
                EnforcePolicies();

                if (_pendingEnergyShutdown)
                {
                    _logger.Debug("GetWork() _pendingEnergyShutdown == true");
                }
                else if (work.Application != null)
                {
                    _logger.Info("GetWork() Handling application: " + work.Application);
                    // For a user-context application, logged-on users are found through the owners
                    // of explorer processes. Processes whose owner cannot be read are skipped. A
                    // SID already handled is skipped too, so a user with several explorer
                    // processes gets one HandleApplication call.
                    if (work.Application.InstallInUserContext)
                    {
                        var procs = Process.GetProcessesByName("explorer");
                        var processedSids = new List<string>();
                        foreach (var proc in procs)
                        {
                            string procOwnerSid, procOwnerUsername;
                            (procOwnerSid, procOwnerUsername) = GetProcessOwnerSid(proc.Id);
                            if (!string.IsNullOrEmpty(procOwnerSid) && !string.IsNullOrEmpty(procOwnerUsername))
                            {
                                if (processedSids.All(h => h != procOwnerSid))
                                {
                                    processedSids.Add(procOwnerSid);
                                    HandleApplication(work.Application, proc.Id, procOwnerSid, procOwnerUsername);
                                }
                            }
                        }
                    }
                    else
                    {
                        HandleApplication(work.Application);
                    }
                }
                // The server's interval is used with a floor of 10 seconds: 5 becomes 10, and 60
                // stays 60.
                _updateFrequency = Math.Max(10, work.UpdateFrequency);
            }
            catch (Exception ex)
            {
                // Unexpected errors are reported to the server with the logged-on user's name,
                // unless the message starts with "InvokeMethod".
                var message = string.Format("GetWork(): {0}", Util.GetExceptionMessage(ex));
                _logger.Error(message);
                if (!ex.Message.StartsWith("InvokeMethod"))
                {
                    _serverRepository.Log(LogType.Error, message, _computerId, Guid.Empty, loggedOnUser?.UserName);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the owner SID and user name of a process through the WMI Win32_Process methods
        /// GetOwner and GetOwnerSid. Each stays an empty string if the process is not found or its
        /// method returns non-zero.
        /// </summary>
        private static (string, string) GetProcessOwnerSid(int processId)
        {
            ManagementObjectCollection mos;
            using (ManagementObjectSearcher query = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + processId))
            {
                mos = query.Get();
            }

            string ownerName = string.Empty;
            string ownerSid = string.Empty;

            foreach (ManagementObject mo in mos.OfType<ManagementObject>())
            {
                string[] methodres = new string[] { string.Empty, string.Empty };

                // InvokeMethod fills the array with the method's out parameters and returns the
                // method's result, where 0 means success. For GetOwner the first out value is the
                // user name.
                if (Convert.ToInt32(mo.InvokeMethod("GetOwner", methodres)) == 0)
                {
                    ownerName = methodres[0];
                }

                string[] methodres2 = new string[] { string.Empty };
                if (Convert.ToInt32(mo.InvokeMethod("GetOwnerSid", methodres2)) == 0)
                {
                    ownerSid = methodres2[0];
                }
            }

            return (ownerSid, ownerName);
        }

        /// <summary>
        /// Fetches UltraVNC settings from the server, writes the supplied UltraVNC.ini next to the
        /// configured executable and reports whether that executable exists. With no path
        /// configured, nothing is written or reported.
        /// </summary>
        private void UpdateUltraVncStatus(Guid computerId)
        {
            _logger.Info("Checking if Ultra VNC exists on drive");

            var vncSettings = _serverRepository.GetUltraVncSettings(computerId);

            if (String.IsNullOrWhiteSpace(vncSettings?.UltraVncExecutablePath))
            {
                _logger.Info("Ultra VNC settings not found. Skipping check.");
                return;
            }

            // Environment variables are expanded and double quotes removed, so a quoted path
            // starting with %ProgramFiles% becomes a plain, expanded path.
            var vncPath = Environment.ExpandEnvironmentVariables(vncSettings.UltraVncExecutablePath).Replace("\"", "");

            var vncEnabled = File.Exists(vncPath);
            var vncDir = Path.GetDirectoryName(vncPath);

            // The ini is written even when the executable is missing. If its folder does not
            // exist, the write fails and is only logged.
            try
            {
                File.WriteAllText(Path.Combine(vncDir, "UltraVNC.ini"), vncSettings.IniFileData, System.Text.Encoding.UTF8);
                _logger.Info("Updated UltraVNC.ini file");
            }
            catch (Exception e)
            {
                _logger.Info("Could not update UltraVNC.ini file: " + Util.GetExceptionMessage(e));
            }

            if (vncEnabled)
            {
                _logger.Info("Ultra VNC is enabled and located at " + vncSettings.UltraVncExecutablePath);
            }
            else
            {
                _logger.Info("Ultra VNC is disabled");
            }

            // A reporting failure is logged at Info level and does not stop startup.
            try
            {
                _serverRepository.SetUltraVncEnabled(_computerId, vncEnabled);
            }
            catch (Exception e)
            {
                _logger.Info("Could not report UltraVNC enabled status to server: " + Util.GetExceptionMessage(e));
            }
        }

        /// <summary>
        /// Keeps the server's TeamViewer id in step with the id read locally, using the stored
        /// TeamViewerId property to detect changes. When the stored setting disables TeamViewer, a
        /// previously stored id is cleared on the server and locally, and nothing more is done.
        /// </summary>
        private void GetTeamViewerId()
        {
            var storedTeamViewerId = _localRepository.GetProperty("TeamViewerId");
            if (!_enableTeamViewer && !string.IsNullOrEmpty(storedTeamViewerId))
            {
                _logger.Info("TeamViewer disabled");
                _serverRepository.SetExtraInformation(_computerId, null);

                _localRepository.Save("TeamViewerId", "");
                _logger.Info("TeamViewer id is cleared");
            }

            if (!_enableTeamViewer) return;

            _teamViewerId = _localRepository.GetTeamViewId();
            // Only a change leads to a server call. A removed id is sent as null and the stored
            // copy emptied; a new or changed id is stored and sent.
            if (_teamViewerId != storedTeamViewerId)
            {
                if (_teamViewerId == null)
                {
                    _logger.Info("TeamViewer id is removed");
                    _serverRepository.SetExtraInformation(_computerId, _teamViewerId);

                    _localRepository.Save("TeamViewerId", "");
                    _logger.Info("Stored TeamViewer id is removed");
                }
                else
                {
                    _logger.Info("TeamViewer id is found");
                    _localRepository.Save("TeamViewerId", _teamViewerId);
                    _serverRepository.SetExtraInformation(_computerId, _teamViewerId);
                    _logger.Info("TeamViewer id is saved");
                }
            }
        }

        /// <summary>
        /// Recursively deletes every subfolder of mount\&lt;user name&gt; beside the entry assembly
        /// and leaves files in that folder alone. Any exception stops the cleanup, even part-way
        /// through, and is logged as a warning.
        /// </summary>
        private void CleanMountDir()
        {
            try
            {
                string mountFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                mountFolder = Path.Combine(mountFolder, "mount");
                mountFolder = Path.Combine(mountFolder, Environment.UserName);
                if (Directory.Exists(mountFolder))
                {
                    _logger.Debug("CleanMountDir() Trying to clean up mount dir at service start, path: {0}", mountFolder);
                    string[] directories = Directory.GetDirectories(mountFolder);

                    if (directories != null && directories.Length > 0)
                    {
                        foreach (string dir in directories)
                        {
                            Directory.Delete(dir, true);
                        }
                    }
                }
                else
                {
                    _logger.Debug("CleanMountDir() Directory does not exist, skipping path: {0}", mountFolder);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("CleanMountDir() {0}", Util.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Saves the running assembly version locally and returns it, or returns an empty string if
        /// the version cannot be read. A failed save is logged and the version is still returned.
        /// </summary>
        private string SaveClientVersion()
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);
            var clientVersion = "";
            try
            {
                clientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                _localRepository.Save("Running Client Version", clientVersion);
            }
            catch (Exception ex)
            {
                _logger.Error("SaveClientVersion() {0}", Util.GetExceptionMessage(ex));
            }

            return clientVersion;
        }

        /// <summary>
        /// Loads the ids, timing values, DoNotCleanMountDir flag, stored tasks and TeamViewer
        /// switch from the local store. Stored ids must be valid GUID text: new Guid throws on
        /// anything else, and the exception leaves Start.
        /// </summary>
        private void GetStoredSettings()
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);
            var computerId = _localRepository.GetSetting("ComputerId");
            if (!string.IsNullOrEmpty(computerId))
            {
                _computerId = new Guid(computerId);
            }

            var organizationId = _localRepository.GetSetting("OrganizationId");
            if (!string.IsNullOrEmpty(organizationId))
            {
                _organizationId = new Guid(organizationId);
            }

            // 30 seconds is used when no value is stored.
            _startupTimeout = _localRepository.GetSetting("StartupTimeout", 30);
            _updateFrequency = _localRepository.GetSetting("UpdateFrequency", 30);

            string doNotCleanMountDir = _localRepository.GetSetting("DoNotCleanMountDir");
            // Any non-empty value turns the flag on.
            _doNotCleanMountDir = !string.IsNullOrEmpty(doNotCleanMountDir);

            _tasks = _localRepository.GetTasks();

            _enableTeamViewer = true;
            // TeamViewer stays enabled unless the stored value is "disable" in any letter case.
            var storedTeamViewer = _localRepository.GetSetting("TeamViewer", true)?.ToLower();
            if (storedTeamViewer == "disable")
            {
                _enableTeamViewer = false;
            }
            
        }

        /// <summary>
        /// Uses local time, like every wake-up and timeout in this class.
        /// </summary>
        private DateTime GetNextWakeUp(int seconds)
        {
            return DateTime.Now.AddSeconds(seconds);
        }

        /// <summary>
        /// Empties the four values HandleApplication uses to track processes that block an
        /// installation.
        /// </summary>
        private void ClearRegistryProcesses()
        {
            _localRepository.Save("ProcessesBlockingApplicationId", "");
            _localRepository.Save("ProcessesBlockingApplicationName", "");
            _localRepository.Save("ProcessesTimeout", "");
            _localRepository.Save("ProcessesToClose", "");
        }

        /// <summary>
        /// Decides whether a server-offered application can be installed or uninstalled now, and if
        /// so starts or queues it on the application worker. Each blocking check overwrites
        /// message, so only the last reason found is logged, but any non-empty message stops the
        /// install near the end. Postponable applications, and running blocking processes under
        /// Ignore, WaitForUser or a still-failing Close, return earlier without that log.
        /// </summary>
        private void HandleApplication(ApplicationData application, int? processId = null, string sid = "", string username = "")
        {
            // For a user-context install, the server is asked whether this user already has the
            // application; if so, the call ends silently. This check comes before the energy
            // shutdown test.
            if (application.Action == ActionType.Install && application.InstallInUserContext && _serverRepository.GetApplicationStatusForUser(_computerId, application.Id, sid).IsInstalled)
            {
                return;
            }

            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);

            if (_pendingEnergyShutdown)
            {
                _logger.Debug("HandleApplication _pendingEnergyShutdown == true");
                return;
            }


            string message = string.Empty;

            // Only machine-context installs are blocked by a running install. User-context ones
            // pass and are queued below.
            if (_installingApplication && !application.InstallInUserContext)
            {
                message = string.Format("HandleApplication() '{0}' Busy, an application is currently beeing installed.", application.Name);
            }

            if (_doNotInstall)
            {
                message = string.Format("HandleApplication() Unable to install application: '{0}' due to policy DoNotInstall.", application.Name);
            }

            // Under DoNotRestart only applications that need no reboot are installed.
            if (_doNotRestart && application.Reboot != (byte)RebootMode.None)
            {
                message = string.Format("HandleApplication() Unable to install application: '{0}' due to policy DoNotRestart.", application.Name);
            }

            // A running installation and a pending reboot do not block when IgnoreEnvironment is
            // set in the registry.
            if (_systemService.InstallationInProgress() && !_ignoreEnvironment)
            {
                message = string.Format("HandleApplication() Unable to install application: '{0}' another installation is in progress.", application.Name);
            }

            if (_pendingForReboot || _systemService.PendingReboot())
            {
                if (!_ignoreEnvironment)
                {
                    string statusText = "install";
                    if (application.Action == ActionType.Uninstall)
                    {
                        statusText = "uninstall";
                    }
                    message = string.Format("HandleApplication() Unable to {1} application: '{0}' the system is waiting for a reboot.", application.Name, statusText);
                }
            }

            // A postponable application is never started here. Its id, name and action are saved
            // as Postpone, PostponeName and PostponeAction, and the method returns before any
            // blocking message is logged.
            if (application.IsPostponable)
            {
                _localRepository.Save("Postpone", $"{application.Id}");
                _localRepository.Save("PostponeName", application.Name);
                _localRepository.Save("PostponeAction", application.Action.ToString());
                return;
            }

            // A failed pre-install WMI query is reported to the server, and also per user for
            // user-context installs, on every call that sees it. The install is then blocked
            // through message.
            if (!string.IsNullOrEmpty(application.PreInstallWMIQuery))
            {
                if (!_systemService.RunWMIQuery(application.PreInstallWMIQuery))
                {
                    message = string.Format("HandleApplication() Unable to install application: '{0}' the WMI query for the application returned no results.", application.Name);
                    _serverRepository.ApplicationReport(_computerId, application.Id, application.Action, (int)ExitCause.WMIDetectionFailed);
                    if (application.InstallInUserContext)
                    {
                        _serverRepository.ApplicationReportUser(_computerId, application.Id, application.Action, (int)ExitCause.WMIDetectionFailed, sid, username);
                    }
                }
            }

            // Blocking-process state is kept across calls in the local store: the application id,
            // its name and a deadline of now plus ProcessesTimeout minutes. Example: first seen at
            // 10:00 with a timeout of 15, the deadline is 10:15. A call for the same application
            // after 10:15 reports ProcessesBlockedInstallation, clears the state and returns, so
            // the next call starts a new 15-minute wait.
            if (!string.IsNullOrWhiteSpace(application.ProcessesNotAllowedToRun))
            {
                var runningprocess = _systemService.IsProcessesActive(application.ProcessesNotAllowedToRun);
                if (runningprocess.Length > 0)
                {
                    var blockingApplicationId = _localRepository.GetProperty("ProcessesBlockingApplicationId");
                    if (string.IsNullOrWhiteSpace(blockingApplicationId))
                    {
                        _localRepository.Save("ProcessesBlockingApplicationId", $"{application.Id}");
                        _localRepository.Save("ProcessesBlockingApplicationName", application.Name);
                        _localRepository.Save("ProcessesTimeout", DateTime.Now.AddMinutes(application.ProcessesTimeout).ToString());

                    }
                    else if (blockingApplicationId.ToLower() == application.Id.ToString().ToLower())
                    {
                        // The deadline is parsed back from text written with ToString, so both use
                        // the current culture's date format.
                        var timeout = DateTime.Parse(_localRepository.GetProperty("ProcessesTimeout"));
                        if (DateTime.Now > timeout)
                        {
                            _serverRepository.ApplicationReport(_computerId, application.Id, application.Action, (int)ExitCause.ProcessesBlockedInstallation);
                            if (application.InstallInUserContext)
                            {
                                _serverRepository.ApplicationReportUser(_computerId, application.Id, application.Action, (int)ExitCause.ProcessesBlockedInstallation, sid, username);
                            }
                            message = string.Format("HandleApplication() Unable to install application: '{0}'. Application specified processes blocking the installation (closing timeout).", application.Name);
                            _logger.Info(message);
                            _serverRepository.Log(LogType.Information, message, _computerId);
                            ClearRegistryProcesses();
                            return;
                        }
                    }
                    else
                    {
                        // Another application takes over the blocking state, with a new deadline
                        // and an empty ProcessesToClose list.
                        _localRepository.Save("ProcessesBlockingApplicationId", $"{application.Id}");
                        _localRepository.Save("ProcessesBlockingApplicationName", application.Name);
                        _localRepository.Save("ProcessesTimeout", DateTime.Now.AddMinutes(application.ProcessesTimeout).ToString());
                        _localRepository.Save("ProcessesToClose", "");
                    }

                    // What happens next depends on the mode. Ignore returns without installing
                    // while the processes run. Close kills them and continues only if none are
                    // left. WaitForUser saves their names, joined with ';', as ProcessesToClose
                    // and returns. Any other mode goes on to the install.
                    if (application.RunningProcessesMode == (int)RunningProcessesMode.Ignore) return;
                    if (application.RunningProcessesMode == (int)RunningProcessesMode.Close)
                    {
                        var processestoclose = string.Join(";", runningprocess.Select(s => s));
                        _systemService.KillProcesses(processestoclose);
                        runningprocess = _systemService.IsProcessesActive(application.ProcessesNotAllowedToRun);
                        if (runningprocess.Length > 0)
                        {
                            return;
                        }
                    }
                    if (application.RunningProcessesMode == (int)RunningProcessesMode.WaitForUser)
                    {
                        _localRepository.Save("ProcessesToClose", string.Join(";", runningprocess.Select(s => s)));
                        return;
                    }
                }
                else //No running processes that might block the application
                {
                    ClearRegistryProcesses();
                }
            }
            else //No processes to block application
            {
                ClearRegistryProcesses();
            }

            // A blocked install is logged locally on every call but sent to the server at most
            // once an hour. Example: a report at 09:00 suppresses further reports until a call at
            // or after 10:00.
            if (!string.IsNullOrEmpty(message))
            {
                _logger.Info(message);
                if (_lastBlockedApplicationReportTime == Globals.EmptyDate || _lastBlockedApplicationReportTime <= DateTime.Now.AddHours(-1))
                {
                    _serverRepository.Log(LogType.Information, message, _computerId);
                    _lastBlockedApplicationReportTime = DateTime.Now;
                }
                return;
            }

            // From here the install goes ahead. The throttle is reset and the busy flag set before
            // the worker starts, so the next GetWork already reports an install in progress.
            _lastBlockedApplicationReportTime = Globals.EmptyDate;
            _installingApplication = true;

            // will not show anything if silent installation
            if (!application.IsSilentInstall)
            {
                message = application.Action == ActionType.Install ? $"Installing {application.Name} ({application.Version})"
                                                         : $"Uninstalling {application.Name} ({application.Version})";
                // The Action value set here is emptied again in ApplicationWorkerCompleted. Silent
                // installs leave it untouched.
                _localRepository.Save("Action", message);
            }
            else
            {
                _logger.Info("Application is installing silently. Omitting from informing tray client.");
            }

            // A busy worker gets the request appended to the queue as an ApplicationWorkItem;
            // otherwise the worker's properties are set and the worker is started.
            if (_applicationWorker.IsRunning)
            {
                applicationWorkQueue.Add(new ApplicationWorkItem
                {
                    Application = application,
                    ProcessId = processId,
                    ComputerId = _computerId,
                    DoNotCleanMountDir = _doNotCleanMountDir,
                    Sid = sid,
                    Username = username
                });
            }
            else
            {
                _applicationWorker.ProcessId = processId;
                _applicationWorker.Application = application;
                _applicationWorker.ComputerId = _computerId;
                _applicationWorker.DoNotCleanMountDir = _doNotCleanMountDir;
                _applicationWorker.Sid = sid;
                _applicationWorker.Username = username;
                _applicationWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Reports the result of a finished application run, arms a pending reboot for
        /// RebootMode.Automatic, then starts the next queued install. Cancellation and errors are
        /// only logged; nothing is reported to the server for them.
        /// </summary>
        private void ApplicationWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);
            try
            {
                if (e.Cancelled)
                {
                    _logger.Info("ApplicationWorkerCompleted() ApplicationWorker was canceled");
                }
                else if (e.Error != null)
                {
                    _logger.Error("ApplicationWorkerCompleted() ApplicationWorker exception: " + e.Error.ToString());
                }
                else
                {
                    var result = e.Result as ApplicationResult;

                    if (result is object)
                    {
                        _logger.Info("ApplicationWorkerCompleted() ApplicationWorker completed: " + result.ApplicationName);
                        // An Enforced result was reported before its program ran (the program reboots), the others here.
                        if (result.RebootMode != RebootMode.Enforced)
                        {
                            _serverRepository.ApplicationReport(_computerId, result.ApplicationId, result.Action, result.ExitCode);
                            if (result.InstallInUserContext)
                            {
                                _serverRepository.ApplicationReportUser(_computerId, result.ApplicationId, result.Action, result.ExitCode, result.Sid, result.Username);
                            }
                        }

                        // For an automatic reboot, the name comes from the worker's current
                        // Application. MainLoop performs the restart at its next wake-up.
                        if (result.RebootMode == RebootMode.Automatic)
                        {
                            _applicationRequireReboot = _applicationWorker.Application.Name;
                            _serverRepository.Log(LogType.Information, $"{(result.Action == ActionType.Install ? "Installed" : "Uninstalled")} application {result.ApplicationName} require reboot. Reboot initiated!"
                            , _computerId);
                            _pendingForReboot = true;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error("ApplicationWorkerCompleted(): {0}", Util.GetExceptionMessage(ex));
            }
            finally
            {
                // The busy flag stays true when more installs are waiting, because one is started
                // just below.
                _installingApplication = applicationWorkQueue.Count > 0;
                _localRepository.Save("Action", "");
            }


            // First in, first out: the oldest item is started and then removed. It carries the
            // computer id and mount-dir flag captured when it was queued.
            if (applicationWorkQueue.Count > 0)
            {

                var item = applicationWorkQueue[0];
                _applicationWorker.ProcessId = item.ProcessId;
                _applicationWorker.Application = item.Application;
                _applicationWorker.ComputerId = item.ComputerId;
                _applicationWorker.DoNotCleanMountDir = item.DoNotCleanMountDir;
                _applicationWorker.Sid = item.Sid;
                _applicationWorker.Username = item.Username;
                _applicationWorker.RunWorkerAsync();
                applicationWorkQueue.Remove(item);
            }
        }

        /// <summary>
        /// Runs at most once an hour. It brings three things in line with the MeteringEnabled
        /// setting: the server-side start record, the local MeteringStarted marker and the services
        /// running in this process. _nextRun moves forward before anything can fail, so a failed
        /// server call is retried an hour later.
        /// </summary>
        public void UsageMetering()
        {
            // When stopping, running metering is shut down, but the method still goes on to the
            // hourly check.
            if (_shouldStop)
            {
                if (_meteringStarted)
                {
                    StopMetering();
                }
            }

            if (DateTime.Now > _nextRun)
            {
                _nextRun = DateTime.Now.AddMinutes(60);

                // A missing or unparsable MeteringEnabled reads as false. An unparsable or empty
                // MeteringStarted reads as DateTime.MinValue, meaning no start is recorded.
                bool.TryParse(_localRepository.GetSetting("MeteringEnabled", true), out bool meteringEnabled);
                DateTime.TryParse(_localRepository.GetProperty("MeteringStarted"), out DateTime meteringStartDate);

                // Turning on: an open-ended usage record (end DateTime.MaxValue) is reported, then
                // the start time is stored. If the report throws, nothing is stored and the
                // services are not started this hour.
                if (meteringEnabled && meteringStartDate == DateTime.MinValue)
                {
                    try
                    {
                        _logger.Debug("Activating Usage Metering");
                        _serverRepository.ReportComputerUsage(_computerId, DateTime.Now, DateTime.MaxValue);
                        _localRepository.Save("MeteringStarted", DateTime.Now.ToString());
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Failed to report start of usage metering. Errormessage: {0}", Util.GetExceptionMessage(ex));
                        return;
                    }

                    _logger.Info("Usage metering activated");
                    _serverRepository.Log(LogType.Information, "Usage metering activated", _computerId);
                }

                // Turning off: the local database is removed, open records are closed with
                // DateTime.MinValue and the marker is cleared. A failure returns before the
                // services are stopped.
                if (!meteringEnabled && meteringStartDate > DateTime.MinValue)
                {
                    try
                    {
                        _logger.Debug("Deactivating Usage Metering. Remove localdatabase and close open values");
                        _localDbRepository.RemoveLocalDatabase();
                        _logger.Info("Removed local database");

                        _serverRepository.ReportComputerUsage(_computerId, DateTime.Now, DateTime.MinValue);
                        _logger.Info("Closed open usage metering records");

                        _localRepository.Save("MeteringStarted", "");

                        _logger.Info("Metering start date cleared");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Failed to report end of usage metering. Errormessage: {0}", Util.GetExceptionMessage(ex));
                        return;
                    }

                    _logger.Info("Usage metering deactivated");
                    _serverRepository.Log(LogType.Information, "Usage metering deactivated", _computerId);
                }

                // Finally, the in-process services follow the setting. Example: after a restart
                // with metering on and a stored start date, both blocks above are skipped and
                // _meteringStarted is false, so InitMetering runs.
                if (_meteringStarted == meteringEnabled)
                {
                    return;
                }

                if (!meteringEnabled)
                {
                    StopMetering();
                }
                else
                {
                    InitMetering();
                }
            }
        }

        /// <summary>
        /// Closes the local usage record only if metering was running, then stops the three
        /// services and clears the flag. Called from Stop and UsageMetering, so it may run when
        /// nothing was started.
        /// </summary>
        private void StopMetering()
        {
            if (_meteringStarted)
            {
                _localDbRepository.SetClientUsageEnd();
            }

            _applicationInventoryService?.Stop();
            _applicationUsageService?.Stop();
            _reportService?.Stop();
            _meteringStarted = false;
        }

        /// <summary>
        /// The local database is set up before any service starts, and the report service gets the
        /// computer id before Start. The same name dictionary goes to the inventory and usage
        /// services. Always returns true.
        /// </summary>
        private bool InitMetering()
        {
            _logger.Info("Metering started");
            _meteringStarted = true;

            _localDbRepository.InitDb();

            var measureFiles = LoadApplicationNames();

            _applicationInventoryService.Start(measureFiles);

            _reportService.ClientId = _computerId;
            _reportService.Start();

            _applicationUsageService.Start(measureFiles);
            return true;
        }

        /// <summary>
        /// Builds a case-insensitive set of names from the comma-separated MeasureFiles setting,
        /// each with a null value. Example: "Word.exe, excel.exe,WORD.EXE" gives the keys
        /// "word.exe" and "excel.exe". A missing or empty setting gives an empty dictionary.
        /// </summary>
        private Dictionary<string, object> LoadApplicationNames()
        {
            var applicationNames = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            string measureFiles = _localRepository.GetSetting("MeasureFiles", true);

            if (string.IsNullOrEmpty(measureFiles))
            {
                return applicationNames;
            }

            foreach (string name in measureFiles.Split(','))
            {
                if (!applicationNames.ContainsKey(name.ToLower().Trim()))
                {
                    applicationNames.Add(name.ToLower().Trim(), null);
                }
            }

            return applicationNames;
        }

        /// <summary>
        /// Asks the server for this computer's platform. With offline installation enabled the
        /// offsite files are refreshed; otherwise they are deleted. Returns false when no platform
        /// comes back; MainLoop does not use the result.
        /// </summary>
        private bool UpdateOffsiteStatus()
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);
            PlatformData platformData = _serverRepository.GetPlatform(_computerId);
            if (platformData == null)
            {
                return false;
            }
            if (platformData.InstallOffline)
            {
                var computersettings = _serverRepository.GetComputerSettings(_computerId);
                return UpdateOffsiteFiles(platformData, computersettings);
            }
            else
            {
                RemoveOffsiteFiles();
            }
            return true;
        }

        /// <summary>
        /// Deletes the three offsite files. File.Delete does not throw for a missing file, but one
        /// failure skips the remaining deletes.
        /// </summary>
        private void RemoveOffsiteFiles()
        {
            try
            {
                File.Delete(Settings.GetQuadaNiaPath() + @"\offsite.upk");
                File.Delete(Settings.GetQuadaNiaPath() + @"\unattend.rsp");
                File.Delete(Settings.GetQuadaNiaPath() + @"\unattend.xml");
            }
            catch (Exception e)
            {
                _logger.Error("RemoveOffsiteFiles() {0}", Util.GetExceptionMessage(e));
            }
        }

        /// <summary>
        /// Writes the unattend file from the computer settings and starts an image download when
        /// the local image's CRC differs from the server's. It then writes offsite.upk, describing
        /// the platform, the unattend file and the unattend file's CRC.
        /// </summary>
        private bool UpdateOffsiteFiles(PlatformData platformData, string settings)
        {
            string unattenFileName = "unattend.xml";
            string unattenDestination = @"C:\Windows\Panther";
            // Autopilot platforms use unattend.rsp with C:\sysprep as destination; all other types
            // use unattend.xml with C:\Windows\Panther.
            if (platformData.Type == (int)ImageType.Autopilot)
            {
                unattenFileName = "unattend.rsp";
                unattenDestination = @"C:\sysprep";
            }
            // The unattend file is written before its CRC is taken, so UnattendCRC in offsite.upk
            // matches the file just written.
            File.WriteAllText(Settings.GetQuadaNiaPath() + @"\" + unattenFileName, settings);

            string localImagePath = Settings.GetPlatformDownloadPath(Settings.GetPlatformImagePath(platformData.SetupParameters));
            string localImageCRC = string.Empty;
            if (File.Exists(localImagePath))
            {
                localImageCRC = Crc32.GetFileCRC(localImagePath);
            }
            string localUnattendCRC = string.Empty;
            if (File.Exists(Settings.GetQuadaNiaPath() + @"\" + unattenFileName))
            {
                localUnattendCRC = Crc32.GetFileCRC(Settings.GetQuadaNiaPath() + @"\" + unattenFileName);
            }

            // A missing image gives an empty CRC, which differs from the server's, so a download
            // starts. While a download is already running, the call returns before offsite.upk is
            // rewritten.
            if (localImageCRC != platformData.CRC)
            {
                if (_downloadingImage)
                {
                    _logger.Debug("Busy, an image is currently beeing downloaded.");
                    return true;
                }
                _downloadingImage = true;
                _localRepository.Save("Action", "Downloading offsite image");
                _offsiteWorker.ComputerId = _computerId;
                _offsiteWorker.Platform = platformData;
                _offsiteWorker.RunWorkerAsync();
            }

            // offsite.upk is rebuilt on each call that gets here, dated yyyy-MM-dd with today's
            // date, even while the download it refers to is still running.
            var iniHandler = new IniHandler();
            iniHandler.AddCategory("General");
            iniHandler.AddValue("General", "Updated", DateTime.Now.Date.ToString("yyyy-MM-dd"));

            iniHandler.AddCategory("Platform");
            iniHandler.AddValue("Platform", "Command", platformData.SetupCommand);
            iniHandler.AddValue("Platform", "Parameters", platformData.SetupParameters);
            iniHandler.AddValue("Platform", "Path", platformData.Path);
            iniHandler.AddValue("Platform", "CRC", platformData.CRC);
            iniHandler.AddValue("platform", "Unattend", unattenFileName);
            iniHandler.AddValue("Platform", "UnattendDestination", unattenDestination);
            iniHandler.AddValue("Platform", "UnattendCRC", localUnattendCRC);

            IniHandler.WriteIni(iniHandler, Settings.GetQuadaNiaPath() + @"\offsite.upk");

            return true;
        }

        /// <summary>
        /// The download flag and the Action text are cleared in finally. A cancelled, failed or
        /// successful download therefore all let the next UpdateOffsiteFiles start a new one if the
        /// CRC still differs.
        /// </summary>
        private void OffsiteWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);
            try
            {
                if (e.Cancelled)
                {
                    _logger.Info("OffsiteWorkerCompleted() OffsiteWorker was canceled");
                    return;
                }
                if (e.Error != null)
                {
                    _logger.Error("OffsiteWorkerCompleted() OffsiteWorker exception: " + e.Error.ToString());
                }
                else
                {
                    _logger.Info("OffsiteWorkerCompleted() WorkerOffsite completed updating offsite platform image");
                }

            }
            catch (Exception ex)
            {
                _logger.Error("OffsiteWorkerCompleted(): {0}", Util.GetExceptionMessage(ex));
            }
            finally
            {
                _downloadingImage = false;
                _localRepository.Save("Action", "");
            }
        }

        /// <summary>
        /// First-run update phase, run only while the computer is not yet Ready. It installs
        /// Windows updates and restarts until a search finds none, then marks the computer Ready
        /// and removes the InProgress startup entries. It restarts once more if InProgress.exe is
        /// still running, and returns false whenever it has asked for a restart.
        /// </summary>
        private bool HandleWsus()
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);
            bool isFinished = false;
            bool rebootRequired = false;

            if (_applyWsus)
            {
                _logger.Info("HandleWsus() WSUS enabled in quadaNia.");
                // The status is set to WaitingForWSUS on every attempt, before the limit check.
                _serverRepository.SetStatus(_computerId, (int)StatusType.WaitingForWSUS);

                // Update cycles are counted across restarts. Once the stored counter is above 10,
                // the computer is set Ready without further updating.
                if (_localRepository.GetSetting(WSUSUPDATECOUNTER, 0) > 10)
                {
                    _logger.Info("HandleWsus() Computer applied updates to many times. Proceed without further updating.");
                    _serverRepository.Log(LogType.Information, "Computer applied updates to many times. Proceed without further updating.", _computerId);
                    _serverRepository.SetStatus(_computerId, (int)StatusType.Ready);
                    return true;
                }

                // A failed WSUS run increments WSUSFailedCounter and restarts after a 20 second
                // wait. On the fifth recorded failure it gives up and sets Ready instead.
                if (!WsusUpdater(ref isFinished, ref rebootRequired))
                {
                    int counter = _localRepository.GetSetting(WSUSFAILEDCOUNTER, 0);
                    counter++;
                    _localRepository.SaveSetting(WSUSFAILEDCOUNTER, counter);
                    string message = $"Failed to connect WSUS server. Computer pending for restart. Counter={counter}";
                    _logger.Error($"HandleWsus() {message}");
                    _serverRepository.Log(LogType.Error, message, _computerId);

                    if (counter == 5)
                    {
                        _logger.Info("HandleWsus() Computer failed to connect WSUS server to many times. Proceed without further retries.");
                        _serverRepository.Log(LogType.Information, "Computer failed to connect WSUS server to many times. Proceed without further retries.", _computerId);
                        _serverRepository.SetStatus(_computerId, (int)StatusType.Ready);
                        return true;
                    }

                    _systemService.Wait(20);
                    _systemService.ShutdownSystem(ShutdownReason.Restart);
                    return false;
                }
                // isFinished is true only when the search found nothing, so any installed batch
                // leads to a restart and a new search on the next start. The update counter limits
                // how many such cycles happen.
                if (rebootRequired || !isFinished)
                {
                    int counter = _localRepository.GetSetting(WSUSUPDATECOUNTER, 0);
                    counter++;
                    _localRepository.SaveSetting(WSUSUPDATECOUNTER, counter);
                    var message = $"Computer restarted due to applied update(s). Counter={counter}";
                    _logger.Info($"HandleWsus() {message}");
                    _serverRepository.Log(LogType.Information, message, _computerId);
                    _systemService.Wait(3);
                    _systemService.ShutdownSystem(ShutdownReason.Restart);
                    return false;
                }

                _logger.Info("HandleWsus() All necessary updates applied.");
                _serverRepository.Log(LogType.Information, "All necessary updates applied.", _computerId);
            }
            else
            {
                _logger.Info("HandleWsus() WSUS not enabled in quadaNia.");
            }

            // Reached when all updates are applied, the cycle limit is hit or WSUS is disabled.
            _serverRepository.SetStatus(_computerId, (int)StatusType.Ready);

            // The InProgress shortcut in the all-users Startup folder and its Run value are
            // removed, so InProgress is not launched at the next logon.
            string inProgressLink = "\"" + Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%") + "\\Start Menu\\Programs\\Startup\\InProgress.lnk\"";
            _systemService.ExecuteCommand($"DEL /Q " + inProgressLink);
            _systemService.DeleteRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "InProgress");

            _systemService.Wait(1);
            // After a one-second wait, a still-running InProgress.exe leads to a restart and a
            // false result.
            if (_systemService.IsProcessActive("InProgress.exe") || rebootRequired)
            {
                _systemService.ShutdownSystem(ShutdownReason.Restart);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Searches for uninstalled software updates through the Windows Update Agent COM API,
        /// downloads them, installs those that downloaded and reports through the ref flags.
        /// Returns false only when an exception occurs. isFinished becomes true only when the
        /// search returns nothing, and rebootRequired comes from the installation result.
        /// </summary>
        private bool WsusUpdater(ref bool isFinished, ref bool rebootRequired)
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);
            try
            {
                // The COM objects are created from class ids and cast to the WUApiLib interop
                // types.
                WUApiLib.UpdateSession session = (WUApiLib.UpdateSession)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE")));

                WUApiLib.UpdateCollection collection;
                WUApiLib.UpdateCollection update_list;
                WUApiLib.UpdateDownloader downloader;

                collection = (WUApiLib.UpdateCollection)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("13639463-00DB-4646-803D-528026140D88")));
                update_list = (WUApiLib.UpdateCollection)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("13639463-00DB-4646-803D-528026140D88")));
                downloader = (WUApiLib.UpdateDownloader)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("5BAF654A-5A07-4264-A255-9FF54C7151E7")));

                isFinished = false;
                rebootRequired = false;

                WUApiLib.ISearchResult sr;
                WUApiLib.IUpdate update;
                WUApiLib.IInstallationResult installresult;

                string dl = "WsusUpdater() Downloading updates:\r\n";
                // Search criteria in the agent's query syntax: updates that are not installed and
                // of type Software.
                sr = session.CreateUpdateSearcher().Search("IsInstalled=0 and Type='Software'");
                if (sr.Updates.Count == 0)
                {
                    isFinished = true;
                    return true;
                }

                for (int i = 0; i < sr.Updates.Count; i++)
                {
                    update = sr.Updates[i];
                    dl += update.Title + "\r\n";
                    collection.Add(update);
                }

                _logger.Info(dl);
                _serverRepository.Log(LogType.Information, string.Format("Download {0} update(s)", collection.Count), _computerId);

                downloader = session.CreateUpdateDownloader();
                downloader.Updates = collection;
                downloader.Download();

                string inst = "WsusUpdater() Installing updates:\r\n";
                // Only updates that reached IsDownloaded are added to the install list.
                for (int i = 0; i < sr.Updates.Count; i++)
                {
                    update = sr.Updates[i];
                    if (update.IsDownloaded)
                    {
                        inst += update.Title + "\r\n";
                        update_list.Add(update);
                    }
                }
                _logger.Info(inst);
                _serverRepository.Log(LogType.Information, string.Format("Install {0} update(s)", update_list.Count), _computerId);
                WUApiLib.IUpdateInstaller installer = session.CreateUpdateInstaller();
                installer.Updates = update_list;
                installresult = installer.Install();
                rebootRequired = installresult.RebootRequired;

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("WsusUpdater() {0}", Util.GetExceptionMessage(ex));
                return false;
            }
        }

        /// <summary>
        /// Merges the server's task list into _tasks and the local store. Local tasks missing from
        /// the server list are deleted. A known task is updated only when its SequenceNumber
        /// changed, so unchanged tasks keep their local LastRun, NextRun and HasRun. New tasks are
        /// added, and instant tasks are kept in memory only.
        /// </summary>
        private void UpdateTasks(List<TaskData> serverTasks)
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);
            if (serverTasks == null)
            {
                serverTasks = new List<TaskData>();
            }

            // ToList takes a snapshot, so _tasks can be changed while the removed tasks are
            // deleted.
            var removedTasks = _tasks.Where(t => !serverTasks.Any(x => x.Id == t.Id)).ToList();

            if (removedTasks?.Count > 0)
            {
                foreach (TaskData removedTask in removedTasks)
                {
                    _logger.Debug("Delete local stored task. Task name: {0}", removedTask.Name);
                    _localRepository.DeleteTask(removedTask.Id);
                    _tasks.Remove(removedTask);
                }
            }

            TaskData storedTask = null;
            foreach (TaskData serverTask in serverTasks)
            {
                // SingleOrDefault throws if _tasks holds two entries with the same Id; that
                // exception reaches GetWork's handler.
                storedTask = _tasks.SingleOrDefault(x => x.Id == serverTask.Id);
                if (storedTask is object)
                {
                    if (serverTask.SequenceNumber != storedTask.SequenceNumber)
                    {
                        // The server data is copied onto the existing object, so the entry in
                        // _tasks stays the same object. The next run is then recomputed from the
                        // new data.
                        TaskUtils.Copy(storedTask, serverTask);
                        TaskUtils.SetNextRun(storedTask);

                        if (!storedTask.Instant)
                        {
                            _localRepository.SaveTask(storedTask);
                        }
                    }
                }
                else
                {
                    storedTask = new TaskData();

                    TaskUtils.Copy(storedTask, serverTask);
                    TaskUtils.SetNextRun(storedTask);

                    if (!storedTask.Instant)
                    {
                        _localRepository.SaveTask(storedTask);
                    }
                    _tasks.Add(storedTask);
                }
            }

            MaintainTasks();
        }

        /// <summary>
        /// Reschedules tasks and persists changed NextRun values, then runs the energy-shutdown
        /// timers while a shutdown is pending. It is called from Start, from UpdateTasks and from
        /// the MainLoop passes, so it can run twice in one step-1 pass.
        /// </summary>
        private void MaintainTasks()
        {
            _logger.Debug("MaintainTasks()");

            try
            {
                foreach (var task in _tasks)
                {
                    // A true result means TaskUtils changed NextRun, and only then is the store
                    // written. An exception stops this loop but not the energy checks below.
                    if (TaskUtils.Reschedule(task) == true)
                    {
                        _logger.Debug("MaintainTasks() Reschedule task: '{0}'", task.Name);
                        _localRepository.SetTaskNextRun(task.Id, task.NextRun);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("MaintainTasks() {0}", Util.GetExceptionMessage(ex));
            }

            if (_pendingEnergyShutdown)
            {
                _logger.Debug("Pending for Energy Shutdown");
                var resetTimer = false;
                string resetMessage = string.Empty;

                // Between 3 and 4 minutes after the shutdown was reported, the EnergyShutdown
                // setting is deleted. A call outside that minute does nothing here.
                if(DateTime.Now > _pendingEnergyShutdownReportTime.AddMinutes(3))
                {
                    if (DateTime.Now < _pendingEnergyShutdownReportTime.AddMinutes(4))
                    {
                        if (_localRepository.GetSetting("EnergyShutdown") != null)
                        {
                            _logger.Debug("Delete Energyshutdown registry setting.");
                            _localRepository.DeleteSetting("EnergyShutdown");
                        }
                    }
                }
                
                _logger.Debug("Has pending shutdown timed out? Timeout time: {0}", _pendingEnergyShutdownReportTime.AddHours(6));
                // After 6 hours of waiting, the pending shutdown is abandoned. Example: reported
                // at 20:00, a call after 02:00 resets it.
                if (DateTime.Now > _pendingEnergyShutdownReportTime.AddHours(6))
                {
                    resetMessage = string.Format("System had been pending {0} hours for energy shutdown. Energy shutdown has been aborted", 6);
                    resetTimer = true;
                }

                _logger.Debug("Is system restored from hibernation or suspend? RoundTripTime: {0} RoundTrip Timeout: {1}", _roundTripTime, _roundTripTime.AddSeconds(30));
                // _roundTripTime holds the previous call's time, and a gap of more than 30 seconds
                // between two calls is taken as a resume from sleep or hibernation. Example:
                // previous call at 10:00:00 and this one at 10:00:45 give a 45 second gap, so the
                // shutdown is aborted. The first call after the flag is set has no previous time
                // and only records one.
                if (_roundTripTime != Globals.EmptyDate && DateTime.Now > _roundTripTime.AddSeconds(30))
                {
                    resetMessage = string.Format("System assumed to be restored from hibernation or suspend. (timeout trigger {0} seconds) Energy shutdown has been aborted.", 30);
                    resetTimer = true;
                    _localRepository.DeleteSetting("EnergyShutdown");
                }

                // The time is stored here and set back to EmptyDate if the shutdown is aborted, so
                // a later pending shutdown starts with no previous time.
                _roundTripTime = DateTime.Now;

                if (resetTimer)
                {
                    _logger.Info(resetMessage);
                    _roundTripTime = Globals.EmptyDate;
                    _pendingEnergyShutdownReportTime = Globals.EmptyDate;
                    _pendingEnergyShutdown = false;
                    _serverRepository.Log(LogType.Information, resetMessage, _computerId);
                }
            }
        }

        /// <summary>
        /// Runs each due task through the task worker. A due task that finds the worker busy is
        /// pushed back one minute. A task that starts is marked as run, with NextRun at
        /// Globals.MaxDate until it is rescheduled. Nothing runs while an energy shutdown is
        /// pending.
        /// </summary>
        private void ExecuteTasks()
        {
            if (_pendingEnergyShutdown)
            {
                return;
            }
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);
            DateTime time = DateTime.Now;
            // Tells TaskUtils whether the polling interval is longer than 30 seconds.
            bool updateFrequencyOverLimit = _updateFrequency > 30;

            foreach (var task in _tasks)
            {
                var shouldRun = TaskUtils.CheckIfTimeToRun(task, time, updateFrequencyOverLimit);
                if (!shouldRun)
                {
                    _logger.Debug("Skipping task {0}. Has Run already: {1}. Next planned run: {2}", task.Name, task.HasRun, task.NextRun.ToString());
                }
                else
                {
                    _logger.Debug("ExecuteTasks() Attempting to start task: '{0}'", task.Name);

                    // After one task has started in this pass, later due tasks in the same loop
                    // reach this check and move back one minute while IsBusy reports true.
                    if (_taskWorker.IsBusy())
                    {
                        // If the task is executed too early to run with event based methods, change lastrun time back so that the event will trigger it later.
                        task.LastRun = time;
                        task.HasRun = false;
                        task.NextRun = DateTime.Now.AddMinutes(1);
                        _localRepository.SetTaskNextRun(task.Id, DateTime.Now.AddMinutes(1));
                        _logger.Info("Backgroundworker is Busy. Rescheduling {0} 1 minutes from now.", task.Name);
                    }
                    else
                    {
                        // Executing task, when finished we need to update stored tasks with correct lastrun.
                        task.LastRun = time;
                        task.NextRun = Globals.MaxDate;
                        task.HasRun = true;
                        // Non-instant tasks also record the run in the local store; instant tasks
                        // live only in memory.
                        if (!task.Instant)
                        {
                            _localRepository.SetTaskLastRun(task.Id, time);
                            _localRepository.SetTaskNextRun(task.Id, Globals.MaxDate);
                        }

                        // Some instant tasks need action before the worker runs. Shutdown, WakeUp
                        // and Restart are acknowledged to the server first. CancelTask, and
                        // VncStart without a user name, return from the whole method, so no worker
                        // starts and the remaining tasks wait for the next pass.
                        if (task.Instant)
                        {
                            FunctionType taskType = (FunctionType)task.FunctionType;
                            switch (taskType)
                            {
                                case FunctionType.Individual:
                                    //do nothing
                                    break;
                                case FunctionType.Shutdown:
                                case FunctionType.WakeUp:
                                case FunctionType.Restart:
                                    _serverRepository.InstantTaskReport(_computerId, task.Id, true, "Initialize shutdown or restart");
                                    break;
                                // Asks a running install to stop through the application worker
                                // and its system service, and reports whether there was one.
                                case FunctionType.CancelTask:
                                    if (_installingApplication && _applicationWorker != null)
                                    {
                                        _applicationWorker.AbortInstallation = true;
                                        if (_applicationWorker.SystemService != null)
                                        {
                                            _applicationWorker.SystemService.AbortExecution = true;
                                        }
                                        _serverRepository.InstantTaskReport(_computerId, task.Id, true, "Trying to cancel application installation.");
                                    }
                                    else
                                    {
                                        _serverRepository.InstantTaskReport(_computerId, task.Id, true, "No installation in progress.");
                                    }
                                    return;
                                case FunctionType.VncStart:
                                    // Publishes a start message on the channel of the user named
                                    // in ClientParameter. A publish failure is logged, and the
                                    // task still goes on to the task worker.
                                    string username = task?.ClientParameter ?? "";

                                    if (string.IsNullOrWhiteSpace(username))
                                    {
                                        _logger.Error("ExecuteTasks() Cannot publish VNC Start command without a user name");
                                        return;
                                    }
                                    try
                                    {
                                        _publisherService.PublishUser(_computerId, username, Messages.StartUltraVnc);
                                        _logger.Info("ExecuteTasks() Successfully published VNC Start command on user channel for user " + username);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Error($"ExecuteTasks() Failed to publish VNC Start command on user channel for user {username}: {ex} ");
                                    }
                                    break;
                            }
                        }

                        _logger.Info("Backgroundworker is free. Executing Task {0}.", task.Name);
                        _taskWorker.Task = task;
                        _taskWorker.ComputerId = _computerId;
                        _taskWorker.DoNotRestart = _doNotRestart;
                        // Removing the handler before adding it keeps exactly one
                        // TaskWorkerCompleted subscription, however many tasks have run.
                        _taskWorker.RunWorkerCompleted -= TaskWorkerCompleted;
                        _taskWorker.RunWorkerCompleted += TaskWorkerCompleted;
                        _taskWorker.RunWorkerAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Reports an instant task's outcome to the server and, if the result asks for it, enters
        /// the pending energy shutdown state. Cancelled or failed runs return after logging and
        /// report nothing.
        /// </summary>
        private void TaskWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);
            try
            {
                if (e.Cancelled)
                {
                    _logger.Info("TaskWorkerCompleted() TaskWorker operation was canceled");
                    return;
                }
                if (e.Error != null)
                {
                    _logger.Error("TaskWorkerCompleted() TaskWorker exception: " + e.Error.ToString());
                    return;
                }

                _logger.Debug("TaskWorkerCompleted() TaskWorker completed without errors.");
                var result = e.Result as TaskResult;

                if (result is object)
                {
                    _logger.Debug("TaskWorkerCompleted() Task \"{0}\" finished", result.TaskName);
                    // Only instant tasks report to the server. A reporting failure is a warning
                    // and does not skip the shutdown check below.
                    if (result.Instant)
                    {
                        try
                        {
                            _serverRepository.InstantTaskReport(_computerId, result.TaskId, result.Success, result.Message);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn("TaskWorkerCompleted: Error reporting to server: {0}", Util.GetExceptionMessage(ex));
                        }
                    }

                    // The time recorded here drives MaintainTasks' 3-4 minute, 30 second and 6
                    // hour checks.
                    if (result.PendingShutdown)
                    {
                        _pendingEnergyShutdown = true;
                        _pendingEnergyShutdownReportTime = DateTime.Now;
                        var message = $"Computer pending for energy shutdown. No tasks or application changes will be executed.";
                        _logger.Info(message);
                        _serverRepository.Log(LogType.Information, message, _computerId);
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error("TaskWorkerCompleted(): {0}", Util.GetExceptionMessage(ex));
            }
        }
        /// <summary>
        /// Recomputes DoNotInstall and DoNotRestart from the Policy and UpdateWindow tasks. Both
        /// flags are cleared first, so a flag is true only while a matching task is active now. An
        /// exception part-way through leaves only the flags set so far.
        /// </summary>
        private void EnforcePolicies()
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name);
            DateTime now = DateTime.Now;
            _doNotInstall = false;
            _doNotRestart = false;
            try
            {
                foreach (var task in _tasks)
                {
                    switch (task.SchemaTypeValue)
                    {
                        case SchemaType.Policy:
                            _logger.Debug("EnforcePolicies() Checking if Policy \"{0}\" should be applied", task.Name);

                            // Policy tasks apply across their full date and time range, both ends
                            // included.
                            if (task.SchemaStartDate <= now && task.SchemaEndDate >= now)
                            {
                                SetPolicyFlag((FunctionType)task.FunctionType);
                            }
                            break;

                        case SchemaType.UpdateWindow:
                            _logger.Debug("EnforcePolicies() Checking if Policy \"{0}\" should be applied", task.Name);

                            // UpdateWindow tasks compare only the time of day, both ends included,
                            // so the window repeats daily. Example: with 08:00-17:00, a call at
                            // 12:30 on any day sets the flag.
                            TimeSpan nowTime = now.TimeOfDay;
                            TimeSpan startTime = task.SchemaStartDate.TimeOfDay;
                            TimeSpan endTime = task.SchemaEndDate.TimeOfDay;

                            if (nowTime >= startTime && nowTime <= endTime)
                            {
                                SetPolicyFlag((FunctionType)task.FunctionType);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("EnforcePolicies() {0}", Util.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Only DoNotRestart and DoNotInstall set a flag; other function types are ignored.
        /// </summary>
        private void SetPolicyFlag(FunctionType functionType)
        {
            switch (functionType)
            {
                case FunctionType.DoNotRestart:
                    _logger.Debug("Setting _doNotShutdown to true");
                    _doNotRestart = true;
                    break;

                case FunctionType.DoNotInstall:
                    _logger.Debug("Setting _doNotInstallApplications to true");
                    _doNotInstall = true;
                    break;
            }
        }

        /// <summary>
        /// Holds what the application worker needs for one queued install, captured when the
        /// request was queued.
        /// </summary>
        private class ApplicationWorkItem
        {
            public int? ProcessId { get; set; }
            public ApplicationData Application { get; set; }
            public Guid ComputerId { get; set; }
            public bool DoNotCleanMountDir { get; set; }
            public string Sid { get; internal set; }
            public string Username { get; internal set; }
        }
    }
}
