using System.Windows;
using MahApps.Metro.Controls;
using PubSub.Extension;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.Messages;
using Quadania.Client.NewTray.Navigation;

namespace Quadania.Client.NewTray
{
    /// <summary>
    /// The main window: the menus of the shell view model beside the navigation frame. It publishes
    /// WindowVisibleStatus whenever it is shown, hidden, minimized or restored, so the information
    /// page refreshes only while it can be seen.
    /// </summary>
    public partial class MainWindow : MetroWindow, IMainWindow
    {
        public MainWindow(IShellViewModel shellViewModel, INavigation navigation)
        {
            DataContext = shellViewModel;
            InitializeComponent();

            PageHost.Content = navigation.Frame;

            IsVisibleChanged += (sender, e) => PublishVisibleStatus();
            StateChanged += (sender, e) => PublishVisibleStatus();
        }

        public new IShellViewModel DataContext
        {
            get => base.DataContext as IShellViewModel;
            set => base.DataContext = value;
        }

        private void PublishVisibleStatus()
        {
            this.Publish(IsVisible && WindowState != WindowState.Minimized ? WindowVisibleStatus.Visible : WindowVisibleStatus.Hidden);
        }
    }
}
