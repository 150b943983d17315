/*
 * Polls, on a background thread, the local repository and the Windows status of a named service,
 * and turns what it reads into events for the tray UI. Start sets up the subscriber task and
 * launches StartWork, which waits STARTUP_TIMEOUT_SECONDS and then calls Watch about every second
 * until Stop sets _shouldStop. Each Watch pass reads installation progress, processes to close, a
 * postponable application, the service status with its action message, and energy shutdown and
 * restart requests, raising the matching open, close or change events. Handlers run on the worker
 * thread.
 */
using System;
using System.Threading;

using System.ServiceProcess;
using Quadania.Client.Repository;
using Ninject.Extensions.Logging;
using Quadania.Client.Infrastructure.Commands;
using Quadania.Client.Infrastructure.CommandHandlers;
using Quadania.Client.Infrastructure.Services;
using Quadania.Common;

namespace Quadania.Client.NewTray
{
    public partial class Worker : IWorker
    {
        /// <summary>
        /// Shutdown true asks handlers to prepare the energy shutdown. False, raised six hours
        /// later, aborts it.
        /// </summary>
        public class EnergyArgs : EventArgs
        {
            public EnergyArgs(bool shutdown)
            {
                Shutdown = shutdown;
            }
            public bool Shutdown { get; set; }
        }
        /// <summary>
        /// ApplicationName holds the raw ApplicationChangeRestart setting value.
        /// </summary>
        public class RestartArgs : EventArgs
        {
            public RestartArgs(string applicationName)
            {
                ApplicationName = applicationName;
            }
            public string ApplicationName { get; set; }
        }

        /// <summary>
        /// ShowTooltip is false only when the status changes from StopPending to Running.
        /// </summary>
        public class StatusChangedArgs : EventArgs
        {
            public StatusChangedArgs(ServiceControllerStatus statusCode, string statusMessage, bool showTooltip)
            {
                StatusCode = statusCode;
                StatusMessage = statusMessage;
                ShowTooltip = showTooltip;
            }
            public bool ShowTooltip { get; set; }
            public ServiceControllerStatus StatusCode { get; set; }

            public string StatusMessage { get; }
        }

        /// <summary>
        /// Action is the number parsed from the PostponeAction property.
        /// </summary>
        public class PostponeApplicationArgs : EventArgs
        {
            public PostponeApplicationArgs(Guid applicationId,  string applicationName, int action)
            {
                ApplicationId = applicationId;
                ApplicationName = applicationName;
                Action = action;
            }
            public Guid ApplicationId { get; }    

            public string ApplicationName { get; }

            public int Action { get; }
        }

        /// <summary>
        /// Instances sent with InstallationProgressClose carry empty strings and zeros.
        /// </summary>
        public class InstallationProgressArgs : EventArgs
        {
            public InstallationProgressArgs(string installAppName, string installAction, int installProgressBarMax, int installProgressBarValue)
            {
                InstallAppName = installAppName;
                InstallAction = installAction;
                InstallProgressBarMax = installProgressBarMax;
                InstallProgressBarValue = installProgressBarValue;
            }
            public string InstallAppName { get; set; }
            public string InstallAction { get; set; }

            public int InstallProgressBarMax { get; set; }

            public int InstallProgressBarValue { get; set; }
        }

        public class CloseProcessesArgs : EventArgs
        {
            public CloseProcessesArgs(string processesToClose, string processesBlockingApplicationName)
            {
                ProcessesToClose = processesToClose;
                ProcessesBlockingApplicationName = processesBlockingApplicationName;
            }
            public string ProcessesToClose { get; set; }
            public string ProcessesBlockingApplicationName { get; set; }
        }



        private readonly object _lockThis = new object();
        /// <summary>
        /// Names of repository properties read by Watch; they must match the names stored in the
        /// local repository.
        /// </summary>
        private const string APPLICATION_CHANGE = "Action";
        private const string Postponable_Application = "Postpone";
        private const string Postponable_ApplicationName = "PostponeName";
        private const string Postponable_ApplicationAction = "PostponeAction";
        /// <summary>
        /// The first Watch runs this many seconds after Start. Later passes are
        /// WATCH_INTERVAL_SECONDS apart, plus up to one loop sleep.
        /// </summary>
        private const int STARTUP_TIMEOUT_SECONDS = 10;
        private const int WATCH_INTERVAL_SECONDS = 1;
        private readonly ILogger logger;
        
        /// <summary>
        /// Limits logging of status read failures to one message per outage. It is cleared, with a
        /// single "Service back up" message, when a read succeeds again.
        /// </summary>
        private bool _getServiceStatusErrorLogged = false;
        private readonly ILocalRepository _localRepository;
        private  Guid _organizationId;
        private  bool _restart;
        private  string _serviceName;

