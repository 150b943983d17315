using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.ViewModel
{
    /// <summary>
    /// The energy-save prompt: the postpone countdown plus a shutdown command.
    /// </summary>
    public class EnergySaveViewModel : PostponeableBase, IEnergySaveViewModel
    {
        public ICommand ShutdownCommand { get; set; }
    }
}
