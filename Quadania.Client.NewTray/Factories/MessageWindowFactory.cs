using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Ninject;
using Ninject.Extensions.Logging;
using Quadania.Client.NewTray.Interfaces.Factories;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.ViewModel;
using Quadania.Client.Repository;
using Quadania.Common.DataContract;

namespace Quadania.Client.NewTray.Factories
{
    /// <summary>
    /// Shows staff notices in one window, so every call rebinds that same window to a new view
    /// model; a new window is made only after the last one was closed.
    /// </summary>
    public class MessageWindowFactory : IMessageWindowFactory
    {
        private IMessageWindow _window;
        private readonly IKernel _kernel;
        private IMessagesViewModel _messagesViewModel;
        private readonly IMessagesViewModelBuilder _messagesViewModelBuilder;
        private readonly ILogger _logger;
        private readonly ILocalRepository _localRepository;
        private readonly ISettingsHelper _settingsHelper;
        /// <summary>
        /// Read once in the constructor, so a changed colour setting applies only to a newly
        /// constructed factory.
        /// </summary>
        private readonly int _colorScheme;
        private DispatcherTimer colorSchemeTimer;

        public MessageWindowFactory(IMessagesViewModelBuilder messagesViewModelBuilder,
                                    ILogger logger,
                                    ILocalRepository localRepository,
                                    ISettingsHelper settingsHelper,
                                    IKernel kernel)
        {
            _messagesViewModelBuilder = messagesViewModelBuilder;
            _logger = logger;
            _localRepository = localRepository;
            _settingsHelper = settingsHelper;
            _kernel = kernel;

            _colorScheme = _settingsHelper.ColorScheme();
        }

        public IMessageWindow CreateWindow((List<MessageData> Messages, bool Urgent) messages)
        {
            // A null or empty list shows nothing and returns null, and callers must handle that.
            if (messages.Messages?.Any() != true)
                return null;

            // A closed window cannot be shown again, so after one is closed the next call makes a new one.
            // A blinking title stops once its window is hidden or closed; the next urgent notice starts it again.
            if (_window == null) { _window = _kernel.Get<IMessageWindow>(); _window.Closed += (s, e) => _window = null; _window.IsVisibleChanged += (s, e) => { if (!(bool)e.NewValue) colorSchemeTimer?.Stop(); }; }

            // Replaces any earlier view model. The hide and OK buttons are wired to this factory's
            // handlers.
            _messagesViewModel = _messagesViewModelBuilder.Build(messages.Messages, messages.Urgent, new DelegateCommand(HideCommand), new DelegateCommand(OkCommand));

            _window.DataContext = _messagesViewModel;
            _window.Width = _messagesViewModel.Width;
            _window.Height = _messagesViewModel.Height;
            // Urgent notices are centred, kept on top and coloured by the scheme; other notices
            // undo that in a reused window. Left and Top below are applied in both cases.
            if (messages.Urgent)
            {
                _window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _window.Topmost = true;
                SetColorScheme();
            }
            else
            {
                _window.WindowStartupLocation = WindowStartupLocation.Manual;
                _window.Topmost = false;
                colorSchemeTimer?.Stop();
            }

            _window.Left = _messagesViewModel.Left;
            _window.Top = _messagesViewModel.Top;

            _window.Show();
            // Activate after Show brings the window to the foreground with focus.
            _window.Activate();

            return _window;
        }

        /// <summary>
        /// Scheme 1 is a red title on white. Scheme 2 is the same but with the title blinking. Any
        /// other value gives black on yellow.
        /// </summary>
        private void SetColorScheme()
        {
            _window.Topmost = true;
            // Each scheme-2 call creates a new timer, so the previous one is stopped first to keep
            // it from toggling too.
            colorSchemeTimer?.Stop();
            switch (_colorScheme)
            {
                case 1:
                    _messagesViewModel.TopColor = new SolidColorBrush(Colors.Red);
                    _messagesViewModel.BackColor = new SolidColorBrush(Colors.White);
                    break;
                case 2:
                    _messagesViewModel.TopColor = new SolidColorBrush(Colors.Red);
                    _messagesViewModel.BackColor = new SolidColorBrush(Colors.White);

                    // At 500 ms the title changes every half second, so one red-gray cycle takes a
                    // second.
                    colorSchemeTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, 500) };
                    colorSchemeTimer.Tick += (sender, e) =>
                       {
                           // Compares the brush colour, so any colour other than red turns red on
                           // the next tick.
                           _messagesViewModel.TopColor = _messagesViewModel.TopColor.Color == Colors.Red ? new SolidColorBrush(Colors.Gray) : new SolidColorBrush(Colors.Red);
                       };
                    colorSchemeTimer.Start();
                    break;
                default:
                    _messagesViewModel.BackColor = new SolidColorBrush(Colors.Yellow);
                    _messagesViewModel.TopColor = new SolidColorBrush(Colors.Black);
                    _messagesViewModel.BottomColor = new SolidColorBrush(Colors.Black);
                    break;
            }
        }

        /// <summary>
        /// Hiding keeps all remaining messages in the view model.
        /// </summary>
        private void HideCommand()
        {
            _logger.Info("User clicked hide button");
            _window.Hide();
        }

        /// <summary>
        /// Saves the active message as a new MessageData with Body, Title, Id and Urgent, removes
        /// it and selects another. IsRead is not copied.
        /// </summary>
        private void OkCommand()
        {
            _logger.Info("User clicked OK button");
            var message = _messagesViewModel.ActiveMessage;
            _localRepository.SaveMessage(new MessageData
            {
                Body = message.Body,
                Title = message.Title,
                Id = message.Id,
                Urgent = message.Urgent
            });

            // Taken before removal, so afterwards the same index points at the message that
            // followed.
            var index = _messagesViewModel.Messages.IndexOf(message);

            _messagesViewModel.Messages.Remove(message);

            // Acknowledging the last message hides the window.
            if (_messagesViewModel.Messages.Any() != true)
            {
                _window.Hide();
                return;
            }

            // With A, B, C: OK on A (0) selects B; OK on B (1) selects C; OK on C (2) selects B, the
            // last.
            _messagesViewModel.ActiveMessage = index < _messagesViewModel.Messages.Count && index >= 0
                                                   ? _messagesViewModel.Messages[index]
                                                   : _messagesViewModel.Messages.Last();
        }
    }
}
