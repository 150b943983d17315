/*
 * Contract that builds the system-control view model without any arguments.
 */
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Interfaces.ModelBuilder
{
    public interface ISystemControlViewModelBuilder
    {
        ISystemControlViewModel Build();
    }
}