        private  Guid _computerId;
        private string _username;
        /// <summary>
        /// Time the energy shutdown event was raised, or Globals.EmptyDate when none is pending;
        /// Watch uses it for the six-hour abort.
        /// </summary>
        private DateTime _energyShutdownTime = Globals.EmptyDate;
        private bool _shouldStop;
        private bool _shutdown;
        

        /// <summary>
        /// A single space, so a first pass whose action message is null or empty still counts as a
        /// change.
        /// </summary>
        private string _lastStatusMessage = " ";
        /// <summary>
        /// Starts as StopPending, so a first pass that finds the service Running reports it without
        /// a tooltip; any other first status is reported with one.
        /// </summary>
        private ServiceControllerStatus _lastStatus = ServiceControllerStatus.StopPending;
        /// <summary>
        /// MinValue means the processes dialog was never closed, so the one-minute wait in Watch is
        /// already over.
        /// </summary>
        private DateTime _userClosedProcessesDialogAt = DateTime.MinValue;
        private Thread _workerThread;
        private readonly ISubscriberService _subscriberService;
        private CancellationTokenSource _tokenSource;
        public event EventHandler<RestartArgs> ApplicationChangeRestart;

        public Worker(ILocalRepository localRepository, ILogger logger, ISubscriberService subscriberService)
        {

            _localRepository = localRepository;
            _subscriberService = subscriberService;
            this.logger = logger;
            _tokenSource = new CancellationTokenSource();
        }

        public event EventHandler<EnergyArgs> EnergyShutdown;
         public event EventHandler<StatusChangedArgs> StatusChanged;
        public event EventHandler<PostponeApplicationArgs> PostponableApplication;
        public event EventHandler<InstallationProgressArgs> InstallationProgress;
        public event EventHandler<InstallationProgressArgs> InstallationProgressClose;
        public event EventHandler<CloseProcessesArgs> CloseProcesses;
        public event EventHandler<CloseProcessesArgs> CloseProcessesClose;
        
        public Guid OrganizationId
        {
            set=> _organizationId = value;
        }

        /// <summary>
        /// Read by GetServiceStatus on every Watch pass, so it has to be set before the first pass.
        /// </summary>
        public string ServiceName
        {
            set => _serviceName = value;
        }

        public Guid ComputerId
        {
            set => _computerId = value;
        }

        public string Username
        {
            set => _username = value;
        }

        /// <summary>
        /// Set when the user dismisses the close-processes dialog. Watch holds back CloseProcesses
        /// for one minute after this time.
        /// </summary>
        public DateTime UserClosedProcessesDialogAt
        {
            set => _userClosedProcessesDialogAt = value;
        }

        public void Start()
        {
            SetupSubscriberTask();

            logger.Debug("Worker starts");
            // A background thread does not keep the process alive when the app exits.
            _workerThread = new Thread(StartWork) {IsBackground = true};
            
            _workerThread.Start();
        }

        public void Stop()
        {
            logger.Debug("Worker stops");
            // StartWork sees the flag only after its current one-second sleep, so Stop returns
            // while the thread may still be running a Watch pass.
            _shouldStop = true;
            
            _tokenSource.Cancel();
        }

        /// <summary>
        /// Uses a new ServiceController on each call. If reading the status throws, it returns the
        /// zero default of ServiceControllerStatus, which matches no named status, so Watch sees a
        /// change and raises StatusChanged.
        /// </summary>
        private ServiceControllerStatus GetServiceStatus()
        {
            var sc = new ServiceController(_serviceName);
            var scStatus = new ServiceControllerStatus();
            var getServiceStatusError = false;

            try
            {
                scStatus = sc.Status;
            }
            catch (Exception e)
            {
                if (!_getServiceStatusErrorLogged)
                {
                    logger.Error($"Failed to get service status with following message: {e.Message}");
                    _getServiceStatusErrorLogged = true;
                }
                getServiceStatusError = true;
            }

            if (!getServiceStatusError && _getServiceStatusErrorLogged)
            {
                _getServiceStatusErrorLogged = false;
                logger.Error("Service back up");
            }

            sc.Dispose();
            return scStatus;
        }

        private void StartWork()
        {
            const int sleepMilliseconds = 1000;
            DateTime nextWatch = DateTime.Now.AddSeconds(STARTUP_TIMEOUT_SECONDS);

            while (!_shouldStop)
            {
                // Example: after Start at time T, the loop checks once a second and first calls
                // Watch once the clock passes T+10s. Each pass then sets nextWatch to now+1s, so
                // the next pass comes about one to two seconds later.
                if (DateTime.Now > nextWatch)
                {
                    lock (_lockThis)
                    {
                        Watch();
                    }
                    nextWatch = DateTime.Now.AddSeconds(WATCH_INTERVAL_SECONDS);
                }
                Thread.Sleep(sleepMilliseconds);
            }
        }

