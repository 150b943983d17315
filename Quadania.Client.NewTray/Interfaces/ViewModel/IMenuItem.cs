/*
 * Menu entry with a text, an icon, a command and an enabled flag; a read-only IsNavigation goes
 * with a read-only NavigationContent page.
 */
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.Views;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
    public interface IMenuItem
    {
        ICommand Command { get; set; }
        object Icon { get; set; }
        bool IsEnabled { get; set; }
        bool IsNavigation { get; }
        IPage NavigationContent { get; }
        string Text { get; set; }
    }
}
