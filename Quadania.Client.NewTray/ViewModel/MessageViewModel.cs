using System;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.ViewModel
{
    /// <summary>
    /// These are plain auto-properties, so changing IsRead or any other value after binding raises
    /// no notification.
    /// </summary>
    public class MessageViewModel : BindableBase, IMessageViewModel
    {
        public string Body { get; set; }
        public Guid Id { get; set; }
        public bool IsRead { get; set; }
        public string Title { get; set; }
        public bool Urgent { get; set; }
    }
}
