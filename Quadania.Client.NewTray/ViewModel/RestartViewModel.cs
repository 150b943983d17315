/*
 * Holds the bindable data of the restart prompt: the application text, the reboot command and the
 * remind-in choices.
 */
using Quadania.Client.NewTray.Interfaces.ViewModel;
using System.Collections.Generic;
using System.Windows.Input;
using Quadania.Client.NewTray.Models;
using Quadania.Client.NewTray.Resources;

namespace Quadania.Client.NewTray.ViewModel
{
    public class RestartViewModel : PostponeableBase, IRestartViewModel
    {
        private string            _applicationName;
        private ICommand          _rebootCommand;
        private List<ValueItem>   _remindInOptions;

        public string ApplicationName
        {
            // The getter returns the RestartBody template filled with the stored name, not the raw
            // name, so reading the value and assigning it back would nest the text.
            get => string.Format(LocalizedText.RestartBody, _applicationName);
            set => SetProperty(ref _applicationName, value);
        }

        public ICommand RebootCommand
        {
            get => _rebootCommand;
            set => SetProperty(ref _rebootCommand, value);
        }

        public List<ValueItem> RemindInOptions
        {
            get => _remindInOptions;
            set => SetProperty(ref _remindInOptions, value);
        }
    }
}
