/*
 * Code-behind for the energy-save MetroWindow. The constructor only loads the XAML; whoever
 * creates the window assigns its view model through the typed DataContext property.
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
    ///     Interaktionslogik für EnergySave.xaml
    /// </summary>
    public partial class EnergySave : MetroWindow, IEnergySaveWindow
    {
        #region Constructors and Destructors

        public EnergySave()
        {
            this.InitializeComponent();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// This property hides the base property rather than overriding it, so code holding the
        /// window as a FrameworkElement reads the untyped one instead.
        /// </summary>
        public new IEnergySaveViewModel DataContext
        {
            get
            {
                return base.DataContext as IEnergySaveViewModel;
            }

            set
            {
                base.DataContext = value;
            }
        }
        #endregion
    }
}
