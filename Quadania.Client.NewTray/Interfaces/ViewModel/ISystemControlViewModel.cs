/*
 * Contract for the system-control page: a task list with its selection, an email address with its
 * enabled flag, and a save command, all on top of IBindableBase.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Quadania.Client.NewTray.Models;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
	public interface ISystemControlViewModel : IBindableBase
	{
		string EmailAddress { get; set; }
		/// <summary>
		/// Get-only, so a view can bind to it but not set it.
		/// </summary>
		bool IsEmailEnabled { get; }
		ICommand SaveCommand { get; set; }
		SystemTaskListItem SelectedItem { get; set; }
		ObservableCollection<SystemTaskListItem> Tasks { get; set; }
	}
}
