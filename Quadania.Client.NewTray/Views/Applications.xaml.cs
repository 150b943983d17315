/*
 * WPF page for the applications view; it takes its view model from the shared application model
 * injected by the container.
 */
using System.Windows;
using System.Windows.Controls;
using Quadania.Client.Infrastructure.Services;
using Quadania.Client.NewTray.Interfaces.Models;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Views
{
    /// <summary>
    /// Interaction logic for Applications.xaml
    /// </summary>
    public partial class Applications : Page, IApplications, IPage
    {
        /// <summary>
        /// Hides Page.DataContext with a typed view. The getter yields null when the context is not
        /// an IApplicationsViewModel.
        /// </summary>
        public new IApplicationsViewModel DataContext
        {
            get => base.DataContext as IApplicationsViewModel;
            set => base.DataContext = value;
        }

        public Applications(IApplicationModel applicationModel)
        {
            DataContext = applicationModel.ApplicationsViewModel;
            InitializeComponent();
        }
    }
}
