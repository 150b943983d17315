using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.ViewModel
{
    /// <summary>
    /// The installation progress window: the application, the action and the progress bar.
    /// </summary>
    public class InstallationViewModel : BindableBase, IInstallationProgressViewModel
    {
        private string _installAction;
        private string _installAppName;
        /// <summary>
        /// Both values start at zero. Nothing here keeps InstallProgressBarValue between 0 and
        /// InstallProgressBarMax, so callers must keep it in that range.
        /// </summary>
        private int _installProgressBarMax;
        private int _installProgressBarValue;

        public string InstallAppName
        {
            get => _installAppName;
            set => SetProperty(ref _installAppName, value);
        }

        public string InstallAction
        {
            get => _installAction;
            set => SetProperty(ref _installAction, value);
        }

        public int InstallProgressBarMax
        {
            get => _installProgressBarMax;
            set => SetProperty(ref _installProgressBarMax, value);
        }

        public int InstallProgressBarValue
        {
            get => _installProgressBarValue;
            set => SetProperty(ref _installProgressBarValue, value);
        }
    }
}
