using System;
using System.Linq;
using Quadania.Client.NewTray.Interfaces.Factories;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Client.NewTray.ViewModel;

namespace Quadania.Client.NewTray.Factories
{
    /// <summary>
    /// Reuses the single injected window for every call, so each call replaces the data shown by
    /// the previous one.
    /// </summary>
    public class CloseProcessesWindowFactory : ICloseProcessesWindowFactory
    {
        private readonly ICloseProcessesWindow _window;
        private DateTime _userClosedDialogAt = DateTime.MinValue;

        public CloseProcessesWindowFactory(ICloseProcessesWindow closeProcessesWindow)
        {
            _window = closeProcessesWindow;
        }


        public ICloseProcessesWindow CreateCloseProcessesWindow(string processesToClose,
            string processesBlockingApplicationName, Action OkDelegate)
        {
            var window = _window;
            var viewModel = new CloseProcessesViewModel
            {
                ProcessesToCloseList = processesToClose.Split(';').ToList(),
                ProcessesBlockingApplicationName = processesBlockingApplicationName,
                OkCommand = new DelegateCommand(OkDelegate)
            };

            window.DataContext = viewModel;
            // Shown and activated here so the prompt comes to the front.
            _window.Show();
            _window.Activate();

            return _window;
        }
    }
}
