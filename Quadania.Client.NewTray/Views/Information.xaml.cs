/*
 * Code-behind for a WPF Page that takes its view model from the application model passed to the
 * constructor. The page keeps whatever InformationViewModel that model returns at construction,
 * reached through a typed wrapper over the base DataContext.
 */
namespace Quadania.Client.NewTray.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    using Quadania.Client.NewTray.Interfaces.Models;
    using Quadania.Client.NewTray.Interfaces.ViewModel;
    using Quadania.Client.NewTray.Interfaces.Views;

    /// <summary>
    ///     Interaktionslogik für Information.xaml
    /// </summary>
    public partial class Information : Page, IInformation
    {
        #region Constructors and Destructors

        public Information(IApplicationModel applicationModel)
        {
            // The context is assigned before InitializeComponent builds the XAML tree, so it is
            // already in place while the elements and their bindings are created. A null
            // applicationModel throws here.
            this.DataContext = applicationModel.InformationViewModel;

            this.InitializeComponent();
        }

        #endregion

        #region Public Properties

        public new IInformationViewModel DataContext
        {
            get
            {
                return base.DataContext as IInformationViewModel;
            }

            set
            {
                base.DataContext = value;
            }
        }

        #endregion
    }
}
