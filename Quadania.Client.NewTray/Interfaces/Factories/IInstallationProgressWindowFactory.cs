/*
 * Builds a progress window from an application name, an action text, and a maximum and a current
 * value.
 */
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Interfaces.Factories
{
    public interface IInstallationProgressWindowFactory
    {
        IInstallationProgressWindow CreateInstallProgressWindow(string installAppName, string action, int max, int value);
    }
}
