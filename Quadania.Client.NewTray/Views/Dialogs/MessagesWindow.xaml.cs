/*
 * Code-behind for the message dialog: it binds the messages view model before loading the XAML,
 * then switches this window to the Aero accent and BaseDark theme when UserBlur is set.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro;
using MahApps.Metro.Controls;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Views.Dialogs
{
	/// <summary>
	/// Interaction logic for MessageWindow.xaml
	/// </summary>
	public partial class MessageWindow : MetroWindow
	{
		#region Constructors

		public MessageWindow(IMessagesViewModel viewModel) {
			DataContext = viewModel;

			InitializeComponent();

			if (Properties.Settings.Default.UserBlur)
				ThemeManager.ChangeAppStyle(this, ThemeManager.GetAccent(@"Aero"), ThemeManager.GetAppTheme(@"BaseDark"));
		}
		#endregion
	}
}
