/*
 * Builds the shell's navigation menus and tracks the current page. The constructor fills the
 * shared Menu with an Information entry plus the Applications, Operating System and User Details
 * entries that settings enable, and puts one Error entry into OptionsMenu. Connection and
 * computer-id messages turn that Error entry on and off. ItemCommand navigates when a navigation
 * item is invoked, and GetItem and GetOptionsItem map a page back to its menu entry.
 */
using System;
using System.Linq;
using MahApps.Metro.IconPacks;
using PubSub.Extension;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.Messages;
using Quadania.Client.NewTray.Navigation;
using Quadania.Client.NewTray.Resources;

namespace Quadania.Client.NewTray.ViewModel
{
    public class ShellViewModel : ViewModelBase, IShellViewModel
    {
        #region Fields

        private bool _alwaysOntop;
        private IPage _content;
        private IMenuItem _selectedOptionsItem;
        private IMenuItem _selectedItem;

        /// <summary>
        /// Both start true, so the Error entry starts disabled. Each flag keeps the last reported
        /// state so that a new message can be combined with the other flag's last value.
        /// </summary>
        private bool hasConnection = true;
        private bool hasComputerId = true;

        #endregion Fields

        public ShellViewModel(
            ISettingsHelper settingsHelper, 
            IInformation information, 
            IApplications applications,
            ISystemControl systemControl,
            IUserDetails userDetails,
            INotification notification,
            INavigation navigation)
        {
            // A null item or one whose IsNavigation is not true is ignored; otherwise the
            // navigation service is told first and Content is set to the same page afterwards.
            ItemCommand = new DelegateCommand<MenuItem>(menuItem =>
            {
                if (menuItem?.IsNavigation == true)
                {
                    navigation.Navigate(menuItem.NavigationContent);
                    Content = menuItem.NavigationContent;
                }
            });
            // Menu and OptionsMenu are static collections shared by every ViewModelBase, so these
            // Add calls append to one app-wide list, in this order: Information first, then each
            // enabled tab.
            Menu.Add(new MenuItem
            {
                Icon = new PackIconFontAwesome {Kind = PackIconFontAwesomeKind.HouseDamageSolid},
                Text = LocalizedText.Information,
                NavigationContent = information
            });

            if (settingsHelper.ShowApplicationTab())
            {
                Menu.Add(new MenuItem
                {
                    Icon = new PackIconFontAwesome {Kind = PackIconFontAwesomeKind.BoxOpenSolid},
                    Text = LocalizedText.Applications,
                    NavigationContent = applications
                });
            }

            if (settingsHelper.ShowOperationSystemTab())
            {
                Menu.Add(new MenuItem
                {
                    Icon = new PackIconFontAwesome {Kind = PackIconFontAwesomeKind.ServerSolid},
                    Text = LocalizedText.OperatingSystem,
                    NavigationContent = systemControl
                });
            }

            if(settingsHelper.ShowUserTab())
            {
                Menu.Add(new MenuItem
                {
                    Icon = new PackIconFontAwesome {Kind = PackIconFontAwesomeKind.UserCircleSolid},
                    Text = LocalizedText.UserDetails,
                    NavigationContent = userDetails
                });
            }

            // Kept in a local so both subscriptions below toggle the same instance.
            var notificationMenuItem = new MenuItem
            {
                Icon = new PackIconFontAwesome {Kind = PackIconFontAwesomeKind.ExclamationSolid},
                Text = LocalizedText.Error,
                IsEnabled = false,
                NavigationContent = notification
            };
            OptionsMenu.Add(notificationMenuItem);

            // The entry is enabled while either problem holds. For example, a ConnectionStatus
            // with IsConnected true that arrives after a ComputerIdStatus with HasId false still
            // leaves it enabled, because hasComputerId is false.
            this.Subscribe<ConnectionStatus>(status =>
            {
                hasConnection = status.IsConnected;
                notificationMenuItem.IsEnabled = !status.IsConnected || !hasComputerId;
            });

            // Mirror of the connection handler: it combines the incoming HasId with the last known
            // connection state.
            this.Subscribe<ComputerIdStatus>(status =>
            {
                hasComputerId = status.HasId;
                notificationMenuItem.IsEnabled = !status.HasId || !hasConnection;
            });
            Title = settingsHelper.GetApplicationTitle();
        }

        public bool AlwaysOntop
        {
            get => _alwaysOntop;
            set => SetProperty(ref _alwaysOntop, value);
        }

        /// <summary>
        /// Read once from settings in the constructor and never changed afterwards.
        /// </summary>
        public string Title { get; }
        public IPage Content
        {
            get => _content;
            set => SetProperty(ref _content, value);
        }
        public IMenuItem SelectedOptionsItem
        {
            get => _selectedOptionsItem;
            set => SetProperty(ref _selectedOptionsItem, value);
        }
        public IMenuItem SelectedItem
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }

        /// <summary>
        /// Null content yields null; otherwise the result is the first Menu item whose
        /// NavigationContent equals the page, or null if there is none.
        /// </summary>
        public IMenuItem GetItem(IPage content)
        {
            return content != null ? Menu.FirstOrDefault(m => m.NavigationContent.Equals(content)) : null;
        }

        /// <summary>
        /// Same lookup over OptionsMenu.
        /// </summary>
        public IMenuItem GetOptionsItem(IPage content)
        {
            return content != null ? OptionsMenu.FirstOrDefault(m => m.NavigationContent.Equals(content)) : null;
        }
    }
}
