/*
 * Shows a titled message dialog asynchronously and yields MahApps' MessageDialogResult once the
 * dialog closes.
 */
using System.Threading.Tasks;
using MahApps.Metro.Controls.Dialogs;

namespace Quadania.Client.NewTray.Interfaces.Helpers
{
    public interface IDialogHelper
    {
        Task<MessageDialogResult> ShowDialog(string title, string message);
    }
}
