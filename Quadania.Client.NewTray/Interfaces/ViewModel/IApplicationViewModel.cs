/*
 * One application entry: identity, texts, a byte Status and Assignment, read-only flags for a
 * pending install, reinstall, uninstall or request, and one command for each action. Only some
 * properties are settable; the flags, GroupName, Optional and StatusImage are read-only.
 */
using System;
using System.Windows.Input;
using Quadania.Common.DataContract;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
    public interface IApplicationViewModel
    {
        Guid ApplicationId { get; set; }
        byte Assignment { get; set; }
        string Description { get; set; }
        string GroupName{ get; }
        ICommand InstallCommand { get; set; }
        bool IsMarkedForInstall { get; }
        bool IsMarkedForReinstall { get; }
        bool IsMarkedForUninstall { get; }
        bool IsRequested { get; }
        string Name { get; set; }
        bool Optional { get; }
        ICommand ReinstallCommand { get; set; }
        ICommand RequestCommand { get; set; }
        byte Status { get; set; }
        int StatusImage { get; }
        ICommand UninstallCommand { get; set; }
        string Version { get; set; }
    }
}
