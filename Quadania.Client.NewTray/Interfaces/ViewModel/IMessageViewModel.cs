/*
 * One notice. MessageWindowFactory's OK handler copies Body, Title, Id and Urgent into the
 * MessageData it saves.
 */
using System;

namespace Quadania.Client.NewTray.Interfaces.ViewModel
{
    public interface IMessageViewModel
    {
        string Body { get; set; }
        Guid Id { get; }
        bool IsRead { get; set; }
        string Title { get; set; }
        bool Urgent { get; }
    }
}
