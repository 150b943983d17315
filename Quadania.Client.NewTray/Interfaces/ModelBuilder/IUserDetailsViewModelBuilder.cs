/*
 * Builds the user-details view model, and later refreshes an existing one in place through
 * UpdateDetails.
 */
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Interfaces.ModelBuilder
{
    public interface IUserDetailsViewModelBuilder
    {
        IUserDetailsViewModel Build();
        void UpdateDetails(IUserDetailsViewModel model);
    }
}
