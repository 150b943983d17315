/*
 * Code-behind for the user-details page: it binds the view model, loads the XAML, and exposes the
 * DataContext typed as IUserDetailsViewModel.
 */
using System.Windows.Controls;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Views.Pages
{
	/// <summary>
	/// Interaction logic for UserDetails.xaml
	/// </summary>
	public partial class UserDetails : Page, IUserDetails
	{
		#region Constructors

		public UserDetails(IUserDetailsViewModel viewModel) {
			DataContext = viewModel;
			InitializeComponent();
		}
		#endregion

		/// <summary>
		/// The getter returns null when the DataContext is not an IUserDetailsViewModel.
		/// </summary>
		IUserDetailsViewModel IUserDetails.DataContext {
			get { return DataContext as IUserDetailsViewModel; }
			set { DataContext = value; }
		}
	}
}
