using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.ViewModel
{
    /// <summary>
    /// The message window: the messages, the one shown, its size and position and its colours
    /// (black on white unless an urgent colour scheme replaces them).
    /// </summary>
    public class MessagesViewModel : BindableBase, IMessagesViewModel
    {
        private IMessageViewModel _activeMessage;
        /// <summary>
        /// The defaults give black text on a white background. Assigning a new brush through the
        /// setters raises a change for the bound window.
        /// </summary>
        private SolidColorBrush _backColor = new SolidColorBrush(Colors.White);
        private SolidColorBrush _bottomColor = new SolidColorBrush(Colors.Black);
        private SolidColorBrush _topColor = new SolidColorBrush(Colors.Black);

        public IMessageViewModel ActiveMessage
        {
            get => _activeMessage;
            set => SetProperty(ref _activeMessage, value);
        }

        public SolidColorBrush BackColor
        {
            get => _backColor;
            set => SetProperty(ref _backColor, value);
        }

        public SolidColorBrush BottomColor
        {
            get => _bottomColor;
            set => SetProperty(ref _bottomColor, value);
        }

        public SolidColorBrush TopColor
        {
            get => _topColor;
            set => SetProperty(ref _topColor, value);
        }

        /// <summary>
        /// The window defaults to 300 by 400. These and the other auto-properties below raise no
        /// change, so set them before the window binds.
        /// </summary>
        public int Height { get; set; } = 300;
        public int Width { get; set; } = 400;
        public int Left { get; set; }
        public int Top { get; set; }
        public ICommand HideCommand { get; set; }
        public ICommand OkCommand { get; set; }
        public bool IsUrgent { get; set; }
        public List<IMessageViewModel> Messages { get; set; }
        public string WindowTitle { get; set; }
    }
}
