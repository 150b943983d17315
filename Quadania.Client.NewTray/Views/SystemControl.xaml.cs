/*
 * Hosts the system control page and binds it to the system control view model held by the shared
 * application model; the typed DataContext returns null when the context is not an
 * ISystemControlViewModel.
 */
using System.Windows.Controls;

using Quadania.Client.NewTray.Interfaces.Models;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;


namespace Quadania.Client.NewTray.Views
{
    /// <summary>
    /// Interaction logic for SystemControl.xaml
    /// </summary>
    public partial class SystemControl : Page, ISystemControl
    {
        public SystemControl(IApplicationModel applicationModel)
        {
            InitializeComponent();
            this.DataContext = applicationModel.SystemControlViewModel;
        }

        public ISystemControlViewModel DataContext
        {
            get => base.DataContext as ISystemControlViewModel;
            set => base.DataContext = value;
        }
    }
}
