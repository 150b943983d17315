using Ninject;
using Quadania.Client.NewTray.Interfaces.Factories;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.ViewModel;

namespace Quadania.Client.NewTray.Factories
{
    /// <summary>
    /// Reuses one window until it is closed; each call replaces its data context but does not show
    /// it.
    /// </summary>
    public class InstallationProgressWindowFactory : IInstallationProgressWindowFactory
    {
        private IInstallationProgressWindow _window;
        private readonly IKernel _kernel;

        public InstallationProgressWindowFactory(IKernel kernel)
        {
            _kernel = kernel;
        }

        /// <summary>
        /// The window is returned unshown, so the caller decides when to display it.
        /// </summary>
        public IInstallationProgressWindow CreateInstallProgressWindow(string installAppName, string action, int max, int value)
        {
            // A closed window cannot be shown again, so after one is closed the next call makes a new one.
            if (_window == null) { _window = _kernel.Get<IInstallationProgressWindow>(); _window.Closed += (s, e) => _window = null; }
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
