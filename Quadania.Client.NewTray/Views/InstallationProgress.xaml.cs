/*
 * Code-behind for the installation-progress MetroWindow. Construction only loads the XAML, and the
 * progress view model is set afterwards through the typed DataContext property.
 */
namespace Quadania.Client.NewTray.Views
{
    using System.Windows;

    using MahApps.Metro.Controls;
    using MahApps.Metro.Controls.Dialogs;

    using Quadania.Client.NewTray.Helpers;
    using Quadania.Client.NewTray.Interfaces.ViewModel;
    using Quadania.Client.NewTray.Interfaces.Views;

    /// <summary>
    ///     Interaktionslogik für InstallationProgress.xaml
    /// </summary>
    public partial class InstallationProgress : MetroWindow, IInstallationProgressWindow
    {
        #region Constructors and Destructors

        public InstallationProgress()
        {
            this.InitializeComponent();
        }

        #endregion

        #region Public Properties

        public new IInstallationProgressViewModel DataContext
        {
            get
            {
                // The as-cast gives null rather than throwing when the context is missing or is
                // not an IInstallationProgressViewModel.
                return base.DataContext as IInstallationProgressViewModel;
            }

            set
            {
                base.DataContext = value;
            }
        }
        #endregion
    }
}
