/*
 * Code-behind for the postpone-installation MetroWindow. It only loads its XAML, and the postpone
 * view model is assigned afterwards through the typed DataContext property.
 */
namespace Quadania.Client.NewTray.Views
{
    using System.Windows;

    using MahApps.Metro.Controls;

    using Quadania.Client.NewTray.Interfaces.ViewModel;
    using Quadania.Client.NewTray.Interfaces.Views;

    /// <summary>
    ///     Interaktionslogik für PostponeInstallation.xaml
    /// </summary>
    public partial class PostponeInstallation : MetroWindow, IPostponeInstallationWindow
    {
        #region Constructors and Destructors

        public PostponeInstallation()
        {
            this.InitializeComponent();
        }

        #endregion
        #region Public Properties

        public new IPostponeViewModel DataContext
        {
            get
            {
                // Yields null, not an exception, when the context is unset or of another type.
                return base.DataContext as IPostponeViewModel;
            }

            set
            {
                base.DataContext = value;
            }
        }

        #endregion
    }
}
