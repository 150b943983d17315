/*
 * Contract that builds an energy-save window without any arguments.
 */
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Interfaces.Factories
{
    public interface IEnergySaveWindowFactory
    {
        IEnergySaveWindow CreateEnergySaveWindow();
    }
}