        private void Watch()
        {
             bool showToolTip = true;
            ServiceControllerStatus scStatus = GetServiceStatus();


            // A non-empty InstallAppName opens or updates the progress window, but only when both
            // progress numbers parse; otherwise nothing is raised that pass. An empty name raises
            // InstallationProgressClose on every pass.
            var message = _localRepository.GetProperty("InstallAppName");

            if (!string.IsNullOrEmpty(message))
            {
                var action = _localRepository.GetProperty("InstallAction");
                int max, value;

                if (int.TryParse(_localRepository.GetProperty("InstallProgressBarValue"), out value) &&
                    int.TryParse(_localRepository.GetProperty("InstallProgressBarMax"), out max))
                {
                    InstallationProgress.Invoke(this, new InstallationProgressArgs(message, action, max, value));
                }
            }
            else
            {
                InstallationProgressClose.Invoke(this, new InstallationProgressArgs("", "", 0, 0));
            }

            // The close-processes prompt needs both a blocking application name and a process
            // list. With no name, or a name but no list, CloseProcessesClose is raised on each
            // pass.
            message = _localRepository.GetProperty("ProcessesBlockingApplicationName");

            if (!string.IsNullOrEmpty(message))
            {
                var processes = _localRepository.GetProperty("ProcessesToClose");
                 if (!string.IsNullOrEmpty(processes))
                {
                    // Example: if the dialog was closed at time T, passes up to T+1min skip the
                    // prompt, and the first pass after that raises CloseProcesses again.
                    if (DateTime.Now > _userClosedProcessesDialogAt.AddMinutes(1))
                    {
                        CloseProcesses.Invoke(this, new CloseProcessesArgs(processes, message));
                    }
                }
                else
                {
                    CloseProcessesClose.Invoke(this,new CloseProcessesArgs("","" ));
                }
            }
            else
            {
                CloseProcessesClose.Invoke(this, new CloseProcessesArgs("", ""));
            }

            message = _localRepository.GetProperty(Postponable_Application);

            // Raised again on every pass while the property holds a GUID and PostponeAction a number (the
            // service may not have written it yet), so handlers see repeats.
            if (!string.IsNullOrEmpty(message) && Guid.TryParse(message, out Guid postponableApplicationId) && int.TryParse(_localRepository.GetProperty(Postponable_ApplicationAction), out var postponeAction))
            {
                // PostponeName is passed as read and is not checked for null or empty.
                PostponableApplication.Invoke(this,new PostponeApplicationArgs(postponableApplicationId, _localRepository.GetProperty(Postponable_ApplicationName), postponeAction));
            }

            // The APPLICATION_CHANGE property is the status message. A change in it or in the
            // service status raises StatusChanged once; unchanged passes raise nothing.
            message = _localRepository.GetProperty(APPLICATION_CHANGE);

            if (scStatus != _lastStatus || message != _lastStatusMessage)
            {
                // Example: last status StopPending and now Running reports the change without a
                // tooltip. Every other change shows it.
                if (_lastStatus == ServiceControllerStatus.StopPending && scStatus == ServiceControllerStatus.Running)
                {
                    showToolTip = false;
                }

                _lastStatus = scStatus;
                _lastStatusMessage = message;

                StatusChanged.Invoke(this, new StatusChangedArgs(_lastStatus, _lastStatusMessage, showToolTip));
            }

            // Shutdown and restart requests are read only while neither is in progress. Each one,
            // once found, raises its event and ends the pass. _restart is not cleared anywhere in
            // Watch.
            if (!_shutdown && !_restart)
            {
                var shutdownOrAbort = _localRepository.GetSetting("EnergyShutdown", false);
                  
                // A false value, or one that does not parse, is ignored and the restart check runs
                // instead.
                if (!string.IsNullOrEmpty(shutdownOrAbort) && bool.TryParse(shutdownOrAbort, out var shutdown))
                {
                    if (shutdown)
                    {
                        logger.Info("Prepare for energy shutdown");

                        _shutdown = true;
                        _energyShutdownTime = DateTime.Now;
                        EnergyShutdown.Invoke(this, new EnergyArgs(true));
                        
                        return;
                    }
                }
 
                var restart =_localRepository.GetSetting("ApplicationChangeRestart", false);
                
                // Any non-empty value counts as a request and is passed on as the application
                // name.
                if (!string.IsNullOrEmpty(restart))
                {
                    logger.Info("Prepare for application change restart");
                    
                    _restart = true;
                    ApplicationChangeRestart.Invoke(this, new RestartArgs(restart));

                    return;
                }
            }

            // Example: shutdown raised at time T; the first pass after T+6h raises
            // EnergyShutdown(false), resets the time and clears the flag, so a new request can be
            // picked up on the next pass.
            if (_shutdown && DateTime.Now > _energyShutdownTime.AddHours(6))
            {
                logger.Info($"Prepare to abort energy shutdown. Start: {_energyShutdownTime} Timeout: {_energyShutdownTime.AddHours(6)}");
                EnergyShutdown.Invoke(this, new EnergyArgs(false));
                _energyShutdownTime = Globals.EmptyDate;
                _shutdown = false;
            }
        }
    }
}
