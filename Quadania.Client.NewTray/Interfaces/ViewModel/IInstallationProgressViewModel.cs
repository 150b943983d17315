/*
 * Progress window state: application name, action text, and the maximum and current values of the
 * bar.
 */
using System.Windows;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
    public interface IInstallationProgressViewModel
    {
        string InstallAppName { get; set; }
        string InstallAction { get; set; }
        int InstallProgressBarMax { get; set; }
        int InstallProgressBarValue { get; set; }
    }
}
