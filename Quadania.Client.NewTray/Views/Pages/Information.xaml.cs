/*
 * Code-behind for the information page, bound to its view model and reachable as IInformation with
 * a typed DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Views.Pages
{
	/// <summary>
	/// Interaction logic for Information.xaml
	/// </summary>
	public partial class Information: Page, IInformation
	{
		#region Constructors
		public Information(IInformationViewModel viewmodel) {
			InitializeComponent();

			// Assigned after InitializeComponent, so bindings from the XAML first see no data
			// context and refresh once this line runs.
			DataContext = viewmodel;
		}
		#endregion

		/// <summary>
		/// Returns null if the DataContext holds something other than IInformationViewModel.
		/// </summary>
		IInformationViewModel IInformation.DataContext {
			get { return DataContext as IInformationViewModel; }
			set { DataContext = value; }
		}
	}
}
