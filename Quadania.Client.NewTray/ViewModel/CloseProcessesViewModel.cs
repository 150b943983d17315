using System.Collections.Generic;
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.ViewModel
{
    /// <summary>
    /// The prompt listing the programs to close before an application can be installed.
    /// </summary>
    public class CloseProcessesViewModel : BindableBase, ICloseProcessesViewModel
    {
        private string _processesBlockingApplicationName;
        /// <summary>
        /// A plain List raises nothing when its items change, so the view updates only when a new
        /// list is assigned here.
        /// </summary>
        private List<string> _processesToCloseList;

        public string ProcessesBlockingApplicationName
        {
            get => _processesBlockingApplicationName;
            set => SetProperty(ref _processesBlockingApplicationName, value);
        }

        public List<string> ProcessesToCloseList
        {
            get => _processesToCloseList;
            set => SetProperty(ref _processesToCloseList, value);
        }

        public ICommand OkCommand { get; set; }
    }
}
