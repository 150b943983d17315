/*
 * Code-behind for a MetroWindow that builds its XAML layout and exposes its data context typed as
 * a close-processes view model. The constructor leaves that context unset, so the caller must
 * assign it.
 */
namespace Quadania.Client.NewTray.Views
{
    using System.Windows;

    using MahApps.Metro.Controls;

    using Quadania.Client.NewTray.Interfaces.ViewModel;
    using Quadania.Client.NewTray.Interfaces.Views;

    /// <summary>
    ///     Interaktionslogik für CloseProcesses.xaml
    /// </summary>
    public partial class CloseProcesses : MetroWindow, ICloseProcessesWindow
    {
        #region Constructors and Destructors

        public CloseProcesses()
        {
            InitializeComponent();
        }

        #endregion

        #region Public Properties

        public new ICloseProcessesViewModel DataContext
        {
            get
            {
                // Returns null when no context is set or it is of another type.
                return base.DataContext as ICloseProcessesViewModel;
            }

            set
            {
                base.DataContext = value;
            }
        }

        #endregion
    }
}
