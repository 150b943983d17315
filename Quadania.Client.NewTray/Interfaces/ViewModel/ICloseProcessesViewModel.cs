/*
 * Data for the close-processes window: the blocking application's name, the process names and the
 * OK command.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
    public interface ICloseProcessesViewModel
    {
        string ProcessesBlockingApplicationName { get; set; }
        List<string> ProcessesToCloseList { get; set; }
        ICommand OkCommand { get; set; }
    }
}
