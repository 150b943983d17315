using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Interfaces.Factories
{
    public interface IRestartWindowFactory
    {
        /// <summary>
        /// RestartWindowFactory reuses one window until it is closed and rebinds it on every call.
        /// </summary>
        IRestartWindow CreateRestartWindow(string applicationName);
    }
}
