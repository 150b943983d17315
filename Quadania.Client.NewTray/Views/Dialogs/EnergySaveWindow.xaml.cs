/*
 * Code-behind for the energy-save dialog: it binds the given view model, loads the XAML, and
 * restyles the window when the blur setting is on.
 */
using MahApps.Metro;
using MahApps.Metro.Controls;
using System.Windows;
using Quadania.Client.NewTray.Infrastructure.PubSub;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Logging;

namespace Quadania.Client.NewTray.Views.Dialogs {
	/// <summary>
	/// Interaction logic for EnergySaveWindow.xaml
	/// </summary>
	public partial class EnergySaveWindow: MetroWindow {
		#region Constructors
		public EnergySaveWindow(IEnergySaveViewModel viewModel) {
			// Assigned before InitializeComponent, so bindings created while the XAML loads
			// resolve against this view model at once.
			DataContext = viewModel;

			InitializeComponent();

			// When the UserBlur setting is true, this window gets the Aero accent and BaseDark
			// theme; otherwise it keeps its default style.
			if (Properties.Settings.Default.UserBlur)
				ThemeManager.ChangeAppStyle(this, ThemeManager.GetAccent(@"Aero"), ThemeManager.GetAppTheme(@"BaseDark"));
		}
		#endregion
	}
}
