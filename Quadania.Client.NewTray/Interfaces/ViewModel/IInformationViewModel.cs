/*
 * Information view model: computer and user details, client version, usage bars for CPU, memory
 * and disk, a reliability figure, a task list and commands for support and two extra buttons. It
 * inherits the connection and computer-id state from IBindableBase.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Quadania.Client.NewTray.Models;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
    public interface IInformationViewModel : IBindableBase
    {
        string ButtonExtra1Text { get; set; }
        string ButtonExtra2Text { get; set; }
        string ClientVersion { get; set; }
        ICommand CommandPromptCommand { get; set; }
        ICommand ContactSupportCommand { get; set; }
        string Computername { get; set; }
        /// <summary>
        /// The three Visibility properties are read-only, so the implementation determines them
        /// rather than the caller.
        /// </summary>
        Visibility ContactSupportVisibility { get; }
        /// <summary>
        /// Bar colours are exposed as strings, while the bar values are ints.
        /// </summary>
        string CPUBarForeColor { get; set; }
        int CPUBarValue { get; set; }
        string CPUText { get; set; }
        string DiskDriveBarForeColor { get; set; }
        int DiskDriveBarValue { get; set; }
        string DiskdriveText { get; set; }
        ICommand ExtraButton1Command { get; set; }
        Visibility ExtraButton1Visibility { get; }
        ICommand ExtraButton2Command { get; set; }
        Visibility ExtraButton2Visibility { get; }
        string IpAdress { get; set; }
        bool IsSystemInfoLoading { get; set; }
        string MailAddress { get; set; }
        string MemoryBarForeColor { get; set; }
        int MemoryBarValue { get; set; }
        string MemoryText { get; set; }
        string Operatingsystem { get; set; }
        /// <summary>
        /// Read-only, unlike IsSystemInfoLoading, which callers may set.
        /// </summary>
        bool SystemInfoInitialized { get; }
        IEnumerable<TaskData> Tasks { get; set; }
        string Username { get; set; }
        decimal Reliability { get; set; }
    }
}
