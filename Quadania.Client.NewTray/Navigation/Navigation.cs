/*
 * Shows the tray window's pages in a WPF Frame with its navigation bar hidden, and publishes a
 * PubSub NavigateToPage message after each navigation. It listens for ConnectionStatus and
 * ComputerIdStatus messages. A negative status switches to the shared notification page and starts
 * a repeating 10-second timer. Each tick rechecks the server or the settings; once the check
 * succeeds, the tick publishes the positive status, stops its timer and returns to the information
 * page if the other condition is also met. Timer ticks run on thread-pool threads, so reads of the
 * Frame and page changes go through the application dispatcher.
 */
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.Models;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.Messages;
using Quadania.Client.Repository;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Timers;
using PubSub.Extension;

namespace Quadania.Client.NewTray.Navigation 
{
    public class Navigation : INavigation
    {
        private readonly IInformation _information;
        private readonly INotification _notification;

        private readonly Timer _checkConnectionTimer;
        private readonly Timer _checkComputerIdTimer;
        private readonly IServerRepository _serverRepository;
        private readonly IApplicationModel _applicationModel;
        private readonly ISettingsHelper _settingsHelper;

        public Navigation(
            IInformation information,
            INotification notification,
            IServerRepository serverRepository,
            IApplicationModel applicationModel,
            ISettingsHelper settingsHelper)
        {
            Frame = new Frame
            {
                NavigationUIVisibility = NavigationUIVisibility.Hidden
            };

            Frame.Navigated += (sender, e) =>
            {
                // If the content does not implement IPage, the published message carries null.
                this.Publish(new NavigateToPage(e.Content as IPage));
            };

            _information = information;
            _notification = notification;
            // Subscriptions exist before the timers are created; a negative status arriving in
            // between reads a null timer, and the comparison with false fails, so that message is
            // ignored.
            SetupSubscriptions();

            // Delay checking for offline connection
            _checkConnectionTimer = new Timer(10000);
            _checkConnectionTimer.Elapsed += CheckConnection_Tick;

            // Delay checking of computer id
            _checkComputerIdTimer = new Timer(10000);
            _checkComputerIdTimer.Elapsed += CheckComputerId_Tick;

            _serverRepository = serverRepository;
            _applicationModel = applicationModel;
            _settingsHelper = settingsHelper;
        }

        public Frame Frame { get; }

        public Type GetContentType()
        {
            // Dispatcher.Invoke lets the timer ticks read the Frame's content from their
            // background thread.
            return Application.Current.Dispatcher.Invoke(() => Frame.Content.GetType());
        }

        public bool Navigate(IPage content)
        {
            // Returns true without navigating when the page is already shown, so the journal gets
            // no duplicate entry.
            return Frame.NavigationService.Content == content || Frame.Navigate(content);
        }

        public void GoBack()
        {
            if (Frame.CanGoBack)
                Frame.GoBack();
        }

        public void GoToInformationPage()
        {
            Navigate(_information);
        }

        public void GoToNoConnectionPage()
        {
            // The error text is set before navigating; both errors share one notification
            // instance, so whichever method ran last decides what it shows.
            _notification.DataContext.ConnectionError();
            Navigate(_notification);
        }

        public void GoToNoComputerIdPage()
        {
            _notification.DataContext.ComputerIdMissing();
            Navigate(_notification);
        }

        private void SetupSubscriptions()
        {
            this.Subscribe<ConnectionStatus>(status =>
            {
                if (!status.IsConnected)
                {
                    // Only a negative status arriving while the timer is idle navigates; repeated
                    // reports during polling are skipped.
                    if (_checkConnectionTimer?.Enabled == false)
                    {
                        _checkConnectionTimer.Start();
                        Application.Current.Dispatcher.Invoke(() => GoToNoConnectionPage());
                    }
                }
            });

            this.Subscribe<ComputerIdStatus>(e =>
            {
                if (!e.HasId)
                {
                    if (_checkComputerIdTimer?.Enabled == false)
                    {
                        _checkComputerIdTimer.Start();
                        Application.Current.Dispatcher.Invoke(() => GoToNoComputerIdPage());
                    }
                }
            });
        }

        private bool IsNotificationPageActive => typeof(INotification).IsAssignableFrom(GetContentType());
        private void CheckConnection_Tick(object sender, EventArgs e)
        {
            try
            {
                // An exception from IsOnline is swallowed, so the timer keeps running and retries
                // on the next tick.
                if (_serverRepository.IsOnline())
                {
                    this.Publish(ConnectionStatus.Online);
                    _checkConnectionTimer.Stop();
                    // The page stays on the notification if the computer id is still missing.
                    if (IsNotificationPageActive && _applicationModel.ApplicationsViewModel.HasComputerId)
                        Application.Current.Dispatcher.Invoke(() => GoToInformationPage());
                }
            }
            catch
            {
                // ignored
            }
        }

        private void CheckComputerId_Tick(object sender, EventArgs e)
        {
            try
            {
                // The return value is not used; the id counts as present unless this call throws.
                _settingsHelper.ComputerId();
                this.Publish(ComputerIdStatus.Present);
                _checkComputerIdTimer.Stop();
                if (IsNotificationPageActive && _applicationModel.ApplicationsViewModel.HasConnection)
                    Application.Current.Dispatcher.Invoke(() => GoToInformationPage());
            }
            catch
            {
                // ignored
            }
        }

    }
}
