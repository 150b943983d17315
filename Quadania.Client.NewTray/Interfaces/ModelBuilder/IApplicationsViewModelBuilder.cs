/*
 * Builds the applications view model, and separately loads, asynchronously, each of its four
 * lists: assigned, optional, requestable and requested applications.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Interfaces.ModelBuilder
{
    public interface IApplicationsViewModelBuilder
    {
        /// <summary>
        /// Build is synchronous; the four Get methods return their lists as tasks.
        /// </summary>
        IApplicationsViewModel Build();
        Task<ObservableCollection<IApplicationViewModel>> GetApplicationsList();
        Task<ObservableCollection<IApplicationViewModel>> GetOptionalApplicationsList();
        Task<ObservableCollection<IApplicationViewModel>> GetRequestableApplications();
        Task<ObservableCollection<IRequestedApplicationViewModel>> GetRequestedApplications();
    }
}
