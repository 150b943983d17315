/*
 * Drives an idle power-down prompt: the window waits, then counts down to hibernation unless the
 * user postpones or shuts down. CreateEnergySaveWindow resets the counters, builds the view model
 * with the postpone and shut-down commands, and starts a one-second wait timer. After _waitTicks
 * ticks, CountDown(true) swaps that timer for the countdown timer, whose end calls CountDownEnded
 * to hibernate. Postponing hides the window and runs a third timer that later shows it again and
 * restarts the wait. The timers and the power-event handler all work on the factory's shared
 * fields, and closing the window stops them.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.Win32;
using Ninject;
using Ninject.Extensions.Logging;
using Quadania.Client.NewTray.Interfaces.Factories;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.Resources;
using Quadania.Client.NewTray.ViewModel;
using Quadania.Client.Services;

namespace Quadania.Client.NewTray.Factories
{
    public class EnergySaveWindowFactory : IEnergySaveWindowFactory
    {
        /// <summary>
        /// Limit, in hours since the window was created, on postponing; the postpone timer closes
        /// the window once it has passed.
        /// </summary>
        private const int MAXPOSTPONETIMEHOURS = 6;
        private readonly IEnergySaveViewModelBuilder _energySaveViewModelBuilder;
        private readonly ILogger _logger;
        private readonly ISystemService _systemService;
        /// <summary>
        /// _countDown, _wait and _postpone count one-second ticks of the countdown, wait and
        /// postpone timers; _waitTicks and _postponeTicks are the counts at which the wait and
        /// postpone phases end.
        /// </summary>
        private int _countDown;
        private DateTime _initDateTime;
        private int _postpone;
        private int _postponeTicks;
        private DispatcherTimer _timerCountDown;
        private DispatcherTimer _timerPostpone;
        private DispatcherTimer _timerSecond;
        private int _wait;
        private int _waitTicks;
        private IEnergySaveViewModel _viewModel;
        private IEnergySaveWindow _window;
        private readonly IKernel _kernel;

        /// <summary>
        /// Win32 power call; CountDownEnded passes true as the first argument, which asks for
        /// hibernation rather than sleep.
        /// </summary>
        [DllImport("Powrprof.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern bool SetSuspendState(bool hiberate, bool forceCritical, bool disableWakeEvent);

        public EnergySaveWindowFactory(ILogger logger, ISystemService systemService,
            IEnergySaveViewModelBuilder energySaveViewModelBuilder,
            IKernel kernel)
        {
            _logger = logger;
            _systemService = systemService;
            _energySaveViewModelBuilder = energySaveViewModelBuilder;
            _kernel = kernel;
        }

        public IEnergySaveWindow CreateEnergySaveWindow()
        {
            // A closed window cannot be shown again, so after one is closed the next call makes a new one.
            if (_window == null) { _window = _kernel.Get<IEnergySaveWindow>(); _window.Closed += (s, e) => _window = null; }
            _wait = 0;
            _countDown = 0;
            _postpone = 0;
            // 300 one-second ticks, so the prompt waits about five minutes before the countdown
            // starts.
            _waitTicks = 300;
            _initDateTime = DateTime.Now;
            _viewModel = _energySaveViewModelBuilder.Build(
                new DelegateCommand(PostponeCommand),
                new DelegateCommand(ShutDownCommand));

            _initDateTime = DateTime.Now;

            _timerPostpone = new DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, 1)
            };
            _timerPostpone.Tick += TimerPostponeTick;

            _timerCountDown = new DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, 1)
            };
            _timerCountDown.Tick += TimerCountDownTick;

            _timerSecond = new DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, 1)
            };
            _timerSecond.Tick += TimerSecondTick;
            // Only the wait timer runs at first; the countdown and postpone timers are started
            // later by CountDown and PostponeCommand.
            _timerSecond.Start();

            // SystemEvents is static, so this handler stays attached until RemoveAllTimers
            // detaches it when the window closes.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            _window.DataContext = _viewModel;
            _window.Show();
            // Handler is attached after Show, and Closed stops and drops all three timers and the
            // resume handler.
            _window.Closed += RemoveAllTimers;

            return _window;
        }

        private string BuildCountDownText(string templateText, string action, int countDown, int countDownTicks)
        {
            // Remaining seconds split into minutes and seconds: with 90 ticks and 15 elapsed, 75
            // remain, passed as 1 and 15. The action, minutes and seconds are format arguments 0,
            // 1 and 2.
            var countdown = countDownTicks - countDown;
            var minutes = (int) (countdown/60f);
            var seconds = countdown - (minutes*60);
            return string.Format(templateText, action, minutes, seconds);
        }

        private void CountDown(bool enable)
        {
            // After this call exactly one of the wait and countdown timers runs, and both counters
            // are zeroed so the next phase starts from the beginning.
            if (enable)
            {
                _timerSecond.Stop();
                _timerCountDown.Start();
            }
            else
            {
                _timerSecond.Start();
                _timerCountDown.Stop();
            }

            _wait = 0;
            _countDown = 0;
            _viewModel.IsCountingDown = enable;
        }

        private void CountDownEnded()
        {
            var user = _systemService.GetLoggedInUser();
            _logger.Info("Energy closed by system.");
            _logger.Info("System hibernating because user ({0}) has not responsed to energyshutdown", user.UserName);
            // Hibernates, then closes the window, and the close also stops the timers through
            // RemoveAllTimers.
            SetSuspendState(true, false, false);
            _window.Close();
            _window = null;
        }

        private void PostponeCommand()
        {
            // CountDown(false) restarts the wait timer, so the next line stops it again; while
            // postponed only the postpone timer runs.
            CountDown(false);
            _timerSecond.Stop();

            // The selected value is the postpone length in ticks, which are seconds at the
            // one-second interval.
            _postponeTicks = _viewModel.SelectedValue.Value;

            _timerPostpone.Start();

            _viewModel.ResetCountDown();

            // The window is hidden, not closed, so the timers and handlers stay attached and the
            // postpone timer can show it again.
            _window.Hide();
        }

        private void RemoveAllTimers(object sender, EventArgs e)
        {
            _timerCountDown.Stop();
            _timerCountDown = null;

            _timerPostpone.Stop();
            _timerPostpone = null;

            _timerSecond.Stop();
            _timerSecond = null;

            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void SetDebugValues()
        {
            _waitTicks = 10;
            _viewModel.ProgressMaxValue = 30;
        }

        private void ShutDownCommand()
        {
            var user = _systemService.GetLoggedInUser();
            _logger.Info("User {0} clicked energyshutdown button", user.UserName);
            // Shuts the system down through the system service, then closes the window, which
            // stops the timers.
            _systemService.ShutdownSystem(1);
            _window.Close();
            _window = null;
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // A resume closes any prompt still open, so the wait and countdown do not carry on
            // after the system wakes.
            if (e.Mode == PowerModes.Resume && _window != null)
            {
                _logger.Info("System returned from hibernation");
                _window.Close();
                _window = null;
            }
        }

        private void TimerCountDownTick(object sender, EventArgs e)
        {
            _countDown++;
            _viewModel.CountDownText = BuildCountDownText(LocalizedText.CountDownText, LocalizedText.Shutdown.ToLower(),
                _countDown,
                _viewModel.ProgressMaxValue);
            _viewModel.Progress = _countDown;

            // Progress and the remaining-time text both come from _countDown; reaching
            // ProgressMaxValue ends the countdown by hibernating.
            if (_countDown >= _viewModel.ProgressMaxValue) CountDownEnded();
        }

        private void TimerPostponeTick(object sender, EventArgs e)
        {
            _postpone++;

            // Postpone over: the window is shown again and the wait restarts, so the full wait and
            // countdown run again.
            if (_postpone >= _postponeTicks)
            {
                _timerPostpone.Stop();
                _postpone = 0;
                _viewModel.IsCountingDown = false;
                _timerSecond.Start();
                _window.Show();
            }

            // Checked on every postpone tick against the creation time, so a window that keeps
            // being postponed closes after six hours; the close also stops all timers.
            if (DateTime.Now > _initDateTime.AddHours(MAXPOSTPONETIMEHOURS))
            {
                _logger.Info("Energy shutdown is closed because max postpone interval is reached.");
                _window.Close();
            }
        }

        private void TimerSecondTick(object sender, EventArgs e)
        {
            _wait++;
            if (_wait >= _waitTicks) CountDown(true);
        }
    }
}
