/*
 * Bindable record of one application request, used as the DataContext of
 * RequestedApplicationWindow. Each data member is backed by a field written through the inherited
 * SetProperty helper; the approve and deny commands are plain auto-properties set from outside,
 * and IsManager is fixed.
 */
using System;
using System.Windows.Input;
using Quadania.Client.NewTray.Infrastructure;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.ViewModels.Dialogs
{
	public class RequestedApplicationViewModel : BindableBase, IRequestedApplicationViewModel
	{
		private byte status;
		private string userName;
		/// <summary>
		/// Guid fields start as Guid.Empty, and registered starts as DateTime.MinValue, until
		/// assigned.
		/// </summary>
		private Guid requestId;
		private string applicationVersion;
		private DateTime registered;
		private Guid computerId;
		private string computerName;
		private Guid applicationId;
		private string applicationName;

		#region Public properties
		public Guid ApplicationId {
			get { return applicationId; }
			set { SetProperty(ref applicationId, value); }
		}

		public string ApplicationName {
			get { return applicationName; }
			set { SetProperty(ref applicationName, value); }
		}

		public string ApplicationVersion {
			get { return applicationVersion; }
			set { SetProperty(ref applicationVersion, value); }
		}

		/// <summary>
		/// Assigned directly, without SetProperty; the same goes for DenyRequestCommand.
		/// </summary>
		public ICommand ApproveRequestCommand { get; set; }

		public Guid ComputerId {
			get { return computerId; }
			set { SetProperty(ref computerId, value); }
		}

		public string ComputerName {
			get { return computerName; }
			set { SetProperty(ref computerName, value); }
		}

		public ICommand DenyRequestCommand { get; set; }

		public DateTime Registered {
			get { return registered; }
			set { SetProperty(ref registered, value); }
		}

		public Guid RequestId {
			get { return requestId; }
			set { SetProperty(ref requestId, value); }
		}

		/// <summary>
		/// Kept as a raw byte; this class gives its values no meaning.
		/// </summary>
		public byte Status {
			get { return status; }
			set { SetProperty(ref status, value); }
		}

		public string UserName {
			get { return userName; }
			set { SetProperty(ref userName, value); }
		}

        /// <summary>
        /// Always true: there is no field behind it, so it never changes and no setter exists to
        /// raise a change.
        /// </summary>
        public bool IsManager { get { return true; } }
        #endregion
    }
}
