// Stand-in for MahApps.Metro (Metro-styled WPF windows and dialogs) and MahApps.Metro.IconPacks (not served here).
// Only the members the tray calls: MetroWindow as a plain WPF window, DialogManager.ShowMessageAsync shown as a
// message box, the XAML namespace of the controls, and the FontAwesome icon control with the kinds the menu uses.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using MahApps.Metro.Controls;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative = 0
    }

    public enum MessageDialogResult
    {
        Affirmative = 1
    }

    public static class DialogManager
    {
        /// <summary>Shows the message with one OK button over the window (or alone when there is none) and completes when it is closed.</summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative)
        {
            if (window != null)
                window.Dispatcher.Invoke(() => MessageBox.Show(window, message, title, MessageBoxButton.OK));
            else
                MessageBox.Show(message, title, MessageBoxButton.OK);
            return Task.FromResult(MessageDialogResult.Affirmative);
        }
    }
}

namespace MahApps.Metro.IconPacks
{
    public enum PackIconFontAwesomeKind
    {
        HouseDamageSolid,
        BoxOpenSolid,
        ServerSolid,
        UserCircleSolid,
        ExclamationSolid
    }

    /// <summary>An icon element of the given kind; the stand-in carries the kind without the icon font's glyphs.</summary>
    public class PackIconFontAwesome : Control
    {
        public PackIconFontAwesomeKind Kind { get; set; }
    }
}
