/*
 * Contract for one application request: the ids, names and version involved, when it was
 * registered, its raw status, and the approve and deny commands.
 */
using System;
using System.Windows.Input;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
	public interface IRequestedApplicationViewModel
	{
		Guid ApplicationId { get; set; }
		string ApplicationName { get; set; }
		string ApplicationVersion { get; set; }
		ICommand ApproveRequestCommand { get; set; }
		Guid ComputerId { get; set; }
		string ComputerName { get; set; }
		ICommand DenyRequestCommand { get; set; }
		/// <summary>
		/// Get-only; RequestedApplicationViewModel answers true without a backing field.
		/// </summary>
		bool IsManager { get; }
		DateTime Registered { get; set; }
		Guid RequestId { get; set; }
		byte Status { get; set; }
		string UserName { get; set; }
	}
}
