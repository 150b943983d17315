/*
 * Holds the bindable state of one menu entry: its text, icon, command, enablement and optional
 * page, with each setter going through SetProperty.
 */
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.ViewModel
{
    public class MenuItem : BindableBase, IMenuItem
    {
        private DelegateCommand _command;
        private object          _icon;
        private string          _text;
        private IPage           _navigationContent;

        public ICommand Command
        {
            get => _command;
            // Because of the cast, only a non-generic DelegateCommand or null can be assigned; any
            // other ICommand throws InvalidCastException.
            set => SetProperty(ref _command, (DelegateCommand)value);
        }

        public object Icon
        {
            get => _icon;
            set => SetProperty(ref _icon, value);
        }

        private bool _isEnabled = true;

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        /// <summary>
        /// This value is derived rather than stored: an entry counts as navigation exactly when
        /// NavigationContent is set, and only code in this assembly can set it.
        /// </summary>
        public bool IsNavigation { get => NavigationContent != null; }

        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        public IPage NavigationContent
        {
            get => _navigationContent;
            internal set => SetProperty(ref _navigationContent, value);
        }
    }
}
