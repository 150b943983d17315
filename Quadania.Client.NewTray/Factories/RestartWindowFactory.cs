/*
 * Shows a restart prompt for a named application and lets the user either restart now or hide the
 * prompt for a chosen number of seconds. CreateRestartWindow keeps one window until it is closed,
 * binds a freshly built view model to it and wires that model's two commands to PostponeCommand
 * and RebootCommand. Postponing hides the window and starts a one-second timer. PostponeTimerTick
 * counts ticks until the chosen number is reached, then stops the timer, resets the count and
 * shows the window again. Rebooting logs the logged-in user, asks ISystemService to shut down and
 * closes the window.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Ninject;
using Ninject.Extensions.Logging;
using Quadania.Client.NewTray.Interfaces.Factories;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.ViewModel;
using Quadania.Client.Services;

namespace Quadania.Client.NewTray.Factories
{
    public class RestartWindowFactory : IRestartWindowFactory
    {
        private readonly ILogger _logger;
        private readonly IRestartViewModelBuilder _restartViewModelBuilder;
        private readonly ISystemService _systemService;
        /// <summary>
        /// Ticks counted since the current postponement started; it is reset to 0 when the window
        /// is shown again.
        /// </summary>
        private int _postpone;
        /// <summary>
        /// Number of one-second ticks to wait, copied from the selected postpone option.
        /// </summary>
        private int _postponeTicks;
        private DispatcherTimer _postponeTimer;
        private IRestartWindow _window;
        private readonly IKernel _kernel;
        private IRestartViewModel viewModel;

        public RestartWindowFactory(IRestartViewModelBuilder restartViewModelBuilder, ISystemService systemService, ILogger logger, IKernel kernel)
        {
            _restartViewModelBuilder = restartViewModelBuilder;
            _logger = logger;
            _systemService = systemService;
            _kernel = kernel;
        }

        public IRestartWindow CreateRestartWindow(string applicationName)
        {
            // A closed window cannot be shown again, so after one is closed the next call makes a new one.
            if (_window == null) { _window = _kernel.Get<IRestartWindow>(); _window.Closed += (s, e) => _window = null; }
            viewModel = _restartViewModelBuilder.Build(applicationName);
            _window.DataContext = viewModel;

            viewModel.PostponeCommand = new DelegateCommand(PostponeCommand);
            viewModel.RebootCommand = new DelegateCommand(RebootCommand);

            _window.Show();

            // A new timer is built on every call, but only PostponeCommand starts it.
            _postponeTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 1) };
            _postponeTimer.Tick += PostponeTimerTick;

            return _window;
        }

        private void PostponeCommand()
        {
            // With SelectedValue.Value 300, the window reappears after about 300 one-second ticks,
            // roughly five minutes.
            _postponeTicks = viewModel.SelectedValue.Value;
            _postponeTimer.Start();
            _window.Hide();
        }

        private void PostponeTimerTick(object sender, EventArgs e)
        {
            _postpone++;
            // If _postponeTicks is 0 or 1, the first tick already meets the limit, so the prompt
            // returns after about one second.
            if (_postpone >= _postponeTicks)
            {
                _postponeTimer.Stop();
                _postpone = 0;
                _window.Show();
            }
        }

        private void RebootCommand()
        {
            var user = _systemService.GetLoggedInUser().UserName;
            _logger.Info("User {0} clicked restart button", user);
            _systemService.ShutdownSystem(2);
            // Closing raises Closed, which clears _window, so the next CreateRestartWindow call
            // builds a new window.
            _window.Close();
        }
    }
}
