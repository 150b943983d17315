/*
 * Keeps the tray window's view models supplied with fresh data. The constructor subscribes to
 * pub/sub messages, then starts a one-second timer for system information and four ten-second
 * timers for the application lists. Each timer tick first checks which page the last
 * NavigateToPage message recorded, and does nothing unless its own page is showing. A list update
 * fetches a new list from the applications builder and replaces the view model's list only when it
 * differs, carrying the selection over by ApplicationId. Messages can also force list updates at
 * any time, and a separate ten-second timer keeps updating user details until a message reports
 * them loaded.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Threading;
using PubSub.Extension;
using Quadania.Client.NewTray.Helpers;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.Models;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Messages;
using Quadania.Client.NewTray.Resources;
using Quadania.Client.NewTray.ViewModel;
using Quadania.Client.NewTray.Views;

namespace Quadania.Client.NewTray.Models
{
    public class ApplicationModel : IApplicationModel
    {
        #region Fields
        private readonly ISettingsHelper _settingsHelper;
        private readonly IApplicationsViewModelBuilder _applicationsViewModelBuilder;
        private readonly IInformationViewModelBuilder _informationViewModelBuilder;

        /// <summary>
        /// These four list timers and _systemInformationTimer are created and started in
        /// SetupTimers; as DispatcherTimers, their Tick handlers run on the dispatcher's thread.
        /// </summary>
        private DispatcherTimer _optionalApplicationListTimer;
        private DispatcherTimer _requestApplicationListTimer;
        private DispatcherTimer _requestedApplicationListTimer;
        private DispatcherTimer _systemInformationTimer;
        /// <summary>
        /// Unlike the other timers, this System.Timers.Timer raises Elapsed on a thread-pool thread
        /// and is created stopped; only the UserInformationStatus subscription starts and stops it.
        /// </summary>
        private readonly Timer _checkUserDetailsTimer;
        private DispatcherTimer _applicationListTimer;
        /// <summary>
        /// Type of the page in the last NavigateToPage message; it is null until the first one
        /// arrives, so every page-gated tick is skipped before any navigation.
        /// </summary>
        private Type _currentPage;
        /// <summary>
        /// Set only by WindowVisibleStatus messages; it stays false until the first one, so
        /// system-information ticks do nothing before then.
        /// </summary>
        private bool _mainWindowIsVisible;
        /// <summary>
        /// Counts the system-information ticks that ran while the Information page was visible;
        /// SystemInformationTimer_Tick wraps it back to 0.
        /// </summary>
        private int _updateTaskCounter = 0;
        private const int UPDATE_TASK_LIMIT = 30;
        #endregion Fields
        private ISystemControlViewModel _systemControlViewModel;
        private readonly ISystemControlViewModelBuilder _systemControlViewModelBuilder;
        private readonly IUserDetailsViewModelBuilder _userDetailsViewModelBuilder;
        private IUserDetailsViewModel _userDetailsViewModel;
        private IInformationViewModel _informationViewModel;
        private IApplicationsViewModel _applicationsViewModel;

        public ApplicationModel(
            IUserDetailsViewModelBuilder userDetailsViewModelBuilder,
            ISystemControlViewModelBuilder systemControlViewModelBuilder,
            IInformationViewModelBuilder informationViewModelBuilder,
            IApplicationsViewModelBuilder applicationsViewModelBuilder,
            ISettingsHelper settingsHelper
        )
        {
            // Created eagerly, unlike the other view models, which are built on first read.
            NotificationViewModel = new NotificationViewModel();
            // The handlers registered here read fields assigned later in this constructor, such as
            // _checkUserDetailsTimer, so they rely on no matching message being delivered before
            // construction finishes.
            SetupSubscriptions();
            _settingsHelper = settingsHelper;
            _informationViewModelBuilder = informationViewModelBuilder;
            _applicationsViewModelBuilder = applicationsViewModelBuilder;
            // Every builder and helper the DispatcherTimer handlers use is assigned above this
            // call.
            SetupTimers();
            _systemControlViewModelBuilder = systemControlViewModelBuilder;
            _userDetailsViewModelBuilder = userDetailsViewModelBuilder;
            // 10000 ms is 10 s; the timer is not started here.
            _checkUserDetailsTimer = new Timer(10000);
            _checkUserDetailsTimer.Elapsed += CheckUserDetails_Tick;
        }

        /// <summary>
        /// Built on first read and cached in the field. The tick handlers and update methods read
        /// the field directly, so this property has to be read before they run or they see null.
        /// </summary>
        public IApplicationsViewModel ApplicationsViewModel => _applicationsViewModel ?? (_applicationsViewModel = _applicationsViewModelBuilder.Build());

        /// <summary>
        /// Same lazy pattern; SystemInformationTimer_Tick passes the raw field, which stays null
        /// until this property has been read.
        /// </summary>
        public IInformationViewModel InformationViewModel => _informationViewModel ?? (_informationViewModel= _informationViewModelBuilder.Build());

        public INotificationViewModel NotificationViewModel { get; }

        public ISystemControlViewModel SystemControlViewModel => _systemControlViewModel ?? (_systemControlViewModel = _systemControlViewModelBuilder.Build());

        /// <summary>
        /// CheckUserDetails_Tick reads this property, so if nothing read it earlier, the first
        /// timer tick builds the view model on the timer's thread.
        /// </summary>
        public IUserDetailsViewModel UserDetailsViewModel => _userDetailsViewModel ?? (_userDetailsViewModel = _userDetailsViewModelBuilder.Build());

        /// <summary>
        /// Exact Type equality: a page class derived from Applications does not count as the
        /// Applications page.
        /// </summary>
        private bool IsApplicationPageActive => _currentPage == typeof(Applications);

        private bool IsInformationPageActive => _currentPage == typeof(Information);

        #region Functions
        #region Timer Functions

        /// <summary>
        /// Interval is whole seconds via TimeSpan(hours, minutes, seconds), 10 s by default; the
        /// returned timer is already running unless startTimer is false.
        /// </summary>
        private DispatcherTimer CreateTimer(EventHandler function, int intervalSeconds = 10, bool startTimer = true)
        {
            var timer = new DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, intervalSeconds)
            };

            timer.Tick += function;
            if (startTimer)
            {
                timer.Start();
            }
            return timer;
        }

        private void GetApplicationsList_Tick(object sender, EventArgs e)
        {
            //Only run if application page is active
            if (IsApplicationPageActive)
            {
                UpdateApplicationList();
            }
        }

        /// <summary>
        /// Also requires the optional dialog to be shown; &amp;&amp; short-circuits, so
        /// ShowOptionalDialog is read only while the Applications page is active.
        /// </summary>
        private void GetOptionalApplicationsList_Tick(object sender, EventArgs e)
        {
            //Only run if application page is active
            if (IsApplicationPageActive && _applicationsViewModel.ShowOptionalDialog)
            {
                UpdateOptionalApplicationList();
            }
        }

        private void GetRequestApplicationsList_Tick(object sender, EventArgs e)
        {
            //Only run if application page is active 
            if (IsApplicationPageActive)
            {
                UpdateRequestApplicationsList();
            }
        }

        private void GetRequestedApplicationList_Tick(object sender, EventArgs e)
        {
            //Only run if application page is active 
            if (IsApplicationPageActive)
            {
                UpdateRequestedApplicationsList();
            }
        }

        private void SetupSubscriptions()
        {
            // Refreshes both application lists at once, whatever page is active; the two async
            // void calls are not awaited, so their fetches overlap.
            this.Subscribe<UpdateApplicationLists>(_ =>
            {
                UpdateApplicationList();
                UpdateOptionalApplicationList();
            });

            // Same for the two request lists, again without awaiting either.
            this.Subscribe<UpdateRequestApplicationLists>(_ =>
            {   
                UpdateRequestedApplicationsList();
                UpdateRequestApplicationsList();
            });

            this.Subscribe<NavigateToPage>(p =>
            {
                //Subscribe to navigate to page messages so we can check what page is displayed
                _currentPage = p.Page.GetType();
            });

            this.Subscribe<WindowVisibleStatus>(w => _mainWindowIsVisible = w.IsVisible);

            // User details are polled only while they are reported as not loaded: IsLoaded true
            // stops the 10 s timer, and false starts it again.
            this.Subscribe<UserInformationStatus>(p =>
            {
                if (p.IsLoaded)
                {
                    _checkUserDetailsTimer.Stop();
                }
                else
                {
                    _checkUserDetailsTimer.Start();
                }
            });
        }

        private void SetupTimers()
        {
            // System information refreshes every second; the four list timers use the 10 s
            // default, and all start immediately.
            _systemInformationTimer = CreateTimer(SystemInformationTimer_Tick, 1);
            _applicationListTimer = CreateTimer(GetApplicationsList_Tick);
            _optionalApplicationListTimer = CreateTimer(GetOptionalApplicationsList_Tick);
            _requestApplicationListTimer = CreateTimer(GetRequestApplicationsList_Tick);
            _requestedApplicationListTimer = CreateTimer(GetRequestedApplicationList_Tick);
        }

        /// <summary>
        /// Counts only when the Information page is active and the window is visible. With the 1 s
        /// timer, qualifying ticks 1 to 30 pass false; tick 31 makes the counter 31 &gt; 30, passes
        /// true and resets it to 0, so the builder gets true about every 31 visible seconds.
        /// </summary>
        private async void SystemInformationTimer_Tick(object sender, EventArgs e)
        {
            if (IsInformationPageActive && _mainWindowIsVisible)
            {
                _updateTaskCounter++;
                var updateTaskLimitReached = _updateTaskCounter > UPDATE_TASK_LIMIT;
                // The counter is reset on the UI thread before the update runs, so ticks during a
                // long update neither pass true again nor lose their increments.
                if (updateTaskLimitReached)
                {
                    _updateTaskCounter = 0;
                }
                await _informationViewModelBuilder.UpdateValues(_informationViewModel, updateTaskLimitReached).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Fetch, compare, replace: the list is reassigned only when ListHasChanged reports a
        /// difference, so an unchanged poll leaves the bound list and selection alone. Because of
        /// ConfigureAwait(false), the code after the await is not tied to the dispatcher's context.
        /// </summary>
        private async void UpdateApplicationList()
        {
            var applications = await _applicationsViewModelBuilder.GetApplicationsList().ConfigureAwait(false);
            if (EnumerableHelper.ListHasChanged(_applicationsViewModel.Applications, applications))
            {
                // The selection carries over by ApplicationId. If id 7 was selected and the new
                // list still holds id 7, that new instance is selected; if id 7 is gone,
                // FirstOrDefault yields the default and the selection clears.
                var selectedID = _applicationsViewModel.SelectedApp?.ApplicationId;
                _applicationsViewModel.Applications = applications;
                _applicationsViewModel.SelectedApp = _applicationsViewModel.Applications?.FirstOrDefault(a => a.ApplicationId == selectedID);
            }
        }

        /// <summary>
        /// Same fetch-compare-replace pattern for the optional list and its selection.
        /// </summary>
        private async void UpdateOptionalApplicationList()
        {
            var applications = await _applicationsViewModelBuilder.GetOptionalApplicationsList().ConfigureAwait(false);
            if (EnumerableHelper.ListHasChanged(_applicationsViewModel.OptionalApplications, applications))
            {
                var selectedID = _applicationsViewModel.SelectedOptionalApp?.ApplicationId;
                _applicationsViewModel.OptionalApplications = applications;
                _applicationsViewModel.SelectedOptionalApp = _applicationsViewModel.OptionalApplications?.FirstOrDefault(a => a.ApplicationId == selectedID);
            }
        }

        /// <summary>
        /// Same pattern for requestable applications. ShowRequestApplications is re-read from
        /// settings only when this list changes.
        /// </summary>
        private async void UpdateRequestApplicationsList()
        {
            var applications = await _applicationsViewModelBuilder.GetRequestableApplications().ConfigureAwait(false);
            if (EnumerableHelper.ListHasChanged(_applicationsViewModel.RequastableApplications, applications))
            {
                _applicationsViewModel.ShowRequestApplications = _settingsHelper.ShowRequestApplication();
                var selectedId = _applicationsViewModel.SelectedRequastableApplication?.ApplicationId;
                _applicationsViewModel.RequastableApplications = applications;
                _applicationsViewModel.SelectedRequastableApplication = _applicationsViewModel.RequastableApplications?.FirstOrDefault(a => a.ApplicationId == selectedId);
            }
        }

        /// <summary>
        /// Same as UpdateRequestApplicationsList for already-requested applications; a change in
        /// either list refreshes the shared ShowRequestApplications flag.
        /// </summary>
        private async void UpdateRequestedApplicationsList()
        {
            var applications = await _applicationsViewModelBuilder.GetRequestedApplications().ConfigureAwait(false);

            if (EnumerableHelper.ListHasChanged(_applicationsViewModel.RequestedApplications, applications))
            {
                _applicationsViewModel.ShowRequestApplications = _settingsHelper.ShowRequestApplication();

                var selectedId = _applicationsViewModel.SelectedRequestedApp?.ApplicationId;
                _applicationsViewModel.RequestedApplications = applications;
                _applicationsViewModel.SelectedRequestedApp = _applicationsViewModel.RequestedApplications?.FirstOrDefault(a => a.ApplicationId == selectedId);
            }
        }
        #endregion Timer Functions

        /// <summary>
        /// Runs every 10 s on a thread-pool thread while the timer is started; any exception is
        /// swallowed, so a failed update is simply tried again on the next tick.
        /// </summary>
        private void CheckUserDetails_Tick(object sender, EventArgs e)
        {
            try
            {
                _userDetailsViewModelBuilder.UpdateDetails(UserDetailsViewModel);
            }
            catch
            {
                // ignored
            }
        }
        #endregion Fuctions
    }
}
