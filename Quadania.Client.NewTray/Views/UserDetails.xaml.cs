/*
 * Hosts the user details page and handles its password change. The view model comes from the
 * shared application model. A click reads the three password boxes and checks that the new and
 * confirmation values match. It then calls the system service to change the password, asks the
 * model builder to refresh the view model, and reports the outcome in a dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.Models;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.Resources;
using Quadania.Client.Services;

namespace Quadania.Client.NewTray.Views
{
    /// <summary>
    /// Interaction logic for UserDetails.xaml
    /// </summary>
    public partial class UserDetails : Page, IUserDetails
    {
        private readonly ISystemService _systemService;
        private readonly IDialogHelper _dialogHelper;
        private readonly IUserDetailsViewModelBuilder _modelBuilder;

        public UserDetails(IUserDetailsViewModelBuilder userDetailsViewModelBuilder,
            ISystemService systemService, IDialogHelper dialogHelper, IApplicationModel applicationModel)
        {
            this._modelBuilder = userDetailsViewModelBuilder;
            this._systemService = systemService;
            this._dialogHelper = dialogHelper;
            // Set before InitializeComponent, so bindings created while loading the markup already
            // see the view model.
            this.DataContext = applicationModel.UserDetailsViewModel;
            InitializeComponent();
        }

        public new IUserDetailsViewModel DataContext
        {
            get => base.DataContext as IUserDetailsViewModel;
            set => base.DataContext = value;
        }

        private async void ChangePassword()
        {
            string currentPassword = this.currentPassword.Password;
            string newPassword = this.newPassword.Password;
            string confirmNewPassword = this.confirmNewPassword.Password;
            // Mismatch example: new "abc" and confirmation "abd" shows the not-equal dialog,
            // empties both new fields and returns focus to the current password without calling
            // the service; the current password box keeps its text.
            if (!newPassword.Equals(confirmNewPassword))
            {
                await this._dialogHelper.ShowDialog(LocalizedText.ChangePassword, LocalizedText.PasswordNotEqual);
                this.newPassword.Clear();
                this.confirmNewPassword.Clear();
                this.currentPassword.Focus();
                return;
            }
            try
            {
                this._systemService.ChangePassword(currentPassword, newPassword);
                // Runs only after the service call returns without throwing; an exception from
                // either call lands in the catch and its message is shown, leaving all three boxes
                // filled.
                this._modelBuilder.UpdateDetails(this.DataContext);
                this.currentPassword.Clear();
                currentPassword = string.Empty;
                newPassword = string.Empty;
                confirmNewPassword = string.Empty;
                this.newPassword.Clear();
                this.confirmNewPassword.Clear();
                await this._dialogHelper.ShowDialog(LocalizedText.ChangePassword, LocalizedText.PasswordChanged);
            }
            catch (Exception e)
            {
                await this._dialogHelper.ShowDialog(LocalizedText.ChangePassword, e.Message);
            }
        }

        private void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            (sender as Button).IsEnabled = false;
            Button button = sender as Button;
            ChangePassword();
            // ChangePassword is async void, so this runs once it reaches its first await that does
            // not complete at once, not after the dialog closes.
            button.IsEnabled = true;
        }
    }
}
