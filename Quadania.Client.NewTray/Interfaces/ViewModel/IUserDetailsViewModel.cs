/*
 * Contract for the user-details page: account and password dates as display strings, plus paired
 * flags for whether the user's information is available and whether the password can be changed.
 */
namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
	public interface IUserDetailsViewModel : IBindableBase
	{
		string AccountExpirationDate { get; set; }
		bool CanGetUserInformation { get; set; }
		bool CannotGetUserInformation { get; set; }
		string DisplayName { get; set; }
		string LastPasswordSet { get; set; }
		string LoggedOnTo { get; set; }
		string PasswordExpires { get; set; }
		bool UserCanChangePassword { get; set; }
		/// <summary>
		/// Read-only here, unlike its counterpart UserCanChangePassword.
		/// </summary>
		bool UserCannotChangePassword { get; }
		string Username { get; set; }
	}
}
