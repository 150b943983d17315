/*
 * Code-behind for the application-request dialog: it binds the request view model, loads the XAML,
 * and applies the blur theme when UserBlur is set.
 */
using MahApps.Metro;
using MahApps.Metro.Controls;
using System.Windows;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Views.Dialogs
{
	/// <summary>
	/// Interaction logic for RequestedApplicationWindow.xaml
	/// </summary>
	public partial class RequestedApplicationWindow : MetroWindow
	{
		#region Constructors

		public RequestedApplicationWindow(IRequestedApplicationViewModel viewModel) {
			DataContext = viewModel;

			InitializeComponent();

			if (Properties.Settings.Default.UserBlur)
				ThemeManager.ChangeAppStyle(this, ThemeManager.GetAccent(@"Aero"), ThemeManager.GetAppTheme(@"BaseDark"));
		}
		#endregion
	}
}
