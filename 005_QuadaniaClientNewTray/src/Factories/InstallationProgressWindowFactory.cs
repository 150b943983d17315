using Quadania.Client.NewTray.Interfaces.Factories;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.ViewModel;

namespace Quadania.Client.NewTray.Factories
{
    /// <summary>
    /// Reuses the single injected window; each call replaces its data context but does not show it.
    /// </summary>
    public class InstallationProgressWindowFactory : IInstallationProgressWindowFactory
    {
        private readonly IInstallationProgressWindow _window;

        public InstallationProgressWindowFactory(IInstallationProgressWindow installationProgressWindow)
        {
            _window = installationProgressWindow;
        }

        /// <summary>
        /// The window is returned unshown, so the caller decides when to display it.
        /// </summary>
        public IInstallationProgressWindow CreateInstallProgressWindow(string installAppName, string action, int max, int value)
        {
            _window.DataContext = new InstallationViewModel
            {
                InstallAppName = installAppName,
                InstallAction = action,
                InstallProgressBarValue = value,
                InstallProgressBarMax = max
            };

            return _window;
        }
    }
}
