/*
 * Main window contract whose DataContext is typed as IShellViewModel.
 */
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Interfaces.Views
{
	public interface IMainWindow : IWindow
	{
		IShellViewModel DataContext { get; set; }
	}
}
