/*
 * Types the UserDetails page's DataContext as IUserDetailsViewModel.
 */
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Interfaces.Views
{
	public interface IUserDetails : IPage
	{
		IUserDetailsViewModel DataContext { get; set; }
	}
}
