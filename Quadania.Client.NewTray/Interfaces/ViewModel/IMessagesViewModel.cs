/*
 * Notice window state: the message list and the active message, size and position, three brushes,
 * a title, an urgent flag, and hide and OK commands.
 */
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
    public interface IMessagesViewModel
    {
        IMessageViewModel ActiveMessage { get; set; }
        SolidColorBrush BackColor { get; set; }
        SolidColorBrush BottomColor { get; set; }
        int Height { get; set; }
        ICommand HideCommand { get; set; }
        bool IsUrgent { get; set; }
        int Left { get; set; }
        /// <summary>
        /// The order decides what OK selects next: the message that moves into the removed one's
        /// index, or else the last one.
        /// </summary>
        List<IMessageViewModel> Messages { get; set; }
        ICommand OkCommand { get; set; }
        int Top { get; set; }
        SolidColorBrush TopColor { get; set; }
        int Width { get; set; }
        string WindowTitle { get; set; }
    }
}
