/*
 * Bindable state for the restart dialog, used as RestartWindow's DataContext. Name, countdown
 * text, selection and title are field-backed and set through the inherited SetProperty helper; the
 * reboot and postpone commands and the remind-in list are plain auto-properties filled in by the
 * creator. Nothing in the class advances the countdown or acts on a selection itself.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Quadania.Client.NewTray.Infrastructure;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Models;

namespace Quadania.Client.NewTray.ViewModels.Dialogs
{
    public class RestartViewModel : BindableBase, IRestartViewModel
    {
        #region Private fields

        private string _applicationName;
        private string _countDownText;
        private ValueItem _selectedValue;
        private string _windowTitle;

        #endregion

        #region Public Properties

        public string ApplicationName
        {
            get { return _applicationName; }
            set { SetProperty(ref _applicationName, value); }
        }

        public string CountDownText
        {
            get { return _countDownText; }
            set { SetProperty(ref _countDownText, value); }
        }

        /// <summary>
        /// Both commands are plain auto-properties, assigned without SetProperty.
        /// </summary>
        public ICommand PostponeCommand { get; set; }
        public ICommand RebootCommand { get; set; }

        /// <summary>
        /// A List, so later additions are not reported to a bound view; replace the whole list
        /// instead.
        /// </summary>
        public List<ValueItem> RemindInOptions { get; set; }

        public ValueItem SelectedValue
        {
            get { return _selectedValue; }
            set
            {
                // Stores any value, including one not found in RemindInOptions.
                SetProperty(ref _selectedValue, value);
            }
        }

        public string WindowTitle
        {
            get { return _windowTitle; }
            set { SetProperty(ref _windowTitle, value); }
        }

        #endregion
    }
}
