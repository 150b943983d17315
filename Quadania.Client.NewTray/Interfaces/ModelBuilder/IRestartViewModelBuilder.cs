/*
 * Builds a restart view model from an application name; RestartWindowFactory sets its commands
 * afterwards.
 */
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Interfaces.ModelBuilder
{
    public interface IRestartViewModelBuilder
    {
        IRestartViewModel Build(string applicationName);
    }
}
