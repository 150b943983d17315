/*
 * Turns a list of message contracts into the view model for the message window, selecting the
 * first message as active and, for non-urgent messages, placing the window at the bottom-right
 * corner of the work area.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Resources;
using Quadania.Client.NewTray.ViewModel;
using Quadania.Common.DataContract;

namespace Quadania.Client.NewTray.ModelBuilder
{
    public class MessagesViewModelBuilder : IMessagesViewModelBuilder
    {
        private readonly ISettingsHelper _settingsHelper;

        public MessagesViewModelBuilder(ISettingsHelper settingsHelper)
        {
            _settingsHelper = settingsHelper;
        }

        /// <summary>
        /// The urgent flag only affects positioning; an urgent window keeps the view model's
        /// default Left and Top.
        /// </summary>
        public IMessagesViewModel Build(List<MessageData> messages, bool urgent, ICommand hideCommand, ICommand okCommand)
        {
            var messagesViewModel = new MessagesViewModel
            {
                Messages = messages.Select(ConvertMessageData).ToList(),
                HideCommand = hideCommand,
                OkCommand = okCommand,
                WindowTitle = _settingsHelper.GetApplicationTitle() + " " + LocalizedText.Message
            };

            // Null when the list is empty.
            messagesViewModel.ActiveMessage = messagesViewModel.Messages.FirstOrDefault();
            if (!urgent)
            {
                // Aligns the window's right and bottom edges with the work area, e.g. a work area
                // ending at 1920 and a width of 400 gives Left 1520.
                messagesViewModel.Left = (int)SystemParameters.WorkArea.Right - messagesViewModel.Width;
                messagesViewModel.Top = (int)SystemParameters.WorkArea.Bottom - messagesViewModel.Height;
            }

            return messagesViewModel;
        }

        private IMessageViewModel ConvertMessageData(MessageData message)
        {
            return new MessageViewModel()
            {
                Body = message.Body,
                Title = message.Title,
                Id = message.Id,
                Urgent = message.Urgent,
            };
        }
    }
}
