/*
 * Holds the user details shown on the user tab. The date texts and the two flags with backing
 * fields go through SetProperty. Username, DisplayName, LoggedOnTo and CanGetUserInformation are
 * plain auto-properties, so changing them raises nothing from this class.
 */
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.ViewModel
{
    public class UserDetailsViewModel : BindableBase, IUserDetailsViewModel
    {
        #region Fields
        private string _passwordExpires;
        private string _accountExpirationDate;
        private string _lastPasswordSet;
        private bool _cannotGetUserInformation;
        private bool _userCanChangePassword;
        #endregion Fields

        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string LoggedOnTo { get; set; }

        public bool CannotGetUserInformation
        {
            get => _cannotGetUserInformation;
            set => SetProperty(ref _cannotGetUserInformation, value);
        }

        /// <summary>
        /// Independent of CannotGetUserInformation: setting one does not update the other, so
        /// whoever sets them must keep them consistent.
        /// </summary>
        public bool CanGetUserInformation { get; set; }

        public string LastPasswordSet
        {
            get => _lastPasswordSet;
            set => SetProperty(ref _lastPasswordSet, value);
        }

        public bool UserCannotChangePassword => !UserCanChangePassword;

        public string AccountExpirationDate
        {
            get => _accountExpirationDate;
            set => SetProperty(ref _accountExpirationDate, value);
        }

        public string PasswordExpires
        {
            get => _passwordExpires;
            set => SetProperty(ref _passwordExpires, value);
        }

        public bool UserCanChangePassword
        {
            get => _userCanChangePassword;
            set
            {
                SetProperty(ref _userCanChangePassword, value);
                // Raised after every set, changed or not, since UserCannotChangePassword is
                // computed from this value and has no setter.
                OnPropertyChanged("UserCannotChangePassword");
            }
        }
    }
}
