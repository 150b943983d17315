using System.Collections.ObjectModel;
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.ViewModel
{
    /// <summary>
    /// The applications page: the four lists, their selections and the two flyouts. Both lists
    /// count as loading until their first fetch has ended.
    /// </summary>
    public class ApplicationsViewModel : BindableBase, IApplicationsViewModel
    {
        private ObservableCollection<IApplicationViewModel> _applications;
        private bool _isLoadingApplications = true;
        private bool _isLoadingRequestedApplications = true;
        private ObservableCollection<IApplicationViewModel> _optionalApplications;
        private ObservableCollection<IApplicationViewModel> _requastableApplications;
        private ObservableCollection<IRequestedApplicationViewModel> _requestedApplications;
        private IApplicationViewModel _selectedApp;
        private IApplicationViewModel _selectedOptionalApp;
        private IApplicationViewModel _selectedRequastableApplication;
        private IRequestedApplicationViewModel _selectedRequestedApp;
        private bool _showOptionalDialog;
        private bool _showRequestApplications;
        private bool _showRequestDialog;
        private ICommand _toggleOptionalApplicationFlyoutCommand;
        private ICommand _toggleRequestApplicationFlyoutCommand;

        /// <summary>
        /// SetProperty compares collections by reference. Assigning a new collection always
        /// notifies, even with the same items, and assigning the current one never does.
        /// </summary>
        public ObservableCollection<IApplicationViewModel> Applications
        {
            get => _applications;
            set => SetProperty(ref _applications, value);
        }

        public bool IsLoadingApplications
        {
            get => _isLoadingApplications;
            set => SetProperty(ref _isLoadingApplications, value);
        }

        public bool IsLoadingRequestedApplications
        {
            get => _isLoadingRequestedApplications;
            set => SetProperty(ref _isLoadingRequestedApplications, value);
        }

        public ObservableCollection<IApplicationViewModel> OptionalApplications
        {
            get => _optionalApplications;
            set => SetProperty(ref _optionalApplications, value);
        }

        public ObservableCollection<IApplicationViewModel> RequastableApplications
        {
            get => _requastableApplications;
            set => SetProperty(ref _requastableApplications, value);
        }

        public ObservableCollection<IRequestedApplicationViewModel> RequestedApplications
        {
            get => _requestedApplications;
            set => SetProperty(ref _requestedApplications, value);
        }

        /// <summary>
        /// The default comparer uses the overridden ApplicationViewModel.Equals, so setting another
        /// instance equal to the current one keeps the old instance and raises nothing.
        /// </summary>
        public IApplicationViewModel SelectedApp
        {
            get => _selectedApp;
            set => SetProperty(ref _selectedApp, value);
        }

        public IApplicationViewModel SelectedOptionalApp
        {
            get => _selectedOptionalApp;
            set => SetProperty(ref _selectedOptionalApp, value);
        }

        public IApplicationViewModel SelectedRequastableApplication
        {
            get => _selectedRequastableApplication;
            set => SetProperty(ref _selectedRequastableApplication, value);
        }

        public IRequestedApplicationViewModel SelectedRequestedApp
        {
            get => _selectedRequestedApp;
            set => SetProperty(ref _selectedRequestedApp, value);
        }

        /// <summary>
        /// ApplicationModel polls the optional list only while this is true and the applications
        /// page is shown.
        /// </summary>
        public bool ShowOptionalDialog
        {
            get => _showOptionalDialog;
            set => SetProperty(ref _showOptionalDialog, value);
        }

        /// <summary>
        /// ApplicationModel writes this from the settings each time the requestable or requested
        /// list changes.
        /// </summary>
        public bool ShowRequestApplications
        {
            get => _showRequestApplications;
            set => SetProperty(ref _showRequestApplications, value);
        }

        public bool ShowRequestDialog
        {
            get => _showRequestDialog;
            set => SetProperty(ref _showRequestDialog, value);
        }

        public ICommand ToggleOptionalApplicationFlyoutCommand
        {
            get => _toggleOptionalApplicationFlyoutCommand;
            set => SetProperty(ref _toggleOptionalApplicationFlyoutCommand, value);
        }

        public ICommand ToggleRequestApplicationFlyoutCommand
        {
            get => _toggleRequestApplicationFlyoutCommand;
            set => SetProperty(ref _toggleRequestApplicationFlyoutCommand, value);
        }
    }
}
