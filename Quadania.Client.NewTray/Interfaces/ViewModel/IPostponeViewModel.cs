/*
 * Contract for the postpone-installation dialog's state: countdown text and progress bounds, the
 * postpone choices and current selection, and the install and postpone commands.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Quadania.Client.NewTray.Models;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
	public interface IPostponeViewModel
	{
		string CountDownText { get; set; }
		ICommand InstallCommand { get; set; }
		bool IsCountingDown { get; set; }
		/// <summary>
		/// Read-only here; PostponeViewModel sets the body through a protected setter.
		/// </summary>
		string PostponeBody { get; }
		ICommand PostponeCommand { get; set; }
		List<ValueItem> PostponeOptions { get; set; }
		int Progress { get; set; }
		int ProgressMaxValue { get; set; }
		ValueItem SelectedValue { get; set; }
		string WindowTitle { get; set; }
		string ApplicationName { get; }
	}
}
