/*
 * View model for the application screens. It holds four collections (assigned, optional,
 * requestable and requested applications), each paired with its own selected item, and adds flags
 * for loading and for the dialogs, plus two commands that toggle flyouts. Through IBindableBase it
 * also carries the connection and computer-id state.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Quadania.Common.DataContract;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
    public interface IApplicationsViewModel : IBindableBase
    {
        ObservableCollection<IApplicationViewModel> Applications { get; set; }
        bool IsLoadingApplications { get; set; }
        /// <summary>
        /// Unlike IsLoadingApplications, this flag is read-only through the interface.
        /// </summary>
        bool IsLoadingRequestedApplications { get; }
        ObservableCollection<IApplicationViewModel> OptionalApplications { get; set; }
        ObservableCollection<IApplicationViewModel> RequastableApplications { get; set; }
        ObservableCollection<IRequestedApplicationViewModel> RequestedApplications { get; set; }
        IApplicationViewModel SelectedApp { get; set; }
        IApplicationViewModel SelectedOptionalApp { get; set; }
        IApplicationViewModel SelectedRequastableApplication { get; set; }
        IRequestedApplicationViewModel SelectedRequestedApp { get; set; }
        bool ShowOptionalDialog { get; set; }
        bool ShowRequestApplications { get; set; }
        bool ShowRequestDialog { get; set; }
        ICommand ToggleOptionalApplicationFlyoutCommand { get; set; }
        ICommand ToggleRequestApplicationFlyoutCommand { get; set; }
    }
}
