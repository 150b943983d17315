/*
 * Shows a one-button MahApps Metro message dialog over the application's main window and returns a
 * task that completes with the user's result.
 */
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Quadania.Client.NewTray.Interfaces.Helpers;

namespace Quadania.Client.NewTray.Helpers
{
    public class DialogHelper : IDialogHelper
    {
        public Task<MessageDialogResult> ShowDialog(string title, string message)
        {
            return DialogManager.ShowMessageAsync((Application.Current.MainWindow as MetroWindow),
                title, message, MessageDialogStyle.Affirmative);
        }
    }
}
