/*
 * Runs the tray client's main window and its notification-area icon. CreateWindow sets up timers,
 * starts the worker that watches a Windows service, builds the tray icon and menu, then shows the
 * window and minimizes it. Worker events come in through handlers that run on the WPF dispatcher
 * and show, update or hide the restart, postpone, installation-progress, close-processes and
 * energy-save windows. Each of those windows is kept in a field, so an existing one is reused or
 * updated instead of duplicated. Service status changes swap or animate the tray icon and raise
 * balloon tips, and a timer polls the server for messages. A named pipe per user keeps one
 * instance running: a second start tells the first one to show itself and then exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using Ninject.Extensions.Logging;
using PubSub.Extension;
using Quadania.Client.NewTray.Interfaces.Factories;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.Messages;
using Quadania.Client.NewTray.Navigation;
using Quadania.Client.Services;
using Quadania.Client.Repository;
using Quadania.Common.DataContract;
using Quadania.Common;
using Application = System.Windows.Application;
using Timer = System.Windows.Forms.Timer;

namespace Quadania.Client.NewTray.Factories
{
    public class MainWindowFactory : IMainWindowFactory
    {
        /// <summary>
        /// Milliseconds a status balloon stays up, passed to ShowBalloonTip by the status handler
        /// and by the Show status menu item.
        /// </summary>
        private const int BALLON_TIMEOUT = 10000;
        /// <summary>
        /// Milliseconds between frames of the working animation; with 16 frames one full cycle
        /// takes 16 × 62 = 992 ms.
        /// </summary>
        private const int ICON_SHIFT_TIMEOUT = 62;
        /// <summary>
        /// After the first tick the message timer polls every 300000 ms, which is every five
        /// minutes.
        /// </summary>
        private const int MESSAGE_GET_INTERVAL = 300000;
        /// <summary>
        /// The first message poll happens this many milliseconds (10 s) after the timers start;
        /// MessageTimer_Tick then switches to the longer interval.
        /// </summary>
        private const int MESSAGE_POPUP_TIMEOUT = 10000;
        /// <summary>
        /// Every sixth poll asks the server for all messages rather than only unread ones; at
        /// five-minute polls that is every 30 minutes.
        /// </summary>
        private const int MESSAGE_SHOW_FACTOR = 6;
        /// <summary>
        /// Windows service name handed to the worker in SetupWorker.
        /// </summary>
        private const string SERVICENAME = "quadaNia Client 4";
        private readonly IEnergySaveWindowFactory _energySaveWindowFactory;
        private readonly ILocalRepository _localRepository;
        private readonly ILogger _logger;
        private readonly IMessageWindowFactory _messageWindowFactory;
        private readonly IRestartWindowFactory _restartWindowFactory;
        private readonly IServerRepository _serverRepository;

        private readonly ISettingsHelper _settings;
        /// <summary>
        /// Recent balloon texts, ten at most, which the status handler checks so it does not repeat
        /// a balloon it has already shown.
        /// </summary>
        private readonly List<string> _messages = new List<string>();

        /// <summary>
        /// Cached computer id; Guid.Empty means it has not been read yet or could not be read (see
        /// ComputerId).
        /// </summary>
        private Guid _computerId;
        private IEnergySaveWindow _energySaveWindow;
        /// <summary>
        /// Next frame of _serviceWorking to show; it wraps to 0 after the last frame and is not
        /// reset when the animation stops.
        /// </summary>
        private int _iconIndex;
        /// <summary>
        /// Counts polls since the last full fetch; GetMessages sets it back to 0.
        /// </summary>
        private int _messageIntervalCount;
        private Timer _messageTimer;
        private IMessageWindow _messageWindow;
        private NotifyIcon _notifyIcon;
        private IRestartWindow _restartWindow;
        private IPostponeInstallationWindow _postponeWindow;
        private IInstallationProgressWindow _installationProgressWindow;
        private ICloseProcessesWindow _closeProcessesWindow;
        private Icon _serviceRunning;
        private Icon _serviceStopped;
        private Icon[] _serviceWorking;
        private DispatcherTimer _serviceWorkingTimer;
        private readonly IMainWindow _window;
        private readonly IWorker _worker;
        private MenuItem messageMenuItem;
        private readonly INavigation _navigation;
        private readonly IPostponeWindowFactory _postponeWindowFactory;
        private readonly IInstallationProgressWindowFactory _installProgressWindowFactory;
        private readonly ICloseProcessesWindowFactory _closeProcessesWindowFactory;
        /// <summary>
        /// Together with _postponedAction, holds the application and action the user last dismissed
        /// in the postpone window; a request for the same pair is ignored until a 60-second timer
        /// clears them.
        /// </summary>
        private Guid _postponedApplication = Guid.Empty;
        private int _postponedAction;
        /// <summary>
        /// Set once the main window has closed; the pipe loop reads it on the pipe thread.
        /// </summary>
        private bool isClosing;
        private NamedPipeServerStream pipeServerStream;
        private Thread _serverThread;
        private readonly ISystemService _systemService;

        /// <summary>
        /// Only stores the dependencies; no window, timer or worker is set up until CreateWindow
        /// runs.
        /// </summary>
        public MainWindowFactory(INavigation navigation, ILogger logger, ISettingsHelper settings, IMainWindow window,
            IWorker worker, IServerRepository serverRepository, ILocalRepository localRepository,
            IMessageWindowFactory messageWindowFactory, IEnergySaveWindowFactory energySaveWindowFactory,
            IRestartWindowFactory restartWindowFactory, IPostponeWindowFactory postponeWindowFactory,
            IInstallationProgressWindowFactory installProgressWindowFactory, ICloseProcessesWindowFactory closeProcessesWindowFactory,
            ISystemService systemService)
        {
            _logger = logger;
            _settings = settings;
            _window = window;
            _worker = worker;
            _messageWindowFactory = messageWindowFactory;
            _energySaveWindowFactory = energySaveWindowFactory;
            _restartWindowFactory = restartWindowFactory;
            _serverRepository = serverRepository;
            _localRepository = localRepository;
            _navigation = navigation;
            _postponeWindowFactory = postponeWindowFactory;
            _installProgressWindowFactory = installProgressWindowFactory;
            _closeProcessesWindowFactory = closeProcessesWindowFactory;
            _systemService = systemService;
        }

        /// <summary>
        /// Reads the computer id from settings on first use and caches it. When the read throws,
        /// the id stays Guid.Empty and a ComputerIdStatus.Missing message is published. Because the
        /// cache is still empty, the next access tries again and publishes again. Callers treat
        /// Guid.Empty as a reason to skip their work.
        /// </summary>
        private Guid ComputerId
        {
            get
            {
                if (_computerId == Guid.Empty)
                {
                    try
                    {
                        _computerId = _settings.ComputerId();
                    }
                    catch
                    {
                        _computerId = Guid.Empty;
                        this.Publish<ComputerIdStatus>(ComputerIdStatus.Missing);
                    }

                    return _computerId;
                }

                return _computerId;
            }
        }

        /// <summary>
        /// Act on a received pipe command
        /// </summary>
        /// <param name="command">The command</param>
        private void ActOnPipeCommand(EPipeCommands command)
        {
            // The pipe thread blocks here until the UI thread has run the command, since WPF
            // window objects are used on their dispatcher thread; Background priority lets pending
            // input and rendering run first.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(() =>
            {
                switch (command)
                {
                    case EPipeCommands.None:
                        break;

                    case EPipeCommands.Hide:
                        _window.Hide();
                        break;

                    case EPipeCommands.Show:
                        // Show is ignored when settings hide the main window, matching
                        // ShowMainWindow.
                        if (_settings.ShowMyquadaNia())
                        {
                            // Going through Minimized first makes the change to Normal a real
                            // state change even if the window was already Normal, so StateChanged
                            // fires and HandleStateChanged puts the window back in the taskbar.
                            _window.WindowState = WindowState.Minimized;
                            _window.WindowState = WindowState.Normal;
                            _window.Visibility = Visibility.Visible;
                        }
                        break;

                    case EPipeCommands.Close:
                        // Once the window has closed, Close is not called on it again.
                        if (!isClosing)
                            _window.Close();
                        break;
                }
            }));
        }

        /// <summary>
        /// Window has finished loading
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // checking if already an instance is runned
            if (CheckIsRunning())
            {
                // This process is the second instance. It has already asked the first one to show
                // itself, so it closes its own window and ends.
                _window.Close();
                Application.Current.Shutdown();
                return;
            }

            // launching the server on a background thread, so that its wait for a connection does
            // not keep the process alive after shutdown
            _serverThread = new Thread(new ParameterizedThreadStart(PipeServer)) { IsBackground = true };
            _serverThread.Start();

            // Flags shutdown for the pipe loop. The loop only checks the flag after
            // WaitForConnection returns, and its background thread does not keep the process alive
            // meanwhile.
            _window.Closed += (a, b) =>
            {
                this.isClosing = true;

            };

        }

        /// <summary>
        /// Chek if an instance of this program is already called
        /// </summary>
        /// <returns>True if already a process is running</returns>
        bool CheckIsRunning()
        {
            // Probes the pipe of an instance run by the same user, since PipeName includes the
            // user. Only a timeout after 1000 ms counts as "not running"; any other exception from
            // Connect propagates to Window_Loaded.
            NamedPipeClientStream pClient = new NamedPipeClientStream(PipeName);
            try
            {
                pClient.Connect(1000);
            }
            catch (System.TimeoutException)
            {
                // No response so assume no instance runnning
                pClient.Dispose();
                return false;
            }

            // Tell other instance to display UI
            pClient.WriteByte((byte)EPipeCommands.Show);
            pClient.Dispose();

            return true;
        }

        /// <summary>
        /// Order matters here. SetupTimers runs first because the worker's status handler stops and
        /// starts _serviceWorkingTimer, and SetupNotifyIcon creates the icon whose text and image
        /// that handler changes.
        /// </summary>
        public void CreateWindow()
        {
            _window.WindowState = WindowState.Normal;
            SetupTimers();
            SetupWorker();
            SetupNotifyIcon();

            _window.Closing += Closing;
            _window.Loaded += (sender, args) => _navigation.GoToInformationPage();
            _window.Loaded += new RoutedEventHandler(Window_Loaded);

            // Showing the window leads to Loaded, which runs the single-instance check, starts the
            // pipe server and opens the information page; the window is then minimized so it
            // starts in the tray.
            _window.Show();
            _window.WindowState = WindowState.Minimized;

            // Page navigation messages set the content and the selected entry in both menus; an
            // options entry that matches the page is enabled.
            _window.Subscribe<NavigateToPage>(p =>
            {
                _window.DataContext.Content = p.Page;
                _window.DataContext.SelectedItem = _window.DataContext.GetItem(p.Page);
                _window.DataContext.SelectedOptionsItem = _window.DataContext.GetOptionsItem(p.Page);

                if (_window.DataContext.SelectedOptionsItem != null)
                    _window.DataContext.SelectedOptionsItem.IsEnabled = true;
            });

            // ToggleMainWindow messages set the window state directly.
            _window.Subscribe<ToggleMainWindow>(p => { _window.WindowState = p.State; });
        }

        /// <summary>
        /// These worker handlers run their window work through Dispatcher.Invoke, so it executes on
        /// the UI thread and the worker's raising call waits until it is done.
        /// </summary>
        private void _worker_EnergyShutdown(object sender, Worker.EnergyArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => ShowEnergyForm(e.Shutdown));
        }

        private void _worker_Postpone(object sender, Worker.PostponeApplicationArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => ShowPostponeWindow(e));
        }

        private void _worker_InstallationProgress(object sender, Worker.InstallationProgressArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => ShowInstallationProgressWindow(e));
        }
        private void _worker_InstallationProgressClose(object sender, Worker.InstallationProgressArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => HideInstallationProgressWindow(e));
        }
        private void _worker_CloseProcesses(object sender, Worker.CloseProcessesArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => ShowCloseProcessesWindow(e));
        }
        private void _worker_CloseProcessesClose(object sender, Worker.CloseProcessesArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => HideCloseProcessesWindow(e));
        }
        /// <summary>
        /// Maps a service status to a tray icon, a balloon type and a balloon text. It logs the
        /// status locally and to the server, then decides whether to show a balloon. Nothing
        /// happens while no computer id is known.
        /// </summary>
        private void _worker_StatusChanged(object sender, Worker.StatusChangedArgs e)
        {
            if (ComputerId == Guid.Empty)
                return;

            var icon = _serviceStopped;
            var iconType = ToolTipIcon.Info;
            var message = string.Empty;

            // The animation stops on every status change and starts again below only when a
            // running state carries a progress message.
            _serviceWorkingTimer.Stop();

            switch (e.StatusCode)
            {
                case ServiceControllerStatus.StartPending:
                case ServiceControllerStatus.Running:
                case ServiceControllerStatus.ContinuePending:
                    // A running state with a message means the service reports work in progress,
                    // so the message is shown and the icon animates. Without a message it is a
                    // plain running status: it is logged to the server as a service start and
                    // shows no balloon.
                    if (!string.IsNullOrEmpty(e.StatusMessage))
                    {
                        message = e.StatusMessage;
                        _serviceWorkingTimer.Start();
                    }
                    else
                    {
                        e.ShowTooltip = false;
                        message = Resources.LocalizedText.ClientRunning;
                        _serverRepository.Log((int)ESoftwareEventType.ClientServiceStarted, message,
                            ComputerId, Guid.Empty, System.Environment.UserName);
                    }
                    icon = _serviceRunning;
                    _logger.Info(message);
                    break;
                case ServiceControllerStatus.Stopped:
                case ServiceControllerStatus.StopPending:
                    icon = _serviceStopped;
                    iconType = ToolTipIcon.Warning;
                    message = Resources.LocalizedText.ClientStopped;
                    _serverRepository.Log((int)ESoftwareEventType.ClientServiceStopped, message,
                        ComputerId, Guid.Empty, System.Environment.UserName);
                    _logger.Warn(message);
                    break;
                case ServiceControllerStatus.PausePending:
                case ServiceControllerStatus.Paused:
                    icon = _serviceStopped;
                    iconType = ToolTipIcon.Warning;
                    message = Resources.LocalizedText.ClientPaused;
                    _serverRepository.Log((int)ESoftwareEventType.ClientServiceStopped, message,
                        ComputerId, Guid.Empty, System.Environment.UserName);
                    _logger.Warn(message);
                    break;
                // A status of 0, which is not a named ServiceControllerStatus value, is handled as
                // the service being missing.
                case 0:
                    icon = _serviceStopped;
                    iconType = ToolTipIcon.Error;
                    message = Resources.LocalizedText.ClientMissing;
                    _serverRepository.Log((int)ESoftwareEventType.ClientServiceMissing, message,
                        _computerId, Guid.Empty, System.Environment.UserName);
                    _logger.Fatal(message);
                    break;
                // Any other status is reported as a client error.
                default:
                    icon = _serviceStopped;
                    iconType = ToolTipIcon.Warning;
                    message = Resources.LocalizedText.ClientError;
                    _serverRepository.Log((int)ESoftwareEventType.ClientServiceError, message,
                        ComputerId, Guid.Empty, System.Environment.UserName);
                    _logger.Error(message);
                    break;
            }

            // The balloon properties are set even when no balloon is shown, so the Show status
            // menu item later displays the latest status.
            _notifyIcon.BalloonTipIcon = iconType;
            _notifyIcon.BalloonTipText = message;
            _notifyIcon.Icon = icon;

            // Suppresses a balloon whose text is contained in one of the last ten shown, for
            // example the same stopped text arriving twice.
            if (_messages.FindIndex(m => m.Contains(message)) >= 0)
                e.ShowTooltip = false;

            // This caps the list before adding. With 10 entries, the oldest (index 0) is removed and
            // the new message is appended, so the list never grows beyond 10.
            if (_messages.Count > 9)
                _messages.RemoveAt(0);

            // Only balloons that are actually shown are remembered. A status suppressed here, or
            // hidden by the ShowPopup setting, can therefore still pop up later.
            if (message.Length > 0 && e.ShowTooltip && _settings.ShowPopup())
            {
                _notifyIcon.ShowBalloonTip(BALLON_TIMEOUT);
               
                _messages.Add(message);
                
            }
            

        }

        /// <summary>
        /// Calls to this method are compiled only in builds that define DEBUG. Its items open the
        /// restart and energy windows and exit the tray.
        /// </summary>
        [Conditional("DEBUG")]
        private void AddDebugMenuItems(ContextMenu iconMenu)
        {
            iconMenu.MenuItems.Add("-");
            iconMenu.MenuItems.Add(new MenuItem("Restart", ShowRestartWindow));
            iconMenu.MenuItems.Add(new MenuItem("Energy Shutdown", ShowEnergyShutdown));
            iconMenu.MenuItems.Add(new MenuItem(Resources.LocalizedText.Exit, Exit));
        }

        /// <summary>
        /// Closing the window is cancelled and turned into minimizing, so the app keeps running in
        /// the tray. Exit follows Close with Application.Shutdown to end the application.
        /// </summary>
        private void Closing(object sender, CancelEventArgs e)
        {
            _window.WindowState = WindowState.Minimized;
            e.Cancel = true;
        }

        /// <summary>
        /// The main-window entry exists only when settings allow it; the messages entry is also
        /// kept in messageMenuItem.
        /// </summary>
        private ContextMenu CreateMenu()
        {
            var iconMenu = new ContextMenu();

            if (_settings.ShowMyquadaNia())
                iconMenu.MenuItems.Add(new MenuItem(_settings.GetApplicationTitle(), ShowMainWindow));

            iconMenu.MenuItems.Add(new MenuItem(Resources.LocalizedText.ShowStatus, ShowStatus));
            messageMenuItem = new MenuItem(Resources.LocalizedText.ShowMessages, ShowMessages);
            iconMenu.MenuItems.Add(messageMenuItem);

            return iconMenu;
        }

        private void Exit(object sender, System.EventArgs e)
        {
            _logger.Info("User clicked exit");
            _window.Close();
            Application.Current.Shutdown();
        }

        /// <summary>
        ///     Get messages from server, show only unread messages until interval factor is reached (factor * 5 minutes)
        ///     When interval is reached it will show all messages for today.
        /// </summary>
        /// <returns>List of messages from server</returns>
        private (List<MessageData>, bool) GetMessages(bool force)
        {
            // Returns the messages to display and whether they are urgent. Each call counts as one
            // poll; on the sixth poll, or when forced, the counter resets and all messages are
            // requested instead of only unread ones. Example: polls 1 to 5 request unread
            // messages, and poll 6 requests all of them and sets the counter back to 0.
            if (ComputerId == Guid.Empty)
                return (null, false);

            List<MessageData> messages = null;
            var showUnread = true;

            _messageIntervalCount++;

            // The single | evaluates both sides; either condition alone triggers a full fetch.
            if (_messageIntervalCount >= MESSAGE_SHOW_FACTOR | force)
            {
                showUnread = false;
                _messageIntervalCount = 0;
            }

            // A server failure is logged at Info level and leaves messages null, which leads to
            // (null, false).
            try
            {
                messages = _serverRepository.GetMessages(ComputerId, showUnread);
            }
            catch (Exception e)
            {
                _logger.Info("Unable to get messages: {0}", e.Message);
            }

            if (messages != null)
            {
                // Messages already recorded as shown in the local repository are dropped by id, so
                // a full fetch does not repeat them.
                var shownMessages = _localRepository.GetShownMessages();
                var markedAsShownMessages = messages.Where(m => shownMessages.Any(s => s.Id == m.Id)).ToList();

                if (markedAsShownMessages != null && markedAsShownMessages.Count() > 0)
                {
                    foreach (var m in markedAsShownMessages)
                    {
                        messages.Remove(m);
                    }
                }
            }

            // A null or empty list returns with urgent set to false; that list is still passed on
            // to the message window factory.
            if (messages == null || messages.Count == 0)
                return (messages, false);

            var urgent = false;

            // If any message is urgent, only the urgent ones are returned, with the flag set. For
            // example, three messages of which one is urgent give that single message and true.
            if (messages.Count(m => m.Urgent) > 0)
            {
                urgent = true;
                messages = messages.Where(m => m.Urgent).ToList();
            }

            return (messages, urgent);
        }

        /// <summary>
        /// On each state change the tray tooltip is refreshed from the window title. A minimized
        /// window leaves the taskbar and becomes a tool window; any other state puts it in the
        /// taskbar again.
        /// </summary>
        private void HandleStateChanged(object sender, EventArgs e)
        {
            _notifyIcon.Text = _window.Title;

            var isMinimized = _window.WindowState == WindowState.Minimized;

            _window.ShowInTaskbar = !isMinimized;

            if (isMinimized)
                _window.WindowStyle = WindowStyle.ToolWindow;
        }

        private Icon LoadIcon(string iconPath)
        {
            using (var resourceStream = Application
                .GetResourceStream(new Uri($"pack://application:,,,{iconPath}", UriKind.RelativeOrAbsolute)).Stream)
                return new Icon(resourceStream);
        }

        /// <summary>
        /// The working animation has 16 frames whose file suffixes run from 1 to 16, stored at
        /// indices 0 to 15.
        /// </summary>
        private void LoadIcons()
        {
            _serviceRunning = LoadIcon("/Icons/quadania-taskbar-normal.ico");
            _serviceStopped = LoadIcon("/Icons/quadania-taskbar-error.ico");

            _serviceWorking = new Icon[16];
            for (var i = 0; i < 16; i++)
                _serviceWorking[i] = LoadIcon($"/Icons/quadania-taskbar-work-{i + 1}.ico");
        }

        /// <summary>
        /// The first tick arrives MESSAGE_POPUP_TIMEOUT after startup; setting the interval here
        /// spaces every later poll five minutes apart.
        /// </summary>
        private void MessageTimer_Tick(object sender, EventArgs e)
        {
            _logger.Debug("Show message interval");
            _messageTimer.Interval = MESSAGE_GET_INTERVAL;
            ShowMessage(false);
        }

        /// <summary>
        /// The tray icon starts with the running image and an unknown-status balloon text until the
        /// worker reports a status. Double-clicking it opens the main window. The icon is hidden
        /// and disposed when the window closes, so it does not linger in the tray.
        /// </summary>
        private void SetupNotifyIcon()
        {
            LoadIcons();

            _notifyIcon = new NotifyIcon
            {
                Text = _settings.GetApplicationTitle(),
                Visible = true,
                Icon = _serviceRunning,
                BalloonTipTitle = _settings.GetApplicationTitle(),
                BalloonTipText = Resources.LocalizedText.ClientStatusUnknown,
                BalloonTipIcon = ToolTipIcon.Info,
                ContextMenu = CreateMenu()
            };

            _notifyIcon.DoubleClick += ShowMainWindow;
            _window.Closed += (s, e) =>
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
            };
            _window.StateChanged += HandleStateChanged;
        }

        /// <summary>
        /// Creates the animation timer without starting it, since the status handler starts it, and
        /// starts the message poll timer at once.
        /// </summary>
        private void SetupTimers()
        {
            _serviceWorkingTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, ICON_SHIFT_TIMEOUT) };
            _serviceWorkingTimer.Tick += ServiceWorkingTimer_Tick;

            _messageTimer = new Timer { Interval = MESSAGE_POPUP_TIMEOUT };
            _messageTimer.Tick += MessageTimer_Tick;
            _messageTimer.Start();
        }

        /// <summary>
        /// Gives the worker its settings, including the cached computer id and the logged-in user's
        /// name (empty if any part of that lookup is null). It attaches every event handler and
        /// only then calls Start.
        /// </summary>
        private void SetupWorker()
        {
            _worker.ServiceName = SERVICENAME;
            _worker.OrganizationId = _settings.OrganizationId();
            _worker.ComputerId = ComputerId;
            _worker.Username = _systemService?.GetLoggedInUser()?.UserName ?? "";
            _worker.StatusChanged += _worker_StatusChanged;
            _worker.EnergyShutdown += _worker_EnergyShutdown;
            _worker.ApplicationChangeRestart += Worker_ApplicationChangeRestart;
            _worker.PostponableApplication += _worker_Postpone;
            _worker.InstallationProgress += _worker_InstallationProgress;
            _worker.InstallationProgressClose += _worker_InstallationProgressClose;
            _worker.CloseProcesses += _worker_CloseProcesses;
            _worker.CloseProcessesClose += _worker_CloseProcessesClose;
            _worker.Start();
        }

        private void ShowEnergyForm(bool shutdown)
        {
            // A true flag shows the energy-save window, creating it only once until it closes. A
            // false flag closes an open one and forgets it, so the next shutdown creates a fresh window.
            if (shutdown)
            {
                if (_energySaveWindow == null)
                    (_energySaveWindow = _energySaveWindowFactory.CreateEnergySaveWindow()).Closed += (s, e) => _energySaveWindow = null;
                _energySaveWindow.Show();

                _logger.Debug("quadaNia Energy open");
                return;
            }

            if (_energySaveWindow != null)
            {
                _energySaveWindow.Close();
                _energySaveWindow = null;
                _logger.Info("Energy shutdown is closed because max postpone interval is reached.");
            }


        }

        /// <summary>
        /// Debug menu handler; it asks the factory for an energy-save window and does not store it
        /// in _energySaveWindow.
        /// </summary>
        private void ShowEnergyShutdown(object sender, EventArgs e)
        {
            _energySaveWindowFactory.CreateEnergySaveWindow();
        }

        /// <summary>
        /// Used by the tray double-click and the main-window menu entry; it does nothing when
        /// settings disable the main window.
        /// </summary>
        private void ShowMainWindow(object sender, EventArgs e)
        {
            _logger.Debug("User clicked my quadaNia");

            if (!_settings.ShowMyquadaNia())
            {
                _logger.Info("My quadaNia are disabled");
                return;
            }

            _window.WindowState = WindowState.Normal;
            _window.Activate();
        }

        /// <summary>
        /// Hides any message window still on screen, then asks the factory for a new one built from
        /// GetMessages. The menu item passes force as true; the timer passes false.
        /// </summary>
        private void ShowMessage(bool force)
        {
            if (ComputerId == Guid.Empty)
                return;

            _messageWindow?.Hide();
            _messageWindow = _messageWindowFactory.CreateWindow(GetMessages(force));
        }

        private void ShowMessages(object sender, EventArgs e)
        {
            ShowMessage(true);
        }

        private void ShowRestartWindow(object sender, EventArgs e)
        {
            ShowRestartWindow("User triggered");
        }

        /// <summary>
        /// The restart window is created once and then reused, so later requests only change the
        /// application name it shows. Creation and Show go through Dispatcher.Invoke because
        /// Worker_ApplicationChangeRestart calls this method directly.
        /// </summary>
        private void ShowRestartWindow(string appName)
        {
            if (_restartWindow == null)
                _restartWindow = Application.Current.Dispatcher.Invoke(() => _restartWindowFactory.CreateRestartWindow(appName));
            else
                _restartWindow.DataContext.ApplicationName = appName;

            Application.Current.Dispatcher.Invoke(() => _restartWindow.Show());

            _logger.Debug("quadaNia Restart Form - showing");
        }

        /// <summary>
        /// A new postpone window opens only if none is visible and the request differs from the
        /// application and action the user dismissed within the last minute. Example: dismissing
        /// app A with action 2 stores that pair, so another A/2 request in the next 60 s is
        /// ignored, while A with action 3 opens a window.
        /// </summary>
        private void ShowPostponeWindow(Worker.PostponeApplicationArgs args)
        {
           
            if (_postponeWindow == null || _postponeWindow.Visibility == Visibility.Hidden)
            {
                if (_postponedApplication != args.ApplicationId || _postponedAction != args.Action)
                {
                    _postponeWindow = Application.Current.Dispatcher.Invoke(() => _postponeWindowFactory.CreatePostponeWindow(args.ApplicationName, args.ApplicationId, args.Action));

                    Application.Current.Dispatcher.Invoke(() => _postponeWindow.Show());
                    // A window the user closed is forgotten, so the next request makes a new one.
                    _postponeWindow.Closed += (sender, e) => _postponeWindow = null;

                    // When the window becomes invisible, the pair is recorded and a one-shot
                    // 60-second WinForms timer clears it, resetting the application to Guid.Empty
                    // and the action to -1.
                    _postponeWindow.IsVisibleChanged += (sender, e) =>
                    {
                        if (false == (bool)e.NewValue)
                        {
                            _postponeWindow.Hide();
                            _postponedApplication = args.ApplicationId;
                            _postponedAction = args.Action;

                            //Clear postponed
                            var clearPostponed = new Timer { Interval = 60000, Enabled = true };
                            clearPostponed.Tick += (se, ev) =>
                            {
                                _postponedApplication = Guid.Empty;
                                _postponedAction = -1;
                                clearPostponed.Stop();
                                clearPostponed.Dispose();
                            };
                        }
                    };
                    _logger.Debug("quadaNia postpone Form - showing");
                }
            }
            
        }

        /// <summary>
        /// The first progress event creates and shows the window. Later events only update its
        /// bound values, so the bar advances without reopening the window.
        /// </summary>
        private void ShowInstallationProgressWindow (Worker.InstallationProgressArgs args)
        {
            if (_installationProgressWindow == null)
            {
                _installationProgressWindow = Application.Current.Dispatcher.Invoke(() => _installProgressWindowFactory.CreateInstallProgressWindow(args.InstallAppName,
                                                                                                                                                     args.InstallAction,
                                                                                                                                                     args.InstallProgressBarMax,
                                                                                                                                                     args.InstallProgressBarValue));
                Application.Current.Dispatcher.Invoke(() => _installationProgressWindow.Show());
                _installationProgressWindow.Closed += (sender, e) => _installationProgressWindow = null;
            }
            else
            {
                _installationProgressWindow.DataContext.InstallAppName = args.InstallAppName;
                _installationProgressWindow.DataContext.InstallAction = args.InstallAction;
                _installationProgressWindow.DataContext.InstallProgressBarMax = args.InstallProgressBarMax;
                _installationProgressWindow.DataContext.InstallProgressBarValue = args.InstallProgressBarValue;
            }
        }
        /// <summary>
        /// Hiding also forgets the window, so the next progress event creates a new one.
        /// </summary>
        private void HideInstallationProgressWindow(Worker.InstallationProgressArgs args)
        {
            if (_installationProgressWindow != null)
            {
                _installationProgressWindow.Hide();
                _installationProgressWindow = null;
            }
        }

        /// <summary>
        /// Callback for the user's OK in the close-processes window. It hides and forgets the
        /// window and records the current time on the worker.
        /// </summary>
        private void UserOKCommandCloseProcesses()
        {
            if (_closeProcessesWindow != null)
            {
                _closeProcessesWindow.Hide();
                _closeProcessesWindow = null;
            }

            if (_worker != null)
            {
                _worker.UserClosedProcessesDialogAt = DateTime.Now;
            }
        }
        /// <summary>
        /// On the first request this creates the window with the OK callback; later requests update
        /// the blocking application name and the process list, then show the window again. The list
        /// arrives as one semicolon-separated string, so "a.exe;b.exe" becomes ["a.exe", "b.exe"].
        /// </summary>
        private void ShowCloseProcessesWindow(Worker.CloseProcessesArgs args)
        {
            if (_closeProcessesWindow == null)
            {
                _closeProcessesWindow = _closeProcessesWindowFactory.CreateCloseProcessesWindow(args.ProcessesToClose, args.ProcessesBlockingApplicationName, UserOKCommandCloseProcesses);
                _closeProcessesWindow.Closed += (sender, e) => _closeProcessesWindow = null;
                _closeProcessesWindow.DataContext.ProcessesToCloseList = args.ProcessesToClose.Split(';').ToList();
            }
            else
            {
                _closeProcessesWindow.DataContext.ProcessesBlockingApplicationName = args.ProcessesBlockingApplicationName;
                _closeProcessesWindow.DataContext.ProcessesToCloseList = args.ProcessesToClose.Split(';').ToList();
                _closeProcessesWindow.Show();
            }
           
        }
        /// <summary>
        /// Closing from the worker side hides and forgets the window and resets the worker's
        /// timestamp to DateTime.MinValue, whereas the OK callback stores the current time.
        /// </summary>
        private void HideCloseProcessesWindow(Worker.CloseProcessesArgs  args)
        {
            if (_closeProcessesWindow != null)
            {
                _closeProcessesWindow.Hide();
                _closeProcessesWindow = null;
            }

            if (_worker != null)
            {
                _worker.UserClosedProcessesDialogAt = DateTime.MinValue;
            }


        }
        /// <summary>
        /// Shows the balloon with whatever text and icon the last status change set, or the initial
        /// unknown-status text.
        /// </summary>
        private void ShowStatus(object sender, EventArgs e)
        {
            _notifyIcon.ShowBalloonTip(BALLON_TIMEOUT);
        }

        /// <summary>
        /// Each tick shows the next frame and wraps after the last one; with 16 frames the index
        /// goes 14, 15, 0.
        /// </summary>
        private void ServiceWorkingTimer_Tick(object sender, EventArgs e)
        {
            _notifyIcon.Icon = _serviceWorking[_iconIndex];

            _iconIndex++;
            if (_iconIndex >= _serviceWorking.Length)
                _iconIndex = 0;
        }

        /// <summary>
        /// Unlike the other worker handlers, this one does not call the dispatcher itself;
        /// ShowRestartWindow does that for each window call.
        /// </summary>
        private void Worker_ApplicationChangeRestart(object sender, Worker.RestartArgs e)
        {
            ShowRestartWindow(e.ApplicationName);
        }

        /// <summary>
        /// Interpret a byte received from the pipe server as a command
        /// </summary>
        /// <param name="value">Int to be converted</param>
        /// <returns>Interpreted command (It will be None if no match has been found)</returns>
        EPipeCommands InterpretePipeCommand(int value)
        {
            // The number is parsed as text, so integers with no named member are accepted too,
            // including -1, which ReadByte returns at end of stream. Such values match no case in
            // ActOnPipeCommand and do nothing.
            EPipeCommands command;

            if (!Enum.TryParse($"{value}", out command))
                return EPipeCommands.None;

            return command;
        }

        /// <summary>
        /// The pipe name is a fixed prefix followed by the current process user, so each user gets
        /// a separate pipe and a separate single instance.
        /// </summary>
        private string PipeName => $"238f0df2-a4e0-4de7-8724-2d50de4d8ec5{_systemService.GetCurrentProcessUser()}";

        /// <summary>
        /// The handler for the pipe server
        /// </summary>
        /// <param name="data"> Thread data (not used)</param>
        private void PipeServer(object data)
        {
            // This stream serves clients one at a time, and up to two server instances may share
            // the name. Each pass waits for a client, acts on its single command byte unless the
            // window is closing, and then disconnects.
            pipeServerStream = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte);

            do
            {
                // Connect when a client wants
                pipeServerStream.WaitForConnection();
                if (pipeServerStream.IsConnected && !isClosing)
                {
                    // Act based on received command
                    ActOnPipeCommand(InterpretePipeCommand(pipeServerStream.ReadByte()));
                }
                // Disconnect frees the stream so that WaitForConnection can accept the next
                // client.
                pipeServerStream.Disconnect();
            } while (!isClosing);
        }
    }
}
