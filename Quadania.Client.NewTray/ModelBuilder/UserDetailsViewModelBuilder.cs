/*
 * Fills a user-details view model from the system service's account information plus the current
 * Windows user and domain names. Build creates the model and UpdateDetails fills it, so the same
 * code can refresh an existing model. Each update publishes UserInformationStatus.Empty or Loaded
 * to tell whether account details were found.
 */
using System;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Messages;
using Quadania.Client.NewTray.Resources;
using Quadania.Client.NewTray.ViewModel;
using Quadania.Client.Services;
using PubSub.Extension;
namespace Quadania.Client.NewTray.ModelBuilder
{
    public class UserDetailsViewModelBuilder : IUserDetailsViewModelBuilder
    {
        private readonly ISystemService _systemService;

        public UserDetailsViewModelBuilder(ISystemService systemService)
        {
            _systemService = systemService;
        }

        public IUserDetailsViewModel Build()
        {
            var model = new UserDetailsViewModel();
            UpdateDetails(model);

            return model;
        }

        public void UpdateDetails(IUserDetailsViewModel model)
        {
            var userDetail = _systemService.GetUserDetail();

            model.Username = Environment.UserName;
            model.LoggedOnTo = Environment.UserDomainName;

            // Without account details only the user and domain names are kept; the other text
            // fields are blanked and the failure flag is set.
            if (userDetail == null)
            {
                model.CannotGetUserInformation = true;
                model.DisplayName = string.Empty;
                model.LastPasswordSet = string.Empty;
                model.AccountExpirationDate = string.Empty;
                model.PasswordExpires = string.Empty;
                this.Publish(UserInformationStatus.Empty);
                return;
            }

            this.Publish(UserInformationStatus.Loaded);

            model.UserCanChangePassword = !userDetail.UserCannotChangePassword;
            model.CannotGetUserInformation = false;
            model.DisplayName = userDetail.DisplayName;
            model.LastPasswordSet = userDetail.LastPasswordSet.ToString();
            // A missing expiry date is shown as the localized Never text.
            model.AccountExpirationDate = userDetail.AccountExpirationDate == null
                ? LocalizedText.Never
                : userDetail.AccountExpirationDate.ToString();

            var passwordExpires = LocalizedText.Never;
            try
            {
                // Expiry is the last password change plus MaxPasswordAge days, so an age of 42
                // gives 42 days after that change; any exception while computing it, such as a
                // missing last-set time, falls back to Never.
                if (!userDetail.PasswordNeverExpires)
                {
                    passwordExpires = userDetail.LastPasswordSet
                        .Value.AddDays(userDetail.MaxPasswordAge)
                        .ToString();
                }
            }
            catch
            {
                passwordExpires = LocalizedText.Never;
            }

            model.PasswordExpires = passwordExpires;
        }
    }
}
