/*
 * Code-behind for the notification page, bound to its view model and reachable as INotification
 * with a typed DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Views.Pages
{
	/// <summary>
	/// Interaction logic for Notification.xaml
	/// </summary>
	public partial class Notification: Page, INotification
	{
		#region Constructors
		public Notification(INotificationViewModel viewmodel) {
			DataContext = viewmodel;

			InitializeComponent();
		}
		#endregion

		/// <summary>
		/// The as cast yields null for a DataContext of any other type; the setter writes straight
		/// through.
		/// </summary>
		INotificationViewModel INotification.DataContext {
			get { return DataContext as INotificationViewModel; }
			set { DataContext = value; }
		}
	}
}
