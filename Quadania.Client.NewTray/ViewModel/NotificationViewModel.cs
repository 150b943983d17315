using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Resources;

namespace Quadania.Client.NewTray.ViewModel
{
    /// <summary>
    /// The notice page shown while the server cannot be reached or the computer id is missing.
    /// </summary>
    public class NotificationViewModel : BindableBase, INotificationViewModel
    {
        private string _message;
        private string _title;

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// Each call overwrites the text set by the other one, so whichever of ComputerIdMissing
        /// and ConnectionError ran last decides what is shown.
        /// </summary>
        public void ComputerIdMissing()
        {
            Title = LocalizedText.ErrorReadingComputerId;
            Message = LocalizedText.ComputerIdNotSet;
        }

        public void ConnectionError()
        {
            Title = LocalizedText.ErrorContactingServer;
            Message = LocalizedText.ServerConnectionFailed;
        }
    }
}
