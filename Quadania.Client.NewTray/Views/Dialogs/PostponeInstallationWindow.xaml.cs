/*
 * Code-behind for the postpone-installation dialog: the constructor binds the postpone view model,
 * loads the XAML and, if the UserBlur setting is true, applies the Aero accent and BaseDark theme
 * to this window only.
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
    /// Interaction logic for PostponeInstallationWindow.xaml
    /// </summary>
    public partial class PostponeInstallationWindow : MetroWindow
    {
        #region Constructors

        public PostponeInstallationWindow(IPostponeViewModel viewModel)
        {
            // Set before InitializeComponent, so bindings in the XAML resolve against the view
            // model as they are created.
            DataContext = viewModel;

            InitializeComponent();

            if (Properties.Settings.Default.UserBlur) ThemeManager.ChangeAppStyle(this, ThemeManager.GetAccent(@"Aero"), ThemeManager.GetAppTheme(@"BaseDark"));
        }
        #endregion
    }
}
