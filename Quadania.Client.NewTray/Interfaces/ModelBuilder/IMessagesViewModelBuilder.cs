/*
 * Builds the notice view model from the messages, the urgent flag, and the hide and OK commands;
 * MessageWindowFactory calls it on every CreateWindow.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Common.DataContract;

namespace Quadania.Client.NewTray.Interfaces.ModelBuilder
{
    public interface IMessagesViewModelBuilder
    {
        IMessagesViewModel Build(List<MessageData> messages, bool urgent, ICommand hideCommand, ICommand okCommand);
    }
}
