/*
 * Code-behind for the restart dialog: the constructor binds the restart view model, loads the
 * XAML, then restyles this window with the Aero accent and BaseDark theme when UserBlur is true.
 */
using MahApps.Metro;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Forms;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Logging;
using Quadania.Client.NewTray.ViewModels.Dialogs;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Quadania.Client.NewTray.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for RestartWindow.xaml
    /// </summary>
    public partial class RestartWindow : MetroWindow
    {
        #region Constructors

        public RestartWindow(IRestartViewModel viewModel)
        {
            // Assigned before InitializeComponent, so bindings resolve as soon as the XAML loads.
            DataContext = viewModel;

            InitializeComponent();

            if (Properties.Settings.Default.UserBlur) ThemeManager.ChangeAppStyle(this, ThemeManager.GetAccent(@"Aero"), ThemeManager.GetAppTheme(@"BaseDark"));
        }

        #endregion
    }
}
