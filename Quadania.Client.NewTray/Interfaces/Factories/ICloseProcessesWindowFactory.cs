/*
 * Builds a window listing the processes to close and the application they block, with an
 * okDelegate for confirmation.
 */
using System;
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Interfaces.Factories
{
    public interface ICloseProcessesWindowFactory
    {
        ICloseProcessesWindow CreateCloseProcessesWindow(string processesToClose, string processesBlockingApplicationName, Action okDelegate);
    }
}
