/*
 * Code-behind for the installation-progress dialog: it binds the view model, loads the XAML,
 * applies the blur theme when configured, and exposes its DataContext as a typed view model
 * through IInstallationProgressWindow.
 */
using MahApps.Metro;
using MahApps.Metro.Controls;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Views.Dialogs
{
	/// <summary>
	/// Interaction logic for InstallationProgressWindow.xaml
	/// </summary>
	public partial class InstallationProgressWindow : MetroWindow, IInstallationProgressWindow
	{
		#region Constructors
		public InstallationProgressWindow(IInstallationProgressViewModel viewModel) {
			DataContext = viewModel;

			InitializeComponent();

			// With UserBlur off, the window keeps the style it got from its XAML and resources.
			if (Properties.Settings.Default.UserBlur)
				ThemeManager.ChangeAppStyle(this, ThemeManager.GetAccent(@"Aero"), ThemeManager.GetAppTheme(@"BaseDark"));
		}

		#endregion

		/// <summary>
		/// Explicit implementation that wraps the inherited object-typed DataContext: the getter
		/// uses as, so it returns null when the context holds any other type, and the setter writes
		/// straight through.
		/// </summary>
		IInstallationProgressViewModel IInstallationProgressWindow.DataContext {
			get { return DataContext as IInstallationProgressViewModel; }
			set { DataContext = value; }
		}
	}
}
