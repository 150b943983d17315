/*
 * Code-behind for the applications page: it binds the given view model before loading the XAML,
 * and through IApplications exposes the DataContext typed as IApplicationsViewModel.
 */
using MahApps.Metro.Controls.Dialogs;
using System.Windows;
using System.Windows.Controls;
using Quadania.Client.NewTray.Infrastructure.PubSub;
using Quadania.Client.NewTray.Interfaces.Services;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.Logging;

namespace Quadania.Client.NewTray.Views.Pages
{
	/// <summary>
	/// Interaction logic for Applications.xaml
	/// </summary>
	public partial class Applications: Page, IApplications
	{
		#region Constructors
		public Applications(IApplicationsViewModel viewmodel) {
			DataContext = viewmodel;

			InitializeComponent();
		}
		#endregion

		/// <summary>
		/// The getter uses as, so it yields null if the DataContext holds another type; the setter
		/// replaces the DataContext directly.
		/// </summary>
		IApplicationsViewModel IApplications.DataContext {
			get { return DataContext as IApplicationsViewModel; }
			set { DataContext = value; }
		}
	}
}
