/*
 * Code-behind for the system-control page: it binds the view model, loads the XAML, and exposes
 * the DataContext typed as ISystemControlViewModel.
 */
using System.Windows.Controls;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Views.Pages
{
	/// <summary>
	/// Interaction logic for SystemControl.xaml
	/// </summary>
	public partial class SystemControl : Page, ISystemControl
	{
		#region Constructors

		public SystemControl(ISystemControlViewModel viewModel) {
			DataContext = viewModel;
			InitializeComponent();
		}
		#endregion

		/// <summary>
		/// The getter returns null when the DataContext is not an ISystemControlViewModel.
		/// </summary>
		ISystemControlViewModel ISystemControl.DataContext {
			get { return DataContext as ISystemControlViewModel; }
			set { DataContext = value; }
		}
	}
}
