/*
 * Energy-save countdown state: text, progress and its maximum, postpone options with a selection,
 * and commands to postpone or shut down.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Quadania.Client.NewTray.Models;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
    public interface IEnergySaveViewModel
    {
        string CountDownText { get; set; }
        bool IsCountingDown { get; set; }
        ICommand PostponeCommand { get; set; }
        List<ValueItem> PostponeOptions { get; set; }
        int Progress { get; set; }
        int ProgressMaxValue { get; set; }
        /// <summary>
        /// Chosen entry from PostponeOptions; in RestartWindowFactory, the restart model's
        /// SelectedValue.Value is used as a count of seconds.
        /// </summary>
        ValueItem SelectedValue { get; set; }
        ICommand ShutdownCommand { get; set; }

        void ResetCountDown();
    }
}
