/*
 * Window contract whose DataContext is typed as ICloseProcessesViewModel.
 */
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Interfaces.Views
{
	public interface ICloseProcessesWindow : IWindow
	{
		ICloseProcessesViewModel DataContext { get; set; }
	}
}
