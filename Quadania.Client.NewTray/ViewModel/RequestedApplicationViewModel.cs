/*
 * Copies one RequestData record into a bindable view model for an application request. It adds
 * approve and deny commands and a flag telling whether the request belongs to a user other than
 * the current one. Equality is defined on the requested application, version, status and computer
 * rather than on the request itself.
 */
using System;
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Common.DataContract;

namespace Quadania.Client.NewTray.ViewModel
{
    public class RequestedApplicationViewModel : BindableBase, IRequestedApplicationViewModel
    {
        private ICommand _approveRequestCommand;
        private ICommand _denyRequestCommand;

        /// <summary>
        /// Values are copied once, so later changes to requestData are not reflected here.
        /// </summary>
        public RequestedApplicationViewModel(RequestData requestData)
        {
            RequestId       = requestData.RequestId;
            UserName        = requestData.UserName;
            ComputerId      = requestData.ComputerId;
            ComputerName    = requestData.ComputerName;
            Registered      = requestData.Registered;
            ApplicationId   = requestData.ApplicationId;
            ApplicationName = requestData.ApplicationName;
            ApplicationVersion = requestData.ApplicationVersion;
            Status           = requestData.Status;
        }

        public Guid ApplicationId { get; set; }

        public string ApplicationName { get; set; }

        public string ApplicationVersion { get; set; }

        public ICommand ApproveRequestCommand
        {
            get => _approveRequestCommand;
            // Assigning anything other than a non-generic DelegateCommand or null throws
            // InvalidCastException.
            set => SetProperty(ref _approveRequestCommand, (DelegateCommand)value);
        }

        public Guid ComputerId { get; set; }

        public string ComputerName { get; set; }

        public ICommand DenyRequestCommand
        {
            get => _denyRequestCommand;
            set => SetProperty(ref _denyRequestCommand, (DelegateCommand)value);
        }

        /// <summary>
        /// True when the request's user name differs from the account running this process, using a
        /// case-sensitive comparison; for example, "Bob" and "bob" count as different users.
        /// </summary>
        public bool IsManager { get => UserName != Environment.UserName; }

        public DateTime Registered { get; set; }

        public Guid RequestId { get; set; }

        public byte Status { get; set; }

        public string UserName { get; set; }
        
        public override bool Equals(object obj)
        {
            // RequestId, UserName and Registered are ignored. Two requests from different users
            // for the same application, version and computer with the same status therefore
            // compare equal.
            if (obj == null || !(obj is RequestedApplicationViewModel))
                return false;

            var compareItem = obj as RequestedApplicationViewModel;

            var areEqual = false;
            if (ApplicationName == compareItem.ApplicationName
            && Status == compareItem.Status
            && ApplicationVersion == compareItem.ApplicationVersion
            && ComputerId == compareItem.ComputerId
            && ApplicationId == compareItem.ApplicationId
               )
                areEqual = true;

            return areEqual;
        }

        public override int GetHashCode()
        {
            // Hashing only ApplicationId stays consistent with Equals, because equal items always
            // share it; items that differ only in other fields simply share a hash.
            return ApplicationId.GetHashCode();
        }


    }
}
