/*
 * Contract for the restart dialog: countdown text, the remind-in choices with the current
 * selection, and the reboot and postpone commands.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Quadania.Client.NewTray.Models;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
	public interface IRestartViewModel
	{
		string ApplicationName { get; set; }
		string CountDownText { get; set; }
		ICommand PostponeCommand { get; set; }
		ICommand RebootCommand { get; set; }
		List<ValueItem> RemindInOptions { get; set; }
		ValueItem SelectedValue { get; set; }
		string WindowTitle { get; set; }
	}
}
