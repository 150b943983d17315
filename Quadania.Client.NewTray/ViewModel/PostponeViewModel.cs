/*
 * Supplies the texts of a postpone prompt for installing or uninstalling one application. Each
 * localized string is chosen from the action code given at construction.
 */
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Resources;

namespace Quadania.Client.NewTray.ViewModel
{
    public class PostponeViewModel : PostponeableBase, IPostponeViewModel
    {
        private ICommand _installCommand;
        private readonly int _action;
        private readonly string _applicationName;

        public PostponeViewModel(int action, string applicationName)
        {
            ProgressMaxValue = 60;
            _action          = action;
            _applicationName = applicationName;
        }


        public ICommand InstallCommand
        {
            get => _installCommand;
            set => SetProperty(ref _installCommand, value);
        }

        public string PostponeTitle
        {
            // The title and the body both pass the application name as the only format argument,
            // so the localized templates decide where it appears.
            get => string.Format(Installing ? LocalizedText.PostponeInstallationTitle : LocalizedText.PostponeUnInstallationTitle, _applicationName);
        }

        public string PostponeBody
        {
            get => string.Format(Installing ? LocalizedText.PostponeInstallationBody : LocalizedText.PostponeUninstallation, _applicationName);
        }

        public string ActionIn
        {
            get => Installing ? LocalizedText.InstallIn : LocalizedText.UninstallIn;
        }

        public string ActionButtonText
        {
            get => Installing ? LocalizedText.Install    : LocalizedText.Uninstall;
        }

        private bool Installing
        {
            // Only action code 1 selects the install texts; every other value, such as 0 or 2,
            // falls through to the uninstall ones.
            get => _action == 1;
        }

        public string ApplicationName { get => _applicationName; }
    }
}
