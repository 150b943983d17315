/*
 * Read-only aggregate of five view models, covering applications, information, notifications,
 * system control and user details.
 */
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Interfaces.Models
{
    public interface IApplicationModel
    {
        IApplicationsViewModel ApplicationsViewModel { get; }
        IInformationViewModel InformationViewModel { get; }
        INotificationViewModel NotificationViewModel { get; }
        ISystemControlViewModel SystemControlViewModel { get; }
        IUserDetailsViewModel UserDetailsViewModel { get; }
    }
}
