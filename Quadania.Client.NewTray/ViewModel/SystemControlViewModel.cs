/*
 * Holds the operating-system tab's state: the task list, the selected task, an email address and a
 * save command. Changing SelectedItem also announces IsEmailEnabled so that bindings re-read it.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Models;

namespace Quadania.Client.NewTray.ViewModel
{
    public class SystemControlViewModel : BindableBase, ISystemControlViewModel
    {
        #region Fields
        private DelegateCommand _saveCommand;
        private SystemTaskListItem _selectedItem;
        #endregion Fields

        /// <summary>
        /// EmailAddress and Tasks are plain auto-properties, so replacing them raises no change
        /// notification from this class.
        /// </summary>
        public string EmailAddress { get; set; }

        /// <summary>
        /// Email stays enabled for every task: OperationSystemTask no longer has the Logout task that
        /// turned it off.
        /// </summary>
        public bool IsEmailEnabled
        {
            get
            {
                var selectedItem = SelectedItem;
                if (selectedItem == null)
                {
                    return true;
                }

                return true;
            }
        }

        public ICommand SaveCommand
        {
            get => _saveCommand;
            // The setter casts to DelegateCommand, so assigning any other ICommand type throws
            // InvalidCastException; null passes through.
            set => SetProperty(ref _saveCommand, (DelegateCommand)value);
        }

        public SystemTaskListItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                SetProperty(ref _selectedItem, value);
                // Raised after every assignment, changed or not, because IsEmailEnabled is
                // computed and has no setter of its own.
                OnPropertyChanged("IsEmailEnabled");
            }
        }
        public ObservableCollection<SystemTaskListItem> Tasks { get; set; }
    }
}
