/*
 * Notification text with a title, plus two methods for a missing computer id and a connection
 * error.
 */
namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
    public interface INotificationViewModel
    {
        string Message { get; set; }
        string Title { get; set; }

        void ComputerIdMissing();
        void ConnectionError();
    }
}
