using System;
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Resources;
using Quadania.Common.DataContract;

namespace Quadania.Client.NewTray.ViewModel
{
    /// <summary>
    /// One application of the lists on the applications page. Two instances are equal when they
    /// show the same application in the same state, so a refresh that brings nothing new keeps the
    /// list (and the marked flags) as they are.
    /// </summary>
    public class ApplicationViewModel : BindableBase, IApplicationViewModel
    {
        /// <summary>
        /// The marked flags are not part of Equals, so instances that differ only in them are
        /// equal.
        /// </summary>
        private bool _isMarkedForInstall;
        private bool _isMarkedForReinstall;
        private bool _isMarkedForUninstall;
        private bool _isRequested;

        public Guid ApplicationId { get; set; }
        public byte Assignment { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Status, Assignment, ActionTimeUTC and PostponeTimePassed raise no PropertyChanged.
        /// StatusImage is reread only when a marked flag changes or the instance is replaced.
        /// </summary>
        public byte Status { get; set; }
        public bool Optional { get; set; }
        public DateTime? ActionTimeUTC { get; set; }
        public bool PostponeTimePassed { get; set; }

        public ICommand InstallCommand { get; set; }
        public ICommand ReinstallCommand { get; set; }
        public ICommand RequestCommand { get; set; }
        public ICommand UninstallCommand { get; set; }

        public string GroupName => Optional ? LocalizedText.OptionalApplications : LocalizedText.MandatoryApplications;

        public bool IsMarkedForInstall
        {
            get => _isMarkedForInstall;
            set
            {
                SetProperty(ref _isMarkedForInstall, value);
                // StatusImage depends on the flag, so it is notified too, even when SetProperty
                // found the value unchanged.
                OnPropertyChanged(nameof(StatusImage));
            }
        }

        public bool IsMarkedForReinstall
        {
            get => _isMarkedForReinstall;
            set
            {
                SetProperty(ref _isMarkedForReinstall, value);
                OnPropertyChanged(nameof(StatusImage));
            }
        }

        public bool IsMarkedForUninstall
        {
            get => _isMarkedForUninstall;
            set
            {
                SetProperty(ref _isMarkedForUninstall, value);
                OnPropertyChanged(nameof(StatusImage));
            }
        }

        public bool IsRequested
        {
            get => _isRequested;
            // IsRequested does not feed StatusImage, so it raises no extra notification.
            set => SetProperty(ref _isRequested, value);
        }

        /// <summary>
        /// 0 error (unknown status), 1 installed, 2 installing, 3 uninstalling, 4 reinstalling,
        /// 5 waiting (postponed, or not assigned yet): the icons of ValueToIconConverter.
        /// </summary>
        public int StatusImage
        {
            get
            {
                // The order decides ties: a reinstall mark beats uninstall, which beats install.
                // For example, reinstall and uninstall both marked gives 4.
                if (IsMarkedForReinstall || Status == ClientApplicationData.ApplicationStatus.Repairing)
                    return 4;
                if (IsMarkedForUninstall)
                    return 3;
                if (IsMarkedForInstall)
                    return 2;
                if (Status == ClientApplicationData.ApplicationStatus.Installed)
                    return 1;
                if (Status != ClientApplicationData.ApplicationStatus.NotInstalled)
                    return 0;
                // Not installed: assigned ones are being installed unless postponed; the others wait.
                if (Assignment == ClientApplicationData.AssignmentState.Assigned && (ActionTimeUTC == null || ActionTimeUTC <= DateTime.UtcNow || PostponeTimePassed))
                    return 2;
                // Reached when not installed and either unassigned, or assigned with ActionTimeUTC
                // still ahead and PostponeTimePassed false. The result depends on the clock, yet
                // nothing notifies when ActionTimeUTC passes.
                return 5;
            }
        }

        public override bool Equals(object obj)
        {
            // Description, Optional, the commands and the marked flags are not compared.
            return obj is ApplicationViewModel other
                   && ApplicationId == other.ApplicationId
                   && Name == other.Name
                   && Version == other.Version
                   && Status == other.Status
                   && Assignment == other.Assignment
                   && ActionTimeUTC == other.ActionTimeUTC
                   && PostponeTimePassed == other.PostponeTimePassed;
        }

        public override int GetHashCode()
        {
            // Hashing only ApplicationId stays consistent with Equals, since equal instances
            // always share it.
            return ApplicationId.GetHashCode();
        }
    }
}
