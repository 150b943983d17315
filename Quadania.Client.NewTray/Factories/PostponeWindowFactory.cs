/*
 * Shows a window that lets the user postpone an application install or uninstall, and runs a
 * one-second countdown that installs when it ends. CreatePostponeWindow must run first: it fills
 * the shared window, view model, timer, application id and action fields that the commands and
 * tick handler use. Postponing, installing or the countdown ending each go through SetInstallTime,
 * which writes the time to the server repository, stops the timer and hides the window.
 */
using System;
using System.Data.SqlTypes;
using System.Windows.Threading;
using Ninject;
using Quadania.Client.NewTray.Interfaces.Factories;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.Resources;
using Quadania.Client.NewTray.ViewModel;
using Quadania.Client.Repository;

namespace Quadania.Client.NewTray.Factories
{
    public class PostponeWindowFactory : IPostponeWindowFactory
    {
        private readonly IPostponeViewModelBuilder _viewModelBuilder;

        /// <summary>
        /// Set back to null by the window's Closed handler, which tells CreatePostponeWindow to
        /// build a new window.
        /// </summary>
        private IPostponeInstallationWindow _window;
        private readonly IKernel _kernel;
        private IPostponeViewModel _viewModel;
        /// <summary>
        /// Seconds elapsed since the last CreatePostponeWindow call, counting up toward the view
        /// model's ProgressMaxValue.
        /// </summary>
        private int _countDown;
        private DispatcherTimer _timerCountDown;
        private readonly IServerRepository _serverRepository;
        private readonly ISettingsHelper _settingsHelper;
        private Guid _applicationId;
        /// <summary>
        /// A value of 1 selects the Installing wording in the countdown text; any other value
        /// selects Uninstalling.
        /// </summary>
        private int _action;

        public PostponeWindowFactory(IPostponeViewModelBuilder viewModelBuilder, IServerRepository serverRepository, ISettingsHelper settingsHelper, IKernel kernel)
        {
            _viewModelBuilder = viewModelBuilder;
            _serverRepository = serverRepository;
            _settingsHelper = settingsHelper;
            _kernel = kernel;
        }

        public IPostponeInstallationWindow CreatePostponeWindow(string applicationName, Guid applicationId, int action)
        {
            // The factory reuses its window until it is closed and resets its state on every call. A
            // timer from an earlier call is stopped below, so only the new one ticks.
            // A closed window cannot be shown again, so after one is closed the next call makes a new one.
            if (_window == null) { _window = _kernel.Get<IPostponeInstallationWindow>(); _window.Closed += (s, e) => _window = null; }
            _countDown = 0;
            _applicationId = applicationId;
            _action = action;
            _viewModel = _viewModelBuilder.Build(applicationName, new DelegateCommand(PostponeCommand),
                                                                  new DelegateCommand(InstallCommand),
                                                                  action, applicationId);
            _viewModel.IsCountingDown = true;

            _timerCountDown?.Stop();
            _timerCountDown = new DispatcherTimer();
            _timerCountDown.Interval = TimeSpan.FromSeconds(1);
            _timerCountDown.Tick += TimerCountDownTick;
            _timerCountDown.Start();

            _window.DataContext = _viewModel;
            return _window;
        }

        private void TimerCountDownTick(object sender, EventArgs e)
        {
            // Each tick is one second, so Progress equals the seconds elapsed.
            _countDown++;
            _viewModel.CountDownText = BuildCountDownText(
                LocalizedText.CountDownText,
                (_action == 1 ? LocalizedText.Installing : LocalizedText.Uninstalling).ToLower(),
                _countDown,
                _viewModel.ProgressMaxValue);
            _viewModel.Progress = _countDown;
            // Uses >= so the countdown still ends if ProgressMaxValue is zero or below, e.g. a max
            // of 0 ends on the first tick.
            if (_countDown >= _viewModel.ProgressMaxValue)
            {
                // The countdown runs out as if the user had chosen to install.
                CountDownEnded();
                _timerCountDown.Stop();
            }
        }

        private string BuildCountDownText(string templateText, string action, int countDown, int countDownTicks)
        {
            // Seconds left, which goes negative if countDown passes countDownTicks.
            var countDownRemainder = countDownTicks - countDown;

            // Minutes and seconds left, e.g. 130 ticks minus 5 elapsed gives 125, so minutes = 2 and
            // seconds = 5. A negative remainder truncates toward zero.
            int minutes = (int)(countDownRemainder / 60.0f);
            int seconds = countDownRemainder - minutes * 60;

            // The template gets the action word as {0}, minutes as {1} and seconds as {2}.
            return string.Format(templateText, action, minutes, seconds);
        }

        private void CountDownEnded()
        {
            InstallCommand();
            _window.Hide();
        }

        private void InstallCommand()
        {
            // Stores the earliest value SqlDateTime can hold, converted with ToLocalTime, in place
            // of a current time.
            SetInstallTime(SqlDateTime.MinValue.Value.ToLocalTime());
        }

        private void PostponeCommand()
        {
            // Adds the chosen number of minutes to the current UTC time, e.g. 30 gives now plus 30
            // minutes.
            var installTime = DateTime.UtcNow.AddMinutes(_viewModel.SelectedValue.Value);
            // The log shows the local short time, while the UTC value is what gets stored.
            _serverRepository.Log(2, "Installation of " + _viewModel.ApplicationName + " postponed until " + installTime.ToLocalTime().ToShortTimeString(), _settingsHelper.ComputerId());
            SetInstallTime(installTime);
        }

        private void SetInstallTime(DateTime time)
        {
            _serverRepository.SetInstallationTime(_settingsHelper.ComputerId(), _applicationId, time);
            // Stopping the timer keeps the countdown from later recording an install after the
            // user has chosen. Hiding rather than closing leaves _window set, so the next call
            // reuses it.
            _timerCountDown.Stop();
            _window.Hide();
        }
    }
}
