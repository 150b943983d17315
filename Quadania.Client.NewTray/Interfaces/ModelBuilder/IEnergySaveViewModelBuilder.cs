/*
 * Builds the energy-save view model around the postpone and shutdown commands that the caller
 * supplies.
 */
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Interfaces.ModelBuilder
{
    public interface IEnergySaveViewModelBuilder
    {
        IEnergySaveViewModel Build(ICommand postponeCommand, ICommand shutDownCommand);
    }
}
